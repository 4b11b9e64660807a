namespace EvmeTec.Testing;

using System.Data;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MimeKit;
using EvmeTec.Graph;
using EvmeTec.Operations;
using EvmeTec.Policy;
using EvmeTec.Smtp;
using EvmeTec.Storage;

/// <summary>Test-only crash points selected by command-line arguments.</summary>
public static class CrashTestHarness
{
    public static async Task RunAsync(string[] args)
    {
        // Refuses to run unless EVMETEC_CRASH_TEST is exactly "1", compared ordinally.
        if (!string.Equals(
            Environment.GetEnvironmentVariable("EVMETEC_CRASH_TEST"),
            "1",
            StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The internal crash harness is test-only.");
        }
        // args[1] to args[3] are mode, root and failpoint; args[4] and args[5] are mode-specific
        // extras.
        if (args.Length < 4)
        {
            throw new ArgumentException("Crash harness requires MODE ROOT FAILPOINT.");
        }
        var mode = args[1];
        var root = args[2];
        var failpoint = args[3];
        Directory.CreateDirectory(root);
        // Every failpoint name raised by the storage code reaches this callback; only an ordinal
        // match terminates the process at once, without running finally blocks or disposal, which
        // models a hard crash.
        DurabilityFailpoints.ConfigureForTests(name =>
        {
            if (string.Equals(name, failpoint, StringComparison.Ordinal))
            {
                Environment.FailFast("evmetec crash test failpoint: " + name);
            }
        });
        // With exactly six arguments in smtp mode, args[4] is parsed as a SqliteCacheMode name and
        // args[5] as a bool; an unparsable value throws before the store opens.
        var store = mode == "smtp" && args.Length == 6
            ? new QueueStore(
                Path.Combine(root, "state.db"),
                readOnly: false,
                Enum.Parse<SqliteCacheMode>(args[4]),
                bool.Parse(args[5]))
            : new QueueStore(Path.Combine(root, "state.db"), readOnly: false);
        await store.InitializeAsync();
        if (mode == "write-pragmas")
        {
            var observed = new List<object>();
            // A second store over the same file, with commit verification off, whose observer
            // inspects each write connection it reports.
            store = new QueueStore(
                Path.Combine(root, "state.db"),
                readOnly: false,
                observedCacheMode: SqliteCacheMode.Default,
                commitVerificationEnabled: false)
            {
                WriteConnectionObserved = connection =>
                {
                    using var command = connection.CreateCommand();
                    command.CommandText = "PRAGMA synchronous";
                    var synchronous = Convert.ToInt64(
                        command.ExecuteScalar());
                    command.CommandText = "PRAGMA journal_mode";
                    var journal = Convert.ToString(command.ExecuteScalar());
                    // synchronous 2 is FULL; any other pair fails the run instead of being
                    // recorded.
                    if (synchronous != 2L || journal != "wal")
                    {
                        throw new InvalidOperationException(
                            "Queue write durability is not WAL/FULL.");
                    }
                    observed.Add(new { synchronous, journal });
                }
            };
            await using var payload =
                new MemoryStream("packaged durability proof"u8.ToArray());
            var message = await store.PersistAsync(
                Path.Combine(root, "spool"), "probe", "probe@example.com", 1, payload);
            await store.ClaimNextAsync();
            await store.MarkSentAsync(message.Id);
            // Three write calls are made above, so fewer than three observations fails the run.
            if (observed.Count < 3)
            {
                throw new InvalidOperationException(
                    "Queue write connections were not observed.");
            }
            Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(
                new { observed }));
            return;
        }
        if (mode == "queue")
        {
            // Writes 262,144 characters of x to stderr before persisting when the fifth argument
            // is flood-stderr.
            if (args.Length == 5 && args[4] == "flood-stderr")
            {
                await Console.Error.WriteAsync(new string('x', 256 * 1024));
                await Console.Error.FlushAsync();
            }
            await using var payload = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(
                "From: scanner@example.com\r\nTo: ops@example.com\r\n\r\ncrash test\r\n"));
            await store.PersistAsync(Path.Combine(root, "spool"), "scanner",
                "scanner@example.com", ["ops@example.com"], payload);
        }
        else if (mode == "smtp")
        {
            var configuration = Configuration(root, 2525);
            await store.AddDeviceAsync(new DeviceRule(
                "scanner", "scanner", "127.0.0.1/32", "scanner@example.com",
                SenderMode.Strict, RecipientPolicy.SameDomainOnly,
                new HashSet<string>(StringComparer.OrdinalIgnoreCase)));
            // A license file with status valid and the current time as LastValidatedAt is written
            // under root before LicenseService is created.
            File.WriteAllText(Path.Combine(root, "license.dat"),
                $"{{\"Status\":\"valid\",\"LastValidatedAt\":\"{DateTimeOffset.UtcNow:O}\",\"ActivationId\":\"crash-test\",\"LicenseKey\":\"test-key\"}}");
#pragma warning disable CA2000
            using var licenseHttp = new HttpClient();
#pragma warning restore CA2000
            var ingress = new SmtpIngress(configuration, store,
                new LicenseService(licenseHttp, configuration));
            await ingress.StartOnEphemeralPortAsync(CancellationToken.None);
            // Prints the ephemeral port, flushes so it is visible at once, then waits without end
            // until a failpoint ends the process.
            Console.WriteLine(
                $"evmetec crash harness EvmeTec {ingress.BoundEndpoint.Port}");
            Console.Out.Flush();
            await Task.Delay(Timeout.InfiniteTimeSpan);
        }
        else if (mode == "graph")
        {
            // A message is seeded only when the queue is empty, so a rerun over the same root
            // after a crash resumes the existing queue instead of adding another.
            if ((await store.GetQueueTotalsAsync()).Messages == 0L)
            {
                await using var payload = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(
                    "From: scanner@example.com\r\nTo: ops@example.com\r\n\r\ncrash test\r\n"));
                await store.PersistAsync(Path.Combine(root, "spool"), "scanner",
                    "scanner@example.com", 1, payload);
            }
            var configuration = Configuration(root, 2525);
#pragma warning disable CA2000
            using var http = new HttpClient(new AcceptedHandler());
#pragma warning restore CA2000
            // The transport gets a fixed token and an HTTP handler that answers every request with
            // 202 Accepted, so no network or real credentials are involved.
            var transport = new GraphTransport(http, "https://fake.graph",
                (_, _, _, _) => Task.FromResult("fake-token"));
            var dispatcher = new QueueDispatcher(store, transport, configuration, Microsoft.Extensions.Logging.Abstractions.NullLogger<QueueDispatcher>.Instance);
            await dispatcher.StartAsync(CancellationToken.None);
            await Task.Delay(Timeout.InfiniteTimeSpan);
        }
        // Reached when queue mode finishes or the mode is unrecognized; it reports that the named
        // failpoint never fired.
        throw new InvalidOperationException("Failpoint was not reached: " + failpoint);
    }

    private static AppConfiguration Configuration(string root, int port) => new()
        {
            StorageRoot = root,
            Smtp = new() { ListenAddress = "127.0.0.1", Port = port },
            Microsoft365 = new()
            {
                TenantId = "tenant",
                ClientId = "11111111-1111-1111-1111-111111111111",
                RelayMailbox = "scanner@example.com",
                OutOfScopeMailbox = "outside@example.com",
                CertificateThumbprint = "unused",
                AuthorizationState = "ready"
            }
        };

    /// <summary>
    /// Returns a fresh 202 response for every request without reading it.
    /// </summary>
    private sealed class AcceptedHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(
                System.Net.HttpStatusCode.Accepted));
    }
}
