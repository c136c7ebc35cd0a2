/*
 * Decides whether the app runs under a license or a time-limited demo, keeping all of its state in
 * the settings store. Check reads the stored key and validates it against the current machine id,
 * accepting either product name. A valid key has its details written back to the settings and is
 * turned into a LicenseState; anything else falls through to the demo. InstallLicense runs the
 * same validation on a new key and stores the key only when it passes.
 */
using ModernPos.Data;

namespace ModernPos.Services;

public sealed class AppLicenseManager
{
    /// <summary>
    /// Length of the demo in days; the German messages in DemoState spell out seven days as literal
    /// text, so they do not follow this constant.
    /// </summary>
    private const int DemoDays = 7;
    private readonly SettingsRepository _settings;

    public AppLicenseManager(SettingsRepository settings)
    {
        _settings = settings;
    }

    public LicenseState Check()
    {
        // An empty or whitespace key skips validation and goes straight to the demo; a stored key
        // that fails validation also ends in the demo, and the setting is left as it is.
        var licenseKey = _settings.Get("LicenseKey", "");
        if (!string.IsNullOrWhiteSpace(licenseKey))
        {
            var result = IxroNorLicenseCodec.Validate(
                licenseKey,
                MachineLock.CurrentMachineId(),
                IxroNorLicenseCodec.ModernProductName,
                IxroNorLicenseCodec.ClassicProductName);
            if (result.IsValid)
            {
                // Rewrites customer, expiry and unlimited flag on every successful check, so these
                // settings mirror the last key that validated.
                SaveLicenseInfo(result.License!);
                return StateFromLicense(result.License!);
            }
        }

        return DemoState();
    }

    public LicenseInstallResult InstallLicense(string licenseKey)
    {
        var result = IxroNorLicenseCodec.Validate(
            licenseKey,
            MachineLock.CurrentMachineId(),
            IxroNorLicenseCodec.ModernProductName,
            IxroNorLicenseCodec.ClassicProductName);
        if (!result.IsValid)
            return new LicenseInstallResult(false, result.Message);

        // Stored trimmed, matching the trim Validate applies to the key, so a later Check
        // validates the same text.
        _settings.Set("LicenseKey", licenseKey.Trim());
        SaveLicenseInfo(result.License!);
        _settings.Set("LicenseLastCheckUtc", DateTimeOffset.UtcNow.ToString("O"));
        return new LicenseInstallResult(true, StateFromLicense(result.License!).Message);
    }

    private LicenseState DemoState()
    {
        // A missing or unparsable start value starts the demo now and persists it, so the first
        // check fixes the start and later checks count from it.
        if (!DateTimeOffset.TryParse(_settings.Get("DemoStartedUtc", ""), out var start))
        {
            start = DateTimeOffset.UtcNow;
            _settings.Set("DemoStartedUtc", start.ToString("O"));
        }

        var end = start.AddDays(DemoDays);
        // Counts local calendar days, not elapsed time: started day D at 10:00, the demo ends D+7
        // at 10:00; on D+2 this gives 5, and on D+7 it gives 0.
        var remainingDays = (end.ToLocalTime().Date - DateTimeOffset.Now.Date).Days;
        // Validity uses the exact end instant, so on the last day the demo stays valid until the
        // start's time of day, with remainingDays at 0 and the "today" text.
        var valid = DateTimeOffset.UtcNow < end;
        var text = valid ? remainingDays <= 0 ? "Demo: laeuft heute ab" : $"Demo: {remainingDays} Tage" : "Demo abgelaufen";
        var message = valid
            ? $"7-Tage-Demo gueltig bis {end.ToLocalTime():dd.MM.yyyy HH:mm}."
            : "Die 7-Tage-Demo ist abgelaufen. Bitte Lizenzschluessel eingeben.";

        return new LicenseState(valid, text, true, end, IsUnlimited: false, IsDemo: true, DetailMessage: message);
    }

    private void SaveLicenseInfo(IxroNorLicense license)
    {
        _settings.Set("LicenseCustomer", license.CustomerName);
        _settings.Set("LicenseValidUntilUtc", license.ExpiresUtc?.ToString("O") ?? "");
        _settings.Set("LicenseUnlimited", license.IsUnlimited ? "true" : "false");
    }

    private static LicenseState StateFromLicense(IxroNorLicense license)
    {
        if (license.IsUnlimited)
            return new LicenseState(true, "Lizenz: unbegrenzt", true, null, IsUnlimited: true, IsDemo: false, DetailMessage: "Lizenz unbegrenzt gueltig.");

        // Expiry is cut to a local calendar date: expiring tomorrow gives remaining 1, and
        // expiring today gives 0, which still counts as valid.
        var until = license.ExpiresUtc?.ToLocalTime().Date;
        if (until is null)
            return new LicenseState(false, "Lizenz ungueltig", true, null, IsUnlimited: false, IsDemo: false, DetailMessage: "Ablaufdatum fehlt.");

        var remaining = (until.Value - DateTimeOffset.Now.Date).Days;
        if (remaining < 0)
            return new LicenseState(false, "Lizenz abgelaufen", true, until, IsUnlimited: false, IsDemo: false, DetailMessage: "Lizenz ist abgelaufen.");

        var text = remaining == 0 ? "Lizenz: laeuft heute ab" : $"Lizenz: {remaining} Tage";
        return new LicenseState(true, text, true, until, IsUnlimited: false, IsDemo: false, DetailMessage: $"Lizenz gueltig bis {until.Value:dd.MM.yyyy}.");
    }
}
