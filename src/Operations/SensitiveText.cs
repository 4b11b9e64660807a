using System.Text.RegularExpressions;

namespace EvmeTec.Operations;

// Operational detail is sanitized at the sink; it is not a security-boundary proof.
public static partial class SensitiveText
{
    /// <summary>
    /// Newlines become spaces so the detail stays on one line, and redaction runs before truncation
    /// so a cut can never leave a partial secret outside a match.
    /// </summary>
    public static string OperationalDetail(
        string? value,
        string fallback = "No additional detail was provided.",
        int maximumLength = 512)
    {
        var text = string.IsNullOrWhiteSpace(value)
            ? fallback
            : value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        text = CredentialMaterial(text);
        if (text.Length > maximumLength)
        {
            text = text[..maximumLength] + "…";
        }

        return text;
    }

    /// <summary>
    /// Order matters: private key blocks go first, then Bearer/Basic values, then three-part
    /// tokens, then key=value secrets.
    /// </summary>
    public static string CredentialMaterial(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        value = PrivateKey().Replace(value, "[REDACTED_PRIVATE_KEY]");
        value = AuthorizationCredential().Replace(value, "$1 [REDACTED]");
        value = JsonWebToken().Replace(value, "[REDACTED_TOKEN]");
        return NamedSecret().Replace(value, "$1=[REDACTED]");
    }

    public static string DiagnosticDetail(
        string? value,
        string fallback = "No additional detail was provided.",
        int maximumLength = 512)
    {
        // Email redaction runs after truncation, so the result can be shorter than maximumLength
        // plus the ellipsis, never longer.
        var operational = OperationalDetail(value, fallback, maximumLength);
        // Retain diagnostic shape without disclosing mailbox identities in status/doctor output.
        return EmailAddress().Replace(operational, "[REDACTED_EMAIL]");
    }

    [GeneratedRegex(
        "-----BEGIN [^-]*PRIVATE KEY-----.*?-----END [^-]*PRIVATE KEY-----",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline)]
    private static partial Regex PrivateKey();

    /// <summary>
    /// Only the credential is replaced; the scheme word is kept through $1, so "Bearer abc.def"
    /// becomes "Bearer [REDACTED]".
    /// </summary>
    [GeneratedRegex(
        @"\b(Bearer|Basic)\s+([A-Za-z0-9._~+/=-]+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AuthorizationCredential();

    [GeneratedRegex(
        @"\beyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\b",
        RegexOptions.CultureInvariant)]
    private static partial Regex JsonWebToken();

    /// <summary>
    /// The key may stand in quotes, as in JSON, or after a prefix such as "db_". A quoted value
    /// runs to its closing quote; any other value stops at whitespace, comma or semicolon, so
    /// "password=abc;x=1" keeps ";x=1".
    /// </summary>
    [GeneratedRegex(
        @"(?<![A-Za-z0-9])(client[_-]?secret|access[_-]?token|refresh[_-]?token|oauth[_-]?token|admin[_-]?token|smtp[_-]?password|password|license[_-]?key|api[_-]?key)[""']?\s*[:=]\s*(?:""[^""]*""|[^\s,;]+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex NamedSecret();

    /// <summary>
    /// The lookbehind stops a match from starting in the middle of a longer local part.
    /// </summary>
    [GeneratedRegex(
        @"(?<![\w.+-])[\w.!#$%&'*+/=?^`{|}~-]+@[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)+",
        RegexOptions.CultureInvariant)]
    private static partial Regex EmailAddress();
}
