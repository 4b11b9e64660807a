/*
 * Keeps a one-hour diagnostic window as a JSON marker file holding a single expiresAt timestamp
 * under the given root. Enable writes the marker. ExpiresAt validates it on every read, and
 * IsEnabled is derived from ExpiresAt. A marker that is a reparse point, oversized, malformed,
 * missing an explicit offset or expiring more than an hour ahead is deleted and treated as off. An
 * expired marker is deleted as well. The same clock, which defaults to UTC now, sets and checks
 * the expiry.
 */
using System.Globalization;
using System.Text.Json;

namespace EvmeTec.Operations;

public sealed class DiagnosticMode
{
    /// <summary>
    /// The size cap is checked against the file length and again against the bytes actually read,
    /// so a file that grows between the two steps is still rejected.
    /// </summary>
    private const int MaximumMarkerBytes = 4096;
    private readonly Func<DateTimeOffset> now;
    private readonly string path;

    public DiagnosticMode(string root, Func<DateTimeOffset>? clock = null)
    {
        now = clock ?? (() => DateTimeOffset.UtcNow);
        path = Path.Combine(root, "diagnostic-mode.json");
    }

    public DateTimeOffset Enable()
    {
        var expiresAt = now().AddHours(1);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Refuses to write through a symlink or junction at the marker path, so the write lands
        // only in the marker file itself.
        if (IsRedirectedMarker())
            throw new InvalidDataException("Diagnostic mode marker is a filesystem redirection.");
        File.WriteAllText(path, JsonSerializer.Serialize(new { expiresAt }));
        return expiresAt;
    }

    public bool IsEnabled() => ExpiresAt() is not null;

    public void Disable()
    {
        File.Delete(path);
    }

    public DateTimeOffset? ExpiresAt()
    {
        if (IsRedirectedMarker()) return InvalidMarker();
        if (!File.Exists(path)) return null;
        try
        {
            var file = new FileInfo(path);
            // File length above the cap is rejected before the file is read.
            if (file.Length > MaximumMarkerBytes) return InvalidMarker();
            var bytes = File.ReadAllBytes(path);
            if (bytes.Length > MaximumMarkerBytes) return InvalidMarker();
            using var document = JsonDocument.Parse(bytes);
            if (document.RootElement.ValueKind is not JsonValueKind.Object)
                return InvalidMarker();
            JsonProperty[] properties = [.. document.RootElement.EnumerateObject()];
            // The object must hold exactly one property, named expiresAt with that exact case, and
            // it must be a string.
            if (properties.Length != 1 ||
                !string.Equals(properties[0].Name, "expiresAt", StringComparison.Ordinal) ||
                properties[0].Value.ValueKind is not JsonValueKind.String)
            {
                return InvalidMarker();
            }
            var value = properties[0].Value.GetString()!;
            if (!HasExplicitOffset(value) ||
                !DateTimeOffset.TryParse(
                    value,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out var expiresAt))
            {
                return InvalidMarker();
            }
            var current = now();
            // Enable never sets an expiry beyond one hour, so a later one is treated as invalid.
            // For example, with the clock at 10:00, a marker saying 11:30 is deleted and reported
            // as off.
            if (expiresAt > current.AddHours(1)) return InvalidMarker();
            if (expiresAt <= now()) { File.Delete(path); return null; }
            return expiresAt;
        }
        catch (Exception e) when (
            e is JsonException or IOException or UnauthorizedAccessException)
        {
            return InvalidMarker();
        }
    }

    /// <summary>
    /// Deletion is best effort: a failure to delete is ignored, and the marker still reads as
    /// disabled.
    /// </summary>
    private DateTimeOffset? InvalidMarker()
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>
    /// Accepts only a trailing Z or a ±hh:mm suffix, such as "10:00:00+02:00", where [^6] is '+'
    /// and [^3] is ':'. A time without an offset is rejected rather than read in the local zone.
    /// </summary>
    private static bool HasExplicitOffset(string value) =>
        value.EndsWith('Z') ||
        (value.Length >= 6 &&
            value[^6] is '+' or '-' &&
            value[^3] == ':');

    /// <summary>
    /// Errors other than not-found count as redirected. Enable then refuses to write, and ExpiresAt
    /// deletes the marker.
    /// </summary>
    private bool IsRedirectedMarker()
    {
        try
        {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
    }
}
