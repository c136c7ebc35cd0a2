/*
 * Checks the licence manager against a fresh settings store. A new install reports a seven-day
 * demo. Once the stored demo start is moved eight days back, both Check and a refused
 * InstallLicense report the licence as invalid.
 */
using System.Globalization;
using ModernPos.Data;
using ModernPos.Services;

namespace ModernPos.Tests;

public class LicenseTests
{
    [Fact]
    public void DemoIsValidForSevenDaysThenExpires()
    {
        var settings = new SettingsRepository(TestEnv.FreshDatabase());
        var manager = new AppLicenseManager(settings);

        var fresh = manager.Check();
        Assert.True(fresh.IsValid);
        Assert.Equal("Demo: 7 Tage", fresh.Message);

        // Backdating DemoStartedUtc by eight days, one past the seven-day window, is what makes
        // the same manager instance report expiry. The value is written in round-trip "O" format
        // with the invariant culture.
        settings.Set("DemoStartedUtc", DateTimeOffset.UtcNow.AddDays(-8).ToString("O", CultureInfo.InvariantCulture));
        var expired = manager.Check();
        Assert.False(expired.IsValid);
        Assert.Equal("Demo abgelaufen", expired.Message);
        Assert.Equal("Die 7-Tage-Demo ist abgelaufen. Bitte Lizenzschluessel eingeben.", expired.DetailMessage);
    }

    [Theory]
    [InlineData("ABC", "Lizenzschluessel hat ein ungueltiges Format.")]
    [InlineData("IXRONOR1.eyJQcm9kdWN0IjoiSXhyb05vciBNb2Rlcm4ifQ.c2lnbmF0dXJl", "Lizenzsignatur ist ungueltig.")]
    public void MadeUpKeyIsRefusedAndNothingIsStored(string key, string message)
    {
        var settings = new SettingsRepository(TestEnv.FreshDatabase());
        // The demo is expired first, so that a refused key cannot pass the final Check because of
        // the demo.
        settings.Set("DemoStartedUtc", DateTimeOffset.UtcNow.AddDays(-8).ToString("O", CultureInfo.InvariantCulture));
        var manager = new AppLicenseManager(settings);

        var result = manager.InstallLicense(key);

        Assert.False(result.IsValid);
        Assert.Equal(message, result.Message);
        // An empty LicenseKey shows that a refused key is never written, whether its format or its
        // signature fails.
        Assert.Equal("", settings.Get("LicenseKey"));
        Assert.False(manager.Check().IsValid);
    }
}
