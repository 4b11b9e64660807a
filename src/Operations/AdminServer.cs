using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using EvmeTec.Graph;
using EvmeTec.Policy;
using EvmeTec.Storage;

namespace EvmeTec.Operations;

internal sealed partial class AdminServer : IHostedService, IDisposable
{
    internal const int Port = 27465;
    /// <summary>
    /// Prefix matches only the default port; the listener itself registers the prefix built from
    /// the constructor's port argument.
    /// </summary>
    internal const string Prefix = "http://127.0.0.1:27465/";
    private readonly HttpListener listener = new();
    /// <summary>
    /// Holds the ASCII bytes of the token, which Dispose overwrites with zeros.
    /// </summary>
    private readonly byte[] credential;
    private readonly Func<CancellationToken, Task<byte[]>> status;
    private readonly CancellationTokenSource stopping = new();
    private Task? running;
    private readonly string authority;
    private readonly TimeSpan requestTimeout;
    private readonly QueueStore? queueStore;
    private readonly DiagnosticMode? diagnostics;
    private readonly Func<CancellationToken, Task<IReadOnlyList<DoctorCheck>>>? doctor;
    private readonly Func<AdminLicenseStatus>? licenseStatus;
    private readonly Func<string, CancellationToken, Task<AdminLicenseStatus>>? activateLicense;
    internal Func<object>? CertificateStatus { get; init; }
    internal Func<string, CancellationToken, Task<AdminCertificateActivated>>? ActivateCertificate { get; init; }
    internal Func<string, CancellationToken, Task<DeliveryResult>>? TestDelivery { get; init; }
    internal Func<CancellationToken, Task<string>>? CreateSupportBundle { get; init; }
    internal Func<string>? DeviceDefaultSender { get; init; }
    internal Func<AdminDeviceInput, CancellationToken, Task<AdminDeviceCreated>>? CreateDevice { get; init; }

    internal AdminServer(string token, Func<CancellationToken, Task<byte[]>> status, int port = Port,
        TimeSpan? requestTimeout = null, QueueStore? queueStore = null, DiagnosticMode? diagnostics = null,
        Func<CancellationToken, Task<IReadOnlyList<DoctorCheck>>>? doctor = null,
        Func<AdminLicenseStatus>? licenseStatus = null,
        Func<string, CancellationToken, Task<AdminLicenseStatus>>? activateLicense = null)
    {
        // The token must be exactly 64 ASCII hex digits; the exception message does not echo it
        // back.
        if (token.Length != 64 || token.Any(value => !char.IsAsciiHexDigit(value)))
        {
            throw new ArgumentException("Invalid administrative credential.");
        }
        credential = Encoding.ASCII.GetBytes(token);
        this.status = status;
        this.queueStore = queueStore;
        this.diagnostics = diagnostics;
        this.doctor = doctor;
        this.licenseStatus = licenseStatus;
        this.activateLicense = activateLicense;
        // The timeout defaults to 30 seconds, and a zero or negative value is rejected.
        this.requestTimeout = requestTimeout ?? TimeSpan.FromSeconds(30);
        if (this.requestTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(requestTimeout));
        // Binding to the loopback address means only callers on the same machine can reach the
        // listener.
        authority = $"127.0.0.1:{port}";
        listener.Prefixes.Add($"http://{authority}/");
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        listener.Start();
        running = RunAsync();
        return Task.CompletedTask;
    }

    // Queue routes are read-only plus explicit retry/remove operations; identifiers and completed
    // response bytes stay bounded under the existing bearer credential and request-deadline model.
    private async Task<(int Status, byte[]? Body)> QueueAsync(string method, string path, CancellationToken cancellationToken)
    {
        if (path == "/queue" || path.StartsWith("/queue?", StringComparison.Ordinal))
        {
            if (method != "GET") return (405, null);
            long after = -1; string afterId = ""; string? state = null; string[] parameters = path.Contains('?') ?
                path[(path.IndexOf('?') + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries) : [];
            // With no query the page size is 100, but any parameter without limit drops it to 20,
            // so "?state=dead" returns at most 20 items. Each parameter name may appear only once.
            int limit = parameters.Length == 0 ? 100 : 20; var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var parameter in parameters)
            {
                var words = parameter.Split('=', 2); if (words.Length != 2 || !seen.Add(words[0])) return (400, null);
                // The cursor "after" must be "millis,guid" with the GUID in canonical lowercase D
                // form. The round-trip comparison rejects other spellings, such as an uppercase
                // GUID.
                if (words[0] == "limit") { if (!int.TryParse(words[1], out limit) || limit is < 1 or > 1000) return (400, null); }
                else if (words[0] == "after") { var pair = Uri.UnescapeDataString(words[1]).Split(','); if (pair.Length != 2 || !long.TryParse(pair[0], NumberStyles.None, CultureInfo.InvariantCulture, out after) || after < 0 || !Guid.TryParseExact(pair[1], "D", out var cursorId) || pair[1] != cursorId.ToString("D")) return (400, null); afterId = pair[1]; }
                else if (words[0] == "state") { state = words[1]; if (state is not ("queued" or "retry" or "sending" or "dead")) return (400, null); }
                else return (400, null);
            }
            // The null-forgiving use of queueStore means these routes assume a store was supplied
            // to the constructor.
            var page = (await queueStore!.ListQueuePageAsync(after, afterId, cancellationToken, state)).ToArray();
            var end = Math.Min(page.Length, limit); while (true)
            {
                var returned = page.Take(end).ToArray(); var last = returned.LastOrDefault();
                // A next cursor is emitted when items were trimmed or the store returned exactly
                // 100 rows. It uses the same "millis,id" format that the after parameter parses.
                var next = last is not null && (end < page.Length || page.Length == 100) ? last.CreatedAt.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture) + "," + last.Id : null;
                var encoded = JsonSerializer.SerializeToUtf8Bytes(new { queue = returned, next });
                // The page halves until it fits in 1 MiB: a limit of 100 tries 100, 50, 25, 12, 6,
                // 3, then 1. If even one item is too large, the result is 413.
                if (encoded.Length <= 1024 * 1024) return (200, encoded); if (end <= 1) return (413, null); end /= 2;
            }
        }
        // Retry-all accepts only POST and reports the count from the store, with a null id.
        if (path == "/queue/retry-all") return method != "POST" ? (405, null) : (200, JsonSerializer.SerializeToUtf8Bytes(new { retried = await queueStore!.RetryAllAsync(cancellationToken), id = (string?)null }));
        var parts = path.Split('/');
        // Item paths are /queue/{id} or /queue/{id}/retry with a canonical GUID. Anything else,
        // including a query string on these paths, gives 404.
        if (parts.Length is not (3 or 4) || parts[1] != "queue" || !Guid.TryParseExact(parts[2], "D", out var id) || parts[2] != id.ToString("D")) return (404, null);
        // A false result from RetryAsync becomes 409 rather than 404.
        if (parts.Length == 4) return parts[3] != "retry" ? (404, null) : method != "POST" ? (405, null) : !await queueStore!.RetryAsync(parts[2], cancellationToken) ? (409, null) : (200, JsonSerializer.SerializeToUtf8Bytes(new { retried = true, id = parts[2] }));
        // GET returns the stored item. DELETE goes through DeleteFinalMessageAsync, and a false
        // result from it maps to 404.
        return method == "GET" ? await queueStore!.GetQueueAsync(parts[2], cancellationToken) is not { } item ? (404, null) : (200, JsonSerializer.SerializeToUtf8Bytes<object>(item))
            : method == "DELETE" ? !await queueStore!.DeleteFinalMessageAsync(parts[2], cancellationToken) ? (404, null) : (200, JsonSerializer.SerializeToUtf8Bytes(new { id = parts[2], deleted = true })) : (405, null);
    }

    private async Task<(int Status, byte[]? Body)> DevicesAsync(string method, string path, CancellationToken cancellationToken)
    {
        // Only the exact "?after=" form is paged. Other queries fall through and hit the '?' check
        // below, which returns 404.
        if (path == "/devices" || path.StartsWith("/devices?after=", StringComparison.Ordinal))
        {
            if (method != "GET") return (405, null);
            string? after = path == "/devices" ? null : Uri.UnescapeDataString(path["/devices?after=".Length..]);
            // The decoded cursor must be 1 to 128 characters long with no control characters.
            if (after is { Length: > 128 or 0 } || after?.Any(char.IsControl) == true) return (400, null);
            var devices = await queueStore!.ListDevicePageAsync(after, cancellationToken); var views = devices.Select(AdminDeviceView.From).ToList();
            while (true)
            {
                // The cursor is the last returned device's Id, emitted when devices were trimmed
                // or the store returned exactly 100.
                var next = views.Count > 0 && (views.Count < devices.Count || devices.Count == 100) ? views[^1].Id : null;
                var encoded = JsonSerializer.SerializeToUtf8Bytes(new { devices = views, next });
                // The list keeps its first half each round, rounding down: 100 becomes 50, then
                // 25, then 12, then 6, then 3, then 1.
                if (encoded.Length <= 1024 * 1024) return (200, encoded); if (views.Count <= 1) return (413, null); views.RemoveRange(views.Count / 2, views.Count - views.Count / 2);
            }
        }
        // A device path is /devices/{id} or /devices/{id}/disable with a non-empty id and no query
        // string.
        var parts = path.Split('/'); if (parts.Length is not (3 or 4) || parts[1] != "devices" || parts[2].Length == 0 || path.Contains('?')) return (404, null);
        // The segment is percent-decoded after splitting, so an encoded slash survives inside the
        // ID.
        var requestedId = Uri.UnescapeDataString(parts[2]);
        // Disable sets enabled to false. A false result from the store maps to 404.
        if (parts.Length == 4) return parts[3] != "disable" ? (404, null) : method != "POST" ? (405, null) : !await queueStore!.SetDeviceEnabledAsync(requestedId, false, cancellationToken) ? (404, null) : (200, JsonSerializer.SerializeToUtf8Bytes(new { id = requestedId, enabled = false }));
        // GET resolves the ID with DevicePolicy.ResolveDeviceId against the full device list,
        // while DELETE and disable pass the decoded ID straight to the store.
        return method == "GET" ? DevicePolicy.ResolveDeviceId(await queueStore!.ListDevicesAsync(cancellationToken), requestedId) is not { } found ? (404, null) : (200, JsonSerializer.SerializeToUtf8Bytes<object>(AdminDeviceView.From(found)))
            : method == "DELETE" ? !await queueStore!.RemoveDeviceAsync(requestedId, cancellationToken) ? (404, null) : (200, JsonSerializer.SerializeToUtf8Bytes(new { id = requestedId, removed = true })) : (405, null);
    }

    private bool Authenticated(string? authorization)
    {
        // The header must be "Bearer " followed by exactly 64 characters before the constant-time
        // comparison runs.
        if (authorization is null || !authorization.StartsWith("Bearer ", StringComparison.Ordinal) || authorization.Length != "Bearer ".Length + 64) return false;
        return CryptographicOperations.FixedTimeEquals(credential, Encoding.ASCII.GetBytes(authorization["Bearer ".Length..]));
    }

    private async Task RejectOversizedBodyAsync(HttpListenerRequest request, HttpListenerResponse response, long acceptedLimit, CancellationToken cancellationToken)
    {
        // This method answers 413 with an empty body. Bodies of known length up to 64 KiB over the
        // accepted limit are drained so the connection can be reused. An unknown length (-1) or a
        // larger body closes the connection instead.
        response.StatusCode = 413; response.ContentLength64 = 0; var length = request.ContentLength64;
        if (length == 0) return; if (length < 0 || length > acceptedLimit + 65_536) { response.KeepAlive = false; return; }
        // Draining is capped at 2 seconds. A timeout, I/O error or listener error only disables
        // keep-alive, while cancellation from the caller's token propagates.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken); deadline.CancelAfter(TimeSpan.FromSeconds(2));
        try { await request.InputStream.CopyToAsync(Stream.Null, deadline.Token); }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { response.KeepAlive = false; }
        catch (IOException) { response.KeepAlive = false; }
        catch (HttpListenerException) { response.KeepAlive = false; }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Cancelling and stopping the listener ends the accept loop. The wait honours the caller's
        // token and throws if that token fires first.
        stopping.Cancel();
        listener.Stop();
        if (running is not null) await running.WaitAsync(cancellationToken);
    }

    public void Dispose()
    {
        stopping.Cancel();
        listener.Close();
        stopping.Dispose();
        // Wipes the token bytes from memory after the listener is closed.
        CryptographicOperations.ZeroMemory(credential);
    }
}
