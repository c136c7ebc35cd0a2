using ModernPos.Data;
using ModernPos.Forms;
using ModernPos.Models;
using ModernPos.Services;

namespace ModernPos;

/// <summary>
/// The customer fields of the till: a known phone fills the customer, Speichern stores the fields,
/// the search finds by name or phone, the last order comes back into the cart, and street, zip and
/// city are completed from the delivery areas and OpenPLZ.
/// </summary>
public partial class MainForm : Form
{
    /// <summary>The customer last filled in or saved: the fields are compared with it.</summary>
    private Customer? _loadedCustomer;

    private void WireCustomerFields(Button searchButton, Button clearButton)
    {
        _nameBox!.PlaceholderText = L10n.T("NewCustomer");
        _phoneBox!.TextChanged += (_, _) => PhoneChanged();
        foreach (var box in new[] { _nameBox, _floorBox!, _cityBox! })
            box.TextChanged += (_, _) => { if (!_applyingCustomer) UpdateSaveButtonState(); };
        _streetBox!.TextChanged += (_, _) => StreetChanged();
        _zipBox!.TextChanged += (_, _) => ZipChanged();
        foreach (var box in new[] { _streetBox, _zipBox, _cityBox! })
            box.Enter += (_, _) => LoadAddressSuggestions();
        LoadAddressSuggestions();

        _saveButton!.Click += (_, _) =>
        {
            var error = SaveCustomer();
            if (error.Length > 0) MessageBox.Show(this, error, L10n.T("SaveTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        };
        searchButton.Click += (_, _) =>
        {
            var found = FindCustomer(_customerSearchBox!.Text);
            if (found != null) ApplyCustomer(found);
            else MessageBox.Show(this, L10n.T("CustomerNotFound"), L10n.T("SearchTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        };
        clearButton.Click += (_, _) => ClearCustomer();
        _lastOrderButton!.Click += (_, _) => LoadLastOrder();
        UpdateSaveButtonState();
    }

    /// <summary>
    /// Fills the fields with the customer (their own handlers stay quiet) and makes it the current
    /// one; a phone already typed in another form of the same number is kept as typed.
    /// </summary>
    private void ApplyCustomer(Customer customer)
    {
        _plzCts?.Cancel();
        _applyingCustomer = true;
        try
        {
            if (!OrderRepository.SamePhone(CustomerRepository.NormalizePhone(_phoneBox!.Text), customer.Phone))
                _phoneBox.Text = customer.Phone;
            _nameBox!.Text = customer.Name;
            _streetBox!.Text = customer.Street;
            _floorBox!.Text = customer.Floor;
            _zipBox!.Text = customer.Zip;
            _cityBox!.Text = customer.City;
        }
        finally { _applyingCustomer = false; }
        _currentCustomerId = customer.Id == 0 ? null : customer.Id;
        _loadedCustomer = customer;
        UpdateSaveButtonState();
    }

    private void ClearCustomer()
    {
        ApplyCustomer(new Customer());
        _customerSearchBox!.Text = "";
    }

    private Customer CustomerFromFields() => new()
    {
        Phone = _phoneBox!.Text.Trim(),
        Name = _nameBox!.Text.Trim(),
        Street = _streetBox!.Text.Trim(),
        Floor = _floorBox!.Text.Trim(),
        Zip = _zipBox!.Text.Trim(),
        City = _cityBox!.Text.Trim()
    };

    private static string[] Fields(Customer c) => [c.Name, c.Street, c.Floor, c.Zip, c.City];

    /// <summary>
    /// Speichern is enabled while the fields differ from the current customer (a new one: from
    /// empty fields); the phone counts as the same in any form of the number.
    /// </summary>
    private void UpdateSaveButtonState()
    {
        if (_saveButton == null) return;
        var stored = _loadedCustomer is { } c && c.Id == _currentCustomerId ? c : new Customer();
        var now = CustomerFromFields();
        var samePhone = now.Phone == stored.Phone || OrderRepository.SamePhone(CustomerRepository.NormalizePhone(now.Phone), stored.Phone);
        _saveButton.Enabled = !samePhone || !Fields(now).SequenceEqual(Fields(stored));
    }

    /// <summary>A known number fills its customer; any other makes a new customer of the fields.</summary>
    private void PhoneChanged()
    {
        if (_applyingCustomer) return;
        var known = _custRepo.FindByPhone(_phoneBox!.Text);
        if (known != null)
        {
            ApplyCustomer(known);
            return;
        }
        _currentCustomerId = null;
        _loadedCustomer = null;
        UpdateSaveButtonState();
    }

    /// <summary>
    /// Stores the fields under their phone (Save updates the customer with that number and keeps
    /// its note) and makes it the current customer; returns the warning, "" when saved.
    /// </summary>
    private string SaveCustomer()
    {
        var customer = CustomerFromFields();
        if (customer.Phone.Length == 0) return L10n.T("PhoneMissing");
        customer.Note = _custRepo.FindByPhone(customer.Phone)?.Note ?? "";
        _custRepo.Save(customer);
        _currentCustomerId = customer.Id;
        _loadedCustomer = customer;
        UpdateSaveButtonState();
        ShowCartNotice(L10n.T("CustomerSaved"));
        return "";
    }

    /// <summary>
    /// The customer with this number in any form, else the first (by name) whose name contains the
    /// text or, for text without letters, whose phone digits contain its digits; null when none.
    /// </summary>
    private Customer? FindCustomer(string text)
    {
        text = text.Trim();
        if (text.Length == 0) return null;
        var digits = CustomerRepository.NormalizePhone(text);
        var byPhone = digits.Length > 0 && !text.Any(char.IsLetter);
        return _custRepo.FindByPhone(text) ?? _custRepo.GetAll().FirstOrDefault(c =>
            c.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 ||
            byPhone && CustomerRepository.NormalizePhone(c.Phone).Contains(digits));
    }

    private void OpenCustomerList()
    {
        using var form = CreateCustomerList();
        form.ShowDialog(this);
    }

    /// <summary>The customer list; the customer chosen with Auswaehlen fills the main screen.</summary>
    private CustomerListForm CreateCustomerList()
    {
        var form = new CustomerListForm(_custRepo);
        form.FormClosed += (_, _) => { if (form.Selected != null) ApplyCustomer(form.Selected); };
        return form;
    }

    /// <summary>
    /// Adds the items of the customer's last order to the cart at their stored prices, each extra
    /// under the product line before it.
    /// </summary>
    private void LoadLastOrder()
    {
        var order = _ordRepo.GetLastForCustomer(_currentCustomerId, _phoneBox!.Text);
        if (order == null)
        {
            ShowCartNotice("Keine frühere Bestellung gefunden.");
            return;
        }
        Batch(() =>
        {
            var parent = Guid.Empty;
            foreach (var item in order.Items)
            {
                var line = new OrderLine
                {
                    IsExtra = item.IsExtra, Code = item.Code, Name = item.Name, TaxRate = item.TaxRate,
                    ParentLineId = item.IsExtra ? parent : Guid.Empty, Quantity = item.Quantity,
                    UnitPrice = item.UnitPrice, Note = item.Note
                };
                if (!item.IsExtra) parent = line.LineId;
                _cart.Add(line);
            }
        });
    }

    // ----- Addresses ------------------------------------------------------

    private bool AreaCompletion => _settings.GetBool("DeliveryAreaAutocompleteEnabled", true);

    /// <summary>Street, zip and city suggest the active delivery areas' values while completion is on.</summary>
    private void LoadAddressSuggestions()
    {
        var areas = AreaCompletion ? _deliveryAreas.GetActive() : [];
        foreach (var (box, values) in new[] { (_streetBox!, areas.Select(a => a.Street)), (_zipBox!, areas.Select(a => a.Zip)), (_cityBox!, areas.Select(a => a.City)) })
        {
            box.AutoCompleteCustomSource.Clear();
            box.AutoCompleteCustomSource.AddRange(values.Distinct().ToArray());
            box.AutoCompleteSource = AutoCompleteSource.CustomSource;
            box.AutoCompleteMode = areas.Count > 0 ? AutoCompleteMode.Suggest : AutoCompleteMode.None;
        }
    }

    /// <summary>A street that is a delivery area's street fills the area's zip and city.</summary>
    private void StreetChanged()
    {
        if (_applyingCustomer) return;
        var street = _streetBox!.Text.Trim();
        var area = AreaCompletion ? _deliveryAreas.FindByStreet(street).FirstOrDefault(a => a.Street.Equals(street, StringComparison.OrdinalIgnoreCase)) : null;
        if (area != null)
        {
            _zipBox!.Text = area.Zip;
            _cityBox!.Text = area.City;
        }
        UpdateSaveButtonState();
    }

    /// <summary>
    /// A zip of a delivery area fills its city; any other 4-digit zip asks OpenPLZ (when enabled),
    /// and each change cancels the lookup before it.
    /// </summary>
    private void ZipChanged()
    {
        if (_applyingCustomer) return;
        _plzCts?.Cancel();
        var zip = _zipBox!.Text.Trim();
        var area = AreaCompletion ? _deliveryAreas.FindByZip(zip) : null;
        if (area != null) _cityBox!.Text = area.City;
        else if (zip.Length == 4 && zip.All(char.IsDigit) && _settings.GetBool("OpenPlzEnabled", true)) _ = FillCityFromOpenPlzAsync(zip);
        UpdateSaveButtonState();
    }

    private async Task FillCityFromOpenPlzAsync(string zip)
    {
        var cts = _plzCts = new CancellationTokenSource();
        _plz.BaseUrl = _settings.Get("OpenPlzApiUrl", OpenPlzService.DefaultBaseUrl);
        try
        {
            // Asked off the UI thread (Mono posts a WinForms continuation to the thread that made
            // the first control); the city is set back on the form's thread unless the lookup went stale.
            var city = await Task.Run(() => _plz.GetCityAsync(zip, cts.Token)).ConfigureAwait(false);
            if (city != null && !IsDisposed)
                BeginInvoke(new Action(() => { if (!cts.IsCancellationRequested) _cityBox!.Text = city; }));
        }
        catch (OperationCanceledException) { }
        catch (HttpRequestException) { }
    }
}
