// Stand-in for the licence server, Polar's public license-key API at https://api.polar.sh
// (POST /v1/customer-portal/license-keys/activate and .../validate), which cannot be reached
// from these machines. It holds no licence key and none can be made for it, so it answers every
// well-formed activation and validation as the real server answers an unknown key: HTTP 404.
// Like the real server it checks the request first (a malformed body gets 422, another path 404)
// and exists only at its own address. Tests hand it to LicenseService through an HttpClient.
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace EvmeTec.Stubs;

internal sealed class RefusingLicenseServer : HttpMessageHandler
{
    private const string Activate = "/v1/customer-portal/license-keys/activate";
    private const string Validate = "/v1/customer-portal/license-keys/validate";

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // No other host serves the licence API, so a request elsewhere fails as an unreachable
        // server would.
        if (request.RequestUri is not { Scheme: "https", Host: "api.polar.sh" } address)
            throw new HttpRequestException($"No licence server answers at {request.RequestUri}.");
        if (address.AbsolutePath is not (Activate or Validate))
            return Answer(HttpStatusCode.NotFound, "ResourceNotFound", "Not found");
        if (request.Method != HttpMethod.Post)
            return Answer(HttpStatusCode.MethodNotAllowed, "MethodNotAllowed", "Method not allowed");

        JsonElement body;
        try
        {
            body = request.Content is null
                ? default
                : JsonDocument.Parse(await request.Content.ReadAsStringAsync(cancellationToken)).RootElement;
        }
        catch (JsonException)
        {
            return Answer(HttpStatusCode.UnprocessableEntity, "RequestValidationError", "Body is not JSON");
        }
        // The key and organisation are required on both endpoints, the label on activation; the
        // activation and benefit are optional on validation but must be ids when given.
        bool wellFormed = body.ValueKind == JsonValueKind.Object
            && IsText(body, "key")
            && IsId(body, "organization_id")
            && (address.AbsolutePath == Validate || IsText(body, "label"))
            && (address.AbsolutePath == Activate || (IsOptionalId(body, "activation_id") && IsOptionalId(body, "benefit_id")));
        return wellFormed
            ? Answer(HttpStatusCode.NotFound, "ResourceNotFound", "License key not found")
            : Answer(HttpStatusCode.UnprocessableEntity, "RequestValidationError", "Request body is not valid");
    }

    private static bool IsText(JsonElement body, string name)
        => body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
           && !string.IsNullOrEmpty(value.GetString());

    private static bool IsId(JsonElement body, string name)
        => IsText(body, name) && Guid.TryParse(body.GetProperty(name).GetString(), out _);

    private static bool IsOptionalId(JsonElement body, string name)
        => !body.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null || IsId(body, name);

    private static HttpResponseMessage Answer(HttpStatusCode status, string error, string detail)
        => new(status) { Content = JsonContent.Create(new { error, detail }) };
}
