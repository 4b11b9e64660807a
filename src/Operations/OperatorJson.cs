using System.Text;
using System.Text.Json;

namespace EvmeTec.Operations;

/// <summary>JSON written to the operator's standard output.</summary>
internal static class OperatorJson
{
    internal static string Serialize<T>(T value) => JsonSerializer.Serialize(value);

    /// <summary>Passes on a JSON answer of the admin channel after checking that it parses.</summary>
    internal static string FromBytes(byte[] json)
    {
        using var document = JsonDocument.Parse(json);
        return Encoding.UTF8.GetString(json);
    }
}
