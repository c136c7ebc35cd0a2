using ModernPos.Data;

namespace ModernPos.Printing;

// Placeholder until the till issue lands.
public sealed class ReceiptPrinter
{
    private readonly SettingsRepository _settings;
    public ReceiptPrinter(SettingsRepository settings) { _settings = settings; }
}
