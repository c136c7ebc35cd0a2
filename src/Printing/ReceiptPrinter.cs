using System.Drawing.Printing;
using System.Globalization;
using System.Text;
using ModernPos.Data;
using ModernPos.Models;

namespace ModernPos.Printing;

/// <summary>
/// The till's printer (PrinterName1 on paper PrinterPaper1, PrintCopies copies): the customer
/// receipt of a booked order, the order ticket of an unpaid one, and ready texts.
/// </summary>
public sealed partial class ReceiptPrinter
{
    private readonly SettingsRepository _settings;

    public ReceiptPrinter(SettingsRepository settings)
    {
        _settings = settings;
    }

    public bool PrintReceipt(Order order, out string error) => PrintText(BuildText(order, true), out error);

    /// <summary>The unpaid order's ticket: no VAT lines, and it says it is no invoice.</summary>
    public bool PrintOrderTicket(Order order, out string error) => PrintText(BuildText(order, false), out error);

    private PrintLayout Layout => PrintLayout.FromName(_settings.Get("PrinterPaper1", "80mm"));

    private string BuildText(Order order, bool invoice)
    {
        int width = Layout.LineWidth;
        string rule = new('-', width);
        StringBuilder sb = new();
        // Free texts wrap at the paper's line width, between words.
        void AddLine(string text, string prefix = "")
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            string indent = prefix.Substring(0, prefix.Length - prefix.TrimStart().Length);
            string line = "";
            foreach (string word in (prefix.TrimStart() + text.Trim()).Split(' '))
            {
                if (line.Length > 0 && line.Length + 1 + word.Length > width)
                {
                    sb.AppendLine(line);
                    line = "";
                }
                line = line.Length == 0 ? indent + word : line + " " + word;
            }
            sb.AppendLine(line);
        }

        AddLine(_settings.Get("CompanyName", ""));
        AddLine(_settings.Get("RestaurantName", ""));
        AddLine(_settings.Get("CompanyStreet", ""));
        AddLine($"{_settings.Get("CompanyZip", "")} {_settings.Get("CompanyCity", "")}");
        AddLine(_settings.Get("CompanyPhone", ""), "Tel. ");
        AddLine(_settings.Get("TaxNumber", ""), "MWST-Nr. ");
        sb.AppendLine(rule);
        sb.AppendLine(invoice ? $"RECHNUNG #{order.InvoiceNumber}" : $"BESTELLBON #{order.OrderNumber}");
        sb.AppendLine(order.CreatedAt.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture));
        sb.AppendLine(L10n.T(order.Mode == OrderMode.Delivery ? "Lieferung" : order.Mode.ToString()));
        AddLine(order.CustomerName, "Kunde: ");
        AddLine(order.CustomerPhone, "Tel. ");
        AddLine($"{order.CustomerStreet} {order.CustomerFloor}");
        AddLine($"{order.CustomerZip} {order.CustomerCity}");
        AddLine(order.DriverName, "Fahrer: ");
        sb.AppendLine(rule);
        foreach (OrderItem item in order.Items)
        {
            sb.AppendLine(Row(item.IsExtra ? "  + " + item.Name : $"{item.Quantity}x {item.Name}", Money(item.LineTotal), width));
            AddLine(item.Note, "    Notiz: ");
        }
        sb.AppendLine(rule);
        sb.AppendLine(Row(L10n.T("Zwischensumme"), Money(order.Subtotal), width));
        if (order.Delivery > 0)
        {
            sb.AppendLine(Row(L10n.T("DeliveryFee"), Money(order.Delivery), width));
        }
        if (order.Discount > 0)
        {
            string percent = order.DiscountKind == DiscountKind.Percent ? FormattableString.Invariant($" {order.DiscountValue:0.##}%") : "";
            sb.AppendLine(Row(L10n.T("Rabatt") + percent, "-" + Money(order.Discount), width));
        }
        sb.AppendLine(Row($"{L10n.T("TOTAL")} {_settings.Get("Currency", "CHF")}", Money(order.Total), width));
        sb.AppendLine(rule);
        if (invoice)
        {
            // The total holds the delivery fee and the discount; each rate takes its share of them
            // by its part of the subtotal, and the VAT is the part of that gross amount it contains.
            decimal subtotal = order.Items.Sum(i => i.LineTotal);
            foreach (IGrouping<decimal, OrderItem> rate in order.Items.GroupBy(i => i.TaxRate).OrderBy(g => g.Key))
            {
                decimal gross = subtotal == 0 ? 0 : Math.Round(rate.Sum(i => i.LineTotal) * order.Total / subtotal, 2, MidpointRounding.AwayFromZero);
                decimal vat = Math.Round(gross * rate.Key / (100 + rate.Key), 2, MidpointRounding.AwayFromZero);
                sb.AppendLine(Row(FormattableString.Invariant($"MWST {rate.Key:0.0#}% auf {Money(gross)}"), Money(vat), width));
            }
        }
        else
        {
            AddLine(L10n.T("NotInvoice"));
        }
        AddLine(order.Note, "Notiz: ");
        AddLine(_settings.Get("ReceiptFooterText", ""));
        return sb.ToString();
    }

    /// <summary>Text left, amount right in width characters; a text too long is cut.</summary>
    private static string Row(string left, string right, int width)
    {
        int room = Math.Max(1, width - right.Length - 1);
        if (left.Length > room)
        {
            left = left[..room];
        }
        return left.PadRight(width - right.Length) + right;
    }

    private static string Money(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Prints a ready text on PrinterName1 (empty: the system default printer). Any exception
    /// returns false with its message.
    /// </summary>
    private bool PrintText(string text, out string error)
    {
        error = "";
        try
        {
            PrintLayout layout = Layout;
            using PrintDocument doc = new();
            string printer = _settings.Get("PrinterName1", "");
            if (!string.IsNullOrWhiteSpace(printer))
            {
                doc.PrinterSettings.PrinterName = printer;
            }
            doc.PrinterSettings.Copies = (short)Math.Max(1, (int)_settings.GetDecimal("PrintCopies", 1));
            doc.DocumentName = "IxroNor Beleg";
            doc.DefaultPageSettings.Margins = new Margins(0, 0, 4, 4);
            doc.DefaultPageSettings.PaperSize = new PaperSize(layout.Name, layout.PaperWidth, layout.PaperHeight);
            doc.PrintPage += (_, e) => Draw(e.Graphics!, text, layout);
            doc.Print();
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Consolas; the first line large and bold, every line without lowercase letters bold. Each line
    /// is drawn at a point, since Mono clips text drawn into a layout rectangle wrongly.
    /// </summary>
    private static void Draw(Graphics g, string text, PrintLayout layout)
    {
        PrintLayout.FitMonoPage(g);
        using Font font = new("Consolas", layout.FontSize);
        using Font bold = new("Consolas", layout.FontSize, FontStyle.Bold);
        using Font head = new("Consolas", layout.BigFontSize, FontStyle.Bold);
        float y = layout.TopMargin;
        bool first = true;
        foreach (string line in text.Split(Environment.NewLine))
        {
            string trimmed = line.TrimEnd();
            Font current = first ? head : trimmed == trimmed.ToUpperInvariant() ? bold : font;
            g.DrawString(trimmed, current, Brushes.Black, layout.LeftMargin, y);
            y += current.GetHeight(g) + 2f;
            first = false;
        }
    }
}
