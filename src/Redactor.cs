/*
 * Masks secrets in free text by applying four regex replacements in turn: PEM private key blocks,
 * Bearer or Basic credentials, assignments to known secret names, and then JWT-shaped tokens; null
 * input returns an empty string.
 */
using System.Text.RegularExpressions;

namespace EvmeTec;

public static partial class Redactor
{
    private const string Placeholder = "<redacted>";

    [GeneratedRegex(@"-----BEGIN [^-]*PRIVATE KEY-----.*?-----END [^-]*PRIVATE KEY-----", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex Key();

    [GeneratedRegex(@"\b(Bearer|Basic)\s+([A-Za-z0-9._~+/=-]+)", RegexOptions.IgnoreCase)]
    private static partial Regex Auth();

    /// <summary>
    /// The lookbehind rejects names inside longer words, so "mypassword=x" is left as is.
    /// </summary>
    [GeneratedRegex(@"(?<![A-Za-z0-9])(client[_-]?secret|access[_-]?token|refresh[_-]?token|oauth[_-]?token|admin[_-]?token|smtp[_-]?password|password|license[_-]?key|api[_-]?key)[""']?\s*[:=]\s*(?:""[^""]*""|[^\s,;]+)", RegexOptions.IgnoreCase)]
    private static partial Regex Assignment();

    [GeneratedRegex(@"\beyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\b")]
    private static partial Regex Jwt();

    public static string Sanitize(string? text)
    {
        if (text == null) return "";
        text = Key().Replace(text, Placeholder);
        text = Auth().Replace(text, m => m.Groups[1].Value + " " + Placeholder);
        // Keeps the key name, drops any quotes, and writes "=" whatever separator was used, so
        // "api-key: abc" becomes "api-key=<redacted>".
        text = Assignment().Replace(text, m => m.Groups[1].Value + "=" + Placeholder);
        return Jwt().Replace(text, Placeholder);
    }
}
