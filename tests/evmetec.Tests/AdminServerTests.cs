using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using EvmeTec.Operations;

namespace EvmeTec.Tests;

/// <summary>The admin channel's request rules, on a listener of its own at a free loopback port.</summary>
public sealed class AdminServerTests
{
    private static readonly string Token = new('a', 64);

    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Theory]
    [InlineData("GET", "/status", "good", null, null, 200, "\"running\"")]
    // A wrong bearer is refused through the running service (exit 3); a missing one is refused here.
    [InlineData("GET", "/status", null, null, null, 401, "credential was refused")]
    // Off Windows HttpListener takes the port from its own endpoint, so only the product's check
    // refuses a Host that names another port.
    [InlineData("GET", "/status", "good", "127.0.0.1:1", null, 400, "not valid for the admin channel")]
    [InlineData("GET", "/nowhere", "good", null, null, 404, "No such item")]
    [InlineData("POST", "/devices", "good", null, "oversized", 413, "")]
    // A handler's exceptions come back as readable JSON: bad input 400, a refused state 409.
    [InlineData("POST", "/devices", "good", null, "{}", 400, "device name rejected")]
    [InlineData("POST", "/certificate/activate", "good", null, "{\"thumbprint\":\"ab\"}", 409, "no active certificate")]
    // A handler that outlives the request deadline is answered without it.
    [InlineData("POST", "/doctor", "good", null, null, 503, "deadline")]
    public async Task RequestRules(string method, string path, string? bearer, string? host, string? body, int expected, string answer)
    {
        var port = FreePort();
        using var server = new AdminServer(Token, _ => Task.FromResult("{\"service\":\"running\"}"u8.ToArray()), port,
            TimeSpan.FromSeconds(1), doctor: async _ => { await Task.Delay(Timeout.Infinite); return []; })
        {
            CreateDevice = (_, _) => throw new ArgumentException("device name rejected"),
            ActivateCertificate = (_, _) => throw new InvalidOperationException("no active certificate")
        };
        await server.StartAsync(CancellationToken.None);
        try
        {
            using var http = new HttpClient();
            using var request = new HttpRequestMessage(new HttpMethod(method), $"http://127.0.0.1:{port}{path}");
            if (bearer is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
            if (host is not null) request.Headers.Host = host;
            if (body is not null) request.Content = new ByteArrayContent(body == "oversized" ? new byte[70_000] : Encoding.UTF8.GetBytes(body));
            using var response = await http.SendAsync(request);
            Assert.Equal(expected, (int)response.StatusCode);
            Assert.Contains(answer, await response.Content.ReadAsStringAsync());
        }
        finally
        {
            await server.StopAsync(CancellationToken.None);
        }
    }
}
