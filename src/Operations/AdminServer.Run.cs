using System.Net;
using System.Text.Json;

namespace EvmeTec.Operations;

internal sealed partial class AdminServer
{
    // The largest body any route takes (a device definition, a licence key, a thumbprint or a
    // recipient); anything longer, or of unknown length, is refused before it is read.
    private const long MaximumRequestBytes = 64 * 1024;

    private async Task RunAsync()
    {
        while (!stopping.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            // Stop cancels first and then stops the listener, so a failed accept after the
            // cancellation is the end of the loop rather than a fault.
            catch (Exception) when (stopping.IsCancellationRequested) { return; }
            catch (HttpListenerException) { continue; }
            // Each request runs on its own so one slow handler cannot hold the accept loop.
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request; var response = context.Response;
        // The deadline is linked to the stop token, so a shutdown also cancels the request; the
        // catches below tell the two causes apart by checking stopping.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token);
        deadline.CancelAfter(requestTimeout);
        int code; byte[]? body;
        try
        {
            // The Host header must name this listener exactly, so a page that rebinds a DNS name
            // to 127.0.0.1 cannot drive the channel from a browser.
            if (!string.Equals(request.Headers["Host"], authority, StringComparison.OrdinalIgnoreCase)) { response.KeepAlive = false; code = 400; body = null; }
            else if (!Authenticated(request.Headers["Authorization"])) { response.KeepAlive = false; code = 401; body = null; }
            else if (request.HasEntityBody && (request.ContentLength64 < 0 || request.ContentLength64 > MaximumRequestBytes))
            {
                // This path writes and closes its own response, so it returns before the common
                // write below.
                await RejectOversizedBodyAsync(request, response, MaximumRequestBytes, deadline.Token);
                response.Close();
                return;
            }
            else (code, body) = await RouteAsync(request, deadline.Token).WaitAsync(deadline.Token);
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested) { response.Abort(); return; }
        catch (OperationCanceledException) { code = 503; body = Error("The request did not finish within its deadline."); }
        // A handler's refusal reaches the CLI as a readable message: bad input is 400, a state
        // that does not allow the action is 409, anything else 500.
        catch (Exception exception) when (exception is ArgumentException or JsonException) { code = 400; body = Error(exception); }
        catch (InvalidOperationException exception) { code = 409; body = Error(exception); }
        catch (Exception exception) { code = 500; body = Error(exception); }
        // Routes return a null body for plain refusals; success then sends an empty body, and an
        // error gets a fixed message chosen by its status.
        body ??= code is >= 200 and < 300 ? [] : Error(code switch
        {
            400 => "The request is not valid for the admin channel.",
            401 => "The administrative credential was refused.",
            404 => "No such item.",
            405 => "The method is not allowed here.",
            409 => "The item's current state does not allow this action.",
            413 => "The answer is too large.",
            _ => "The request failed."
        });
        try
        {
            response.StatusCode = code;
            response.ContentType = "application/json";
            // The length is set before writing so the response goes out with Content-Length rather
            // than chunked.
            response.ContentLength64 = body.Length;
            // The write is bound only by shutdown, not by the request deadline.
            await response.OutputStream.WriteAsync(body, stopping.Token);
            response.Close();
        }
        // The client may have gone away; there is nobody left to answer.
        catch (Exception exception) when (exception is HttpListenerException or IOException or ObjectDisposedException or OperationCanceledException) { response.Abort(); }
    }

    private async Task<(int Status, byte[]? Body)> RouteAsync(HttpListenerRequest request, CancellationToken cancellationToken)
    {
        // RawUrl keeps the query string, so only the queue and device routes accept one; every
        // other route must match exactly and case-sensitively.
        var method = request.HttpMethod; var path = request.RawUrl ?? "/";
        if (path == "/device-default-sender") return method != "GET" ? (405, null) : DeviceDefaultSender is null ? (404, null) : (200, Json(new { sender = DeviceDefaultSender() }));
        // POST /devices is matched before the general /devices prefix, so creation never reaches
        // DevicesAsync.
        if (path == "/devices" && method == "POST") return CreateDevice is null ? (404, null) : (200, Json(await CreateDevice(await ReadAsync<AdminDeviceInput>(request, cancellationToken), cancellationToken)));
        // The "?" and "/" prefixes keep a path such as "/queuex" from matching.
        if (path == "/queue" || path.StartsWith("/queue?", StringComparison.Ordinal) || path.StartsWith("/queue/", StringComparison.Ordinal))
            return queueStore is null ? (404, null) : await QueueAsync(method, path, cancellationToken);
        if (path == "/devices" || path.StartsWith("/devices?", StringComparison.Ordinal) || path.StartsWith("/devices/", StringComparison.Ordinal))
            return queueStore is null ? (404, null) : await DevicesAsync(method, path, cancellationToken);
        // A route whose handler is null falls through to default and answers 404.
        switch (method, path)
        {
            case ("GET", "/status"): return (200, await status(cancellationToken));
            case ("GET", "/diagnostics") when diagnostics is not null: return (200, Json(new { expiresAt = diagnostics.ExpiresAt() }));
            case ("POST", "/diagnostics/enable") when diagnostics is not null: return (200, Json(new { expiresAt = (DateTimeOffset?)diagnostics.Enable() }));
            case ("POST", "/diagnostics/disable") when diagnostics is not null: diagnostics.Disable(); return (200, Json(new { expiresAt = (DateTimeOffset?)null }));
            case ("POST", "/doctor") when doctor is not null: return (200, Json(await doctor(cancellationToken)));
            case ("GET", "/license") when licenseStatus is not null: return (200, Json(licenseStatus()));
            case ("POST", "/license/activate") when activateLicense is not null:
                // A body without a key becomes an ArgumentException, which HandleAsync answers
                // with 400.
                return (200, Json(await activateLicense((await ReadAsync<LicenseKeyRequest>(request, cancellationToken)).Key ?? throw new ArgumentException("A licence key is required."), cancellationToken)));
            case ("GET", "/certificate") when CertificateStatus is not null: return (200, Json(CertificateStatus()));
            case ("POST", "/certificate/activate") when ActivateCertificate is not null:
                return (200, Json(await ActivateCertificate((await ReadAsync<ThumbprintRequest>(request, cancellationToken)).Thumbprint ?? throw new ArgumentException("A certificate thumbprint is required."), cancellationToken)));
            case ("POST", "/test-delivery") when TestDelivery is not null:
                return (200, Json(await TestDelivery((await ReadAsync<RecipientRequest>(request, cancellationToken)).Recipient ?? throw new ArgumentException("A recipient is required."), cancellationToken)));
            case ("POST", "/support-bundle") when CreateSupportBundle is not null: return (200, Json(new { path = await CreateSupportBundle(cancellationToken) }));
            default: return (404, null);
        }
    }

    internal sealed record LicenseKeyRequest(string? Key);
    internal sealed record ThumbprintRequest(string? Thumbprint);
    internal sealed record RecipientRequest(string? Recipient);

    /// <summary>Reads a body already known to be at most MaximumRequestBytes long.</summary>
    private static async Task<T> ReadAsync<T>(HttpListenerRequest request, CancellationToken cancellationToken)
    {
        // The buffer is sized from the declared length that HandleAsync has already held to
        // MaximumRequestBytes.
        var buffer = new byte[request.ContentLength64]; var read = 0;
        while (read < buffer.Length)
        {
            var count = await request.InputStream.ReadAsync(buffer.AsMemory(read), cancellationToken);
            // A zero read means the client closed before sending the declared length.
            if (count == 0) throw new ArgumentException("The request body ended early.");
            read += count;
        }
        // A body of JSON null deserializes to null and is refused as missing.
        return JsonSerializer.Deserialize<T>(buffer, AdminClient.JsonOptions) ?? throw new ArgumentException("A request body is required.");
    }

    private static byte[] Json<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, AdminClient.JsonOptions);

    private static byte[] Error(string message) => Json(new { error = message });

    /// <summary>
    /// The exception text passes through SensitiveText.DiagnosticDetail before it is sent to the
    /// client.
    /// </summary>
    private static byte[] Error(Exception exception) => Error(SensitiveText.DiagnosticDetail(exception.Message, exception.GetType().Name));
}
