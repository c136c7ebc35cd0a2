/*
 * Checks signed license keys of the form prefix.payload.signature and returns either the decoded
 * license or a German error message. The payload is base64url JSON of an IxroNorLicense; the
 * signature is an HMAC-SHA256 of the payload text, base64url-encoded without padding. Validate
 * runs format, signature, decoding, product, machine and expiry checks in that order and stops at
 * the first failure, so the signature is verified before anything in the payload is parsed.
 * NormalizeMachineId lets machine ids match regardless of case, separators and grouping.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ModernPos.Services;

/// <summary>
/// Deserialized from the key payload with default System.Text.Json options, so JSON property names
/// must match these names exactly, including case.
/// </summary>
public sealed record IxroNorLicense(
    string Product,
    string MachineId,
    string CustomerName,
    DateTimeOffset IssuedUtc,
    DateTimeOffset? ExpiresUtc,
    bool IsUnlimited,
    string Version);

/// <summary>
/// Built only through Valid and Invalid, so License is non-null exactly when IsValid is true.
/// </summary>
public sealed record IxroNorLicenseValidationResult(
    bool IsValid,
    string Message,
    IxroNorLicense? License)
{
    public static IxroNorLicenseValidationResult Valid(IxroNorLicense license) =>
        new(true, "Lizenz gueltig.", license);

    public static IxroNorLicenseValidationResult Invalid(string message) =>
        new(false, message, null);
}

public static class IxroNorLicenseCodec
{
    public const string ModernProductName = "IxroNor Modern";
    public const string ClassicProductName = "IxroNor Classic";

    /// <summary>
    /// Every key's first dot-separated part must equal this, compared case-sensitively.
    /// </summary>
    private const string Prefix = "IXRONOR1";
    /// <summary>
    /// HMAC key used by Sign; a key signed with a different value fails the signature check.
    /// </summary>
    private const string Secret = "<LICENSE-SIGNING-SECRET>";

    public static IxroNorLicenseValidationResult Validate(
        string key,
        string currentMachineId,
        params string[] acceptedProducts)
    {
        if (string.IsNullOrWhiteSpace(key))
            return IxroNorLicenseValidationResult.Invalid("Lizenzschluessel fehlt.");

        // Exactly three parts are required; base64url text contains no dots, so any extra dot
        // makes the key invalid.
        var parts = key.Trim().Split('.');
        if (parts.Length != 3 || !parts[0].Equals(Prefix, StringComparison.Ordinal))
            return IxroNorLicenseValidationResult.Invalid("Lizenzschluessel hat ein ungueltiges Format.");

        // The signature is recomputed over the payload text as written in the key, so changing
        // even one character of it fails here.
        var expectedSignature = Base64UrlEncode(Sign(parts[1]));
        if (!FixedTimeEquals(expectedSignature, parts[2]))
            return IxroNorLicenseValidationResult.Invalid("Lizenzsignatur ist ungueltig.");

        IxroNorLicense? license;
        try
        {
            var json = Encoding.UTF8.GetString(Base64UrlDecode(parts[1]));
            license = JsonSerializer.Deserialize<IxroNorLicense>(json);
        }
        catch
        {
            // Malformed base64 and JSON that cannot be read as the record both end here.
            return IxroNorLicenseValidationResult.Invalid("Lizenzinhalt konnte nicht gelesen werden.");
        }

        // A payload of the JSON literal null deserializes to null.
        if (license is null)
            return IxroNorLicenseValidationResult.Invalid("Lizenzinhalt ist leer.");

        // An empty product list falls back to both known product names; matching ignores case.
        var products = acceptedProducts.Length == 0
            ? new[] { ModernProductName, ClassicProductName }
            : acceptedProducts;
        if (!products.Any(product => license.Product.Equals(product, StringComparison.OrdinalIgnoreCase)))
            return IxroNorLicenseValidationResult.Invalid("Lizenz ist fuer ein anderes Produkt.");

        // Both ids are normalized first, so "ab12cd34" and "AB12-CD34" compare equal.
        if (!NormalizeMachineId(license.MachineId).Equals(NormalizeMachineId(currentMachineId), StringComparison.OrdinalIgnoreCase))
            return IxroNorLicenseValidationResult.Invalid("Lizenz passt nicht zu diesem Computer.");

        if (!license.IsUnlimited && license.ExpiresUtc is null)
            return IxroNorLicenseValidationResult.Invalid("Lizenzablaufdatum fehlt.");

        // Compared as an exact UTC instant; an unlimited license skips both expiry checks even if
        // it carries a date.
        if (!license.IsUnlimited && license.ExpiresUtc < DateTimeOffset.UtcNow)
            return IxroNorLicenseValidationResult.Invalid("Ihre IxroNor Lizenz ist abgelaufen. Bitte kontaktieren Sie kassen-support.example.");

        return IxroNorLicenseValidationResult.Valid(license);
    }

    /// <summary>
    /// Keeps letters and digits, upper-cases them and groups by four: "ab12-cd34e" becomes
    /// "AB12CD34E", then "AB12-CD34-E". Null gives an empty string, and four or fewer characters
    /// stay ungrouped.
    /// </summary>
    public static string NormalizeMachineId(string? value)
    {
        var clean = new string((value ?? "")
            .Where(char.IsLetterOrDigit)
            .Select(char.ToUpperInvariant)
            .ToArray());
        return clean.Length <= 4
            ? clean
            : string.Join("-", Enumerable.Range(0, (clean.Length + 3) / 4)
                .Select(index =>
                {
                    var start = index * 4;
                    // The last group may be shorter; with 9 characters there are (9+3)/4 = 3
                    // groups, the last of length 1.
                    var length = Math.Min(4, clean.Length - start);
                    return clean.Substring(start, length);
                }));
    }

    private static byte[] Sign(string payload)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(Secret));
        return hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
    }

    private static bool FixedTimeEquals(string left, string right)
    {
        var leftBytes = Encoding.UTF8.GetBytes(left);
        var rightBytes = Encoding.UTF8.GetBytes(right);
        // Inputs of different lengths compare false at once; equal lengths are compared without an
        // early exit on the first differing byte.
        return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
    }

    /// <summary>
    /// A 32-byte HMAC encodes to 44 characters with one '=', leaving 43 after trimming.
    /// </summary>
    private static string Base64UrlEncode(byte[] bytes) =>
        Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    private static byte[] Base64UrlDecode(string text)
    {
        var normalized = text.Replace('-', '+').Replace('_', '/');
        // Restores the padding trimmed on encode: 43 characters get one '=', while 44 get (4 - 0)
        // % 4 = 0.
        normalized = normalized.PadRight(normalized.Length + (4 - normalized.Length % 4) % 4, '=');
        return Convert.FromBase64String(normalized);
    }
}
