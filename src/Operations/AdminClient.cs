using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using EvmeTec.Graph;

namespace EvmeTec.Operations;

/// <summary>
/// The CLI's side of the admin channel: every request carries the bearer credential read from the
/// data root, and every refusal becomes an exception Program turns into its exit code.
/// </summary>
internal sealed class AdminClient : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; AdminServer serializes with
    /// these same options, so both ends of the channel agree on the JSON shape.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient http;

    internal AdminClient(string tokenPath)
    {
        // The credential is read once, here; a credential rewritten later is not picked up by this
        // instance.
        var token = AdminCredential.Read(tokenPath);
        http = new HttpClient { BaseAddress = new Uri(AdminServer.Prefix) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    internal async Task<AdminStatus> StatusAsync() => await RequestAsync<AdminStatus>(HttpMethod.Get, "status");

    internal async Task<byte[]> QueueAsync(string action, string? id, int? limit, string? state = null)
    {
        if (action != "list")
        {
            return action switch
            {
                "show" => await SendAsync(HttpMethod.Get, "queue/" + id),
                "retry" => await SendAsync(HttpMethod.Post, "queue/" + id + "/retry"),
                "retry-all" => await SendAsync(HttpMethod.Post, "queue/retry-all"),
                "delete" => await SendAsync(HttpMethod.Delete, "queue/" + id),
                _ => throw new ArgumentException("Unknown queue action: " + action)
            };
        }
        // The route answers {queue, next}; the CLI wants one array, so the pages are followed
        // until the limit is reached or the route has no next cursor.
        List<JsonElement> items = [];
        string? next = null;
        do
        {
            // The page size is the number still wanted, capped at 1000, or 1000 when there is no
            // limit; with limit 2500, after two full pages the third asks for 500.
            var query = "queue?limit=" + Math.Min(limit - items.Count ?? 1000, 1000)
                + (state is null ? "" : "&state=" + Uri.EscapeDataString(state))
                + (next is null ? "" : "&after=" + Uri.EscapeDataString(next));
            // ReadPage appends this page's items and returns the cursor for the next page, or null
            // at the end.
            next = ReadPage(await SendAsync(HttpMethod.Get, query), "queue", items);
        }
        while (next is not null && (limit is null || items.Count < limit));
        return JsonSerializer.SerializeToUtf8Bytes(items);
    }

    internal async Task<string> DeviceDefaultSenderAsync()
    {
        using var document = JsonDocument.Parse(await SendAsync(HttpMethod.Get, "device-default-sender"));
        return document.RootElement.GetProperty("sender").GetString() ?? "";
    }

    internal async Task<AdminDeviceCreated> CreateDeviceAsync(AdminDeviceInput input) =>
        await RequestAsync<AdminDeviceCreated>(HttpMethod.Post, "devices", input);

    internal async Task<byte[]> DeviceAsync(string action, string? id)
    {
        // The id is escaped so it stays one path segment; a null id becomes an empty segment.
        var escaped = Uri.EscapeDataString(id ?? "");
        if (action != "list")
        {
            return action switch
            {
                "show" => await SendAsync(HttpMethod.Get, "devices/" + escaped),
                "disable" => await SendAsync(HttpMethod.Post, "devices/" + escaped + "/disable"),
                "remove" => await SendAsync(HttpMethod.Delete, "devices/" + escaped),
                _ => throw new ArgumentException("Unknown device action: " + action)
            };
        }
        // As for the queue, {devices, next} pages become one array.
        List<JsonElement> items = [];
        string? next = null;
        do next = ReadPage(await SendAsync(HttpMethod.Get, next is null ? "devices" : "devices?after=" + Uri.EscapeDataString(next)), "devices", items);
        while (next is not null);
        return JsonSerializer.SerializeToUtf8Bytes(items);
    }

    /// <summary>
    /// Any action other than "status" is posted as the last path segment, so the server decides
    /// which actions exist.
    /// </summary>
    internal async Task<byte[]> DiagnosticsAsync(string action) => action == "status"
        ? await SendAsync(HttpMethod.Get, "diagnostics")
        : await SendAsync(HttpMethod.Post, "diagnostics/" + action);

    internal async Task<IReadOnlyList<DoctorCheck>> DoctorAsync() =>
        await RequestAsync<List<DoctorCheck>>(HttpMethod.Post, "doctor");

    internal async Task<AdminLicenseStatus> LicenseStatusAsync() =>
        await RequestAsync<AdminLicenseStatus>(HttpMethod.Get, "license");

    internal async Task<AdminLicenseStatus> ActivateLicenseAsync(string key) =>
        await RequestAsync<AdminLicenseStatus>(HttpMethod.Post, "license/activate", new AdminServer.LicenseKeyRequest(key));

    internal async Task<byte[]> CertificateStatusAsync() => await SendAsync(HttpMethod.Get, "certificate");

    internal async Task<DeliveryResult> TestDeliveryAsync(string recipient) =>
        await RequestAsync<DeliveryResult>(HttpMethod.Post, "test-delivery", new AdminServer.RecipientRequest(recipient));

    internal async Task<string> CreateSupportBundleAsync()
    {
        using var document = JsonDocument.Parse(await SendAsync(HttpMethod.Post, "support-bundle"));
        return document.RootElement.GetProperty("path").GetString()
            ?? throw new InvalidDataException("Invalid administrative support-bundle response.");
    }

    internal async Task<AdminCertificateActivated> ActivateCertificateAsync(string thumbprint) =>
        await RequestAsync<AdminCertificateActivated>(HttpMethod.Post, "certificate/activate", new AdminServer.ThumbprintRequest(thumbprint));

    public void Dispose() => http.Dispose();

    private static string? ReadPage(byte[] page, string property, List<JsonElement> items)
    {
        using var document = JsonDocument.Parse(page);
        // Each element is cloned because the document, and every element taken from it, is
        // disposed when this method returns.
        items.AddRange(document.RootElement.GetProperty(property).EnumerateArray().Select(item => item.Clone()));
        var next = document.RootElement.GetProperty("next");
        // A JSON null cursor ends paging; a cursor that is not a string makes GetString throw.
        return next.ValueKind == JsonValueKind.Null ? null : next.GetString();
    }

    private async Task<T> RequestAsync<T>(HttpMethod method, string path, object? body = null) =>
        JsonSerializer.Deserialize<T>(await SendAsync(method, path, body), JsonOptions)
            ?? throw new InvalidDataException("Invalid administrative response.");

    private async Task<byte[]> SendAsync(HttpMethod method, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(method, path);
        // The body is sent with its length; the service refuses bodies of unknown length.
        if (body is not null)
        {
            request.Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body, JsonOptions));
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        HttpResponseMessage response;
        // A transport failure with no HTTP response carries no status code; HTTP refusals are
        // handled below instead.
        try { response = await http.SendAsync(request); }
        catch (HttpRequestException error) when (error.StatusCode is null)
        {
            throw new InvalidOperationException("The evmetec service is not answering on its admin channel (" + http.BaseAddress!.Authority + "): " + error.Message, error);
        }
        using (response)
        {
            // The body is read before the status check so a refusal can report the server's error
            // text.
            var content = await response.Content.ReadAsByteArrayAsync();
            if (response.IsSuccessStatusCode) return content;
            var message = "The evmetec service refused the request (HTTP " + (int)response.StatusCode + "): " + ErrorText(content);
            // 401 and 400 get distinct exception types so Program can give them their own exit
            // codes; every other refusal is an InvalidOperationException.
            throw response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => new UnauthorizedAccessException(message),
                HttpStatusCode.BadRequest => new ArgumentException(message),
                _ => new InvalidOperationException(message)
            };
        }
    }

    private static string ErrorText(byte[] content)
    {
        try
        {
            using var document = JsonDocument.Parse(content);
            // The server answers errors as {error}; anything else yields "no detail".
            return document.RootElement.GetProperty("error").GetString() ?? "no detail";
        }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return "no detail";
        }
    }
}
