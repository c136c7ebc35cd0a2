using ModernPos.Data;

namespace ModernPos.Printing;

// Placeholder until the till issue lands.
public sealed partial class ReceiptPrinter
{
    private readonly SettingsRepository _settings;
    public ReceiptPrinter(SettingsRepository settings) { _settings = settings; }
    private bool PrintText(string text, out string error) { error = ""; return true; }
}
