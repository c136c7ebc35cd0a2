using System.Text.Json;

namespace ModernPos.Services;

/// <summary>
/// The city of a Swiss zip from OpenPLZ (openplzapi.org): GET ch/Localities?postalCode=…, a JSON
/// array of localities whose "name" is the city. BaseUrl is the public API unless MainForm sets it
/// from the setting OpenPlzApiUrl before a lookup.
/// </summary>
public sealed class OpenPlzService
{
    public const string DefaultBaseUrl = "https://openplzapi.org/";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public string BaseUrl { get; set; } = DefaultBaseUrl;

    /// <summary>
    /// The first locality's name, or null when OpenPLZ knows none for the zip. Cancelling throws an
    /// OperationCanceledException; an unreachable service or an error status throws
    /// HttpRequestException.
    /// </summary>
    public async Task<string?> GetCityAsync(string zip, CancellationToken ct = default)
    {
        var url = BaseUrl.TrimEnd('/') + "/ch/Localities?postalCode=" + Uri.EscapeDataString((zip ?? "").Trim());
        using var response = await Http.GetAsync(url, ct);
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        return doc.RootElement.EnumerateArray()
            .Select(l => l.TryGetProperty("name", out var n) ? n.GetString() : null)
            .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));
    }
}
