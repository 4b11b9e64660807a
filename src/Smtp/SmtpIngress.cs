/*
 * Runs an SMTP listener as a hosted service that admits only configured devices and hands accepted
 * mail to a durable store. StartAsyncCore validates the listen address and limits, builds the
 * endpoint and server options, registers the listener factory, message store, mailbox filter and
 * authenticator, then waits until the endpoint reports it is bound. A semaphore caps concurrent
 * sessions, and a session-property mark ties each taken slot to its release. DeviceAuthenticator
 * records the verified device id in session properties, and PolicyMailboxFilter uses it when a
 * sender is given to pick exactly one device rule, then stores that id and a recipient counter for
 * the recipient checks. SuperviseAsync watches the running server and stops the host with exit
 * code 1 if it ends without a requested stop.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using EvmeTec.Operations;
using EvmeTec.Policy;
using EvmeTec.Storage;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.ComponentModel;
using SmtpServer.Mail;
using SmtpServer.Net;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace EvmeTec.Smtp;

public sealed class SmtpIngress : IHostedService, IAsyncDisposable
{
    /// <summary>
    /// Session property keys: SlotKey marks a session that holds a semaphore slot, and
    /// CapacityRejectedKey marks a session turned away at the limit so its fault is not logged.
    /// </summary>
    private const string SlotKey = "evmetec.session_slot";
    private const string CapacityRejectedKey = "evmetec.capacity_rejected";
    private readonly AppConfiguration configuration;
    private readonly QueueStore queueStore;
    private readonly LicenseService licenseService;
    private readonly ILogger<SmtpIngress>? logger;
    private readonly IHostApplicationLifetime? lifetime;
    private SmtpServer.SmtpServer? server;
    private Task? serverTask;
    private Task? supervision;
    /// <summary>
    /// 0 until StopAsync or DisposeAsync sets it to 1; SuperviseAsync reads it to tell a requested
    /// shutdown from a listener failure.
    /// </summary>
    private int stopping;
    /// <summary>
    /// UTC ticks of the last logged session fault; starting at 0 means the first fault is always
    /// logged.
    /// </summary>
    private long lastSessionFaultTicks;
    private SemaphoreSlim? sessionSlots;
    private X509Certificate2? certificateOverride;
    /// <summary>
    /// Returns free bytes on the drive holding a path; the message store and the mailbox filter
    /// both use it for disk-pressure checks.
    /// </summary>
    private Func<string, long> availableDiskBytes;
    /// <summary>
    /// StartAsyncCore subscribes to this factory's start and stop events to maintain BoundEndpoint.
    /// </summary>
    internal EndpointListenerFactory ListenerFactory { get; init; }
    internal bool ListenerFailed { get; private set; }

    public SmtpIngress(
        AppConfiguration configuration,
        QueueStore queueStore,
        LicenseService licenseService,
        ILogger<SmtpIngress>? logger = null,
        IHostApplicationLifetime? lifetime = null)
    {
        this.configuration = configuration;
        this.queueStore = queueStore;
        this.licenseService = licenseService;
        this.logger = logger;
        this.lifetime = lifetime;
        ListenerFactory = new EndpointListenerFactory();
        // Free space is read from the root of the given path, so any path on a volume reports that
        // whole volume's free space.
        availableDiskBytes = path =>
            new DriveInfo(Path.GetPathRoot(path)!).AvailableFreeSpace;
    }

    /// <summary>
    /// Chains to the main constructor, so logger and lifetime stay null; the supplied certificate
    /// then takes precedence over any configured thumbprint.
    /// </summary>
    public SmtpIngress(
        AppConfiguration configuration,
        QueueStore queueStore,
        LicenseService licenseService,
        X509Certificate2 smtpCertificate) : this(configuration, queueStore, licenseService)
        => certificateOverride = smtpCertificate;

    /// <summary>
    /// Chains likewise with no logger or lifetime; the supplied function replaces the DriveInfo
    /// probe for both the message store and the mailbox filter.
    /// </summary>
    public SmtpIngress(
        AppConfiguration configuration,
        QueueStore queueStore,
        LicenseService licenseService,
        Func<string, long> availableDiskBytes) : this(configuration, queueStore, licenseService)
        => this.availableDiskBytes = availableDiskBytes;

    internal IPEndPoint? BoundEndpoint { get; private set; }
    /// <summary>
    /// True only after the endpoint has reported itself bound and while the server task is still
    /// running.
    /// </summary>
    internal bool IsListening => BoundEndpoint is not null && serverTask is { IsCompleted: false };

    /// <summary>
    /// Port 0 lets the operating system choose a free port; the chosen port is then available
    /// through BoundEndpoint.
    /// </summary>
    internal Task StartOnEphemeralPortAsync(CancellationToken cancellationToken)
        => StartAsyncCore(cancellationToken, 0);

    public Task StartAsync(CancellationToken cancellationToken)
        => StartAsyncCore(cancellationToken, configuration.Smtp.Port);

    private async Task StartAsyncCore(CancellationToken cancellationToken, int endpointPort)
    {
        // A host name, an IPv6 address or a public IPv4 address all throw here, before any socket
        // is opened.
        if (!IPAddress.TryParse(configuration.Smtp.ListenAddress, out var listenAddress) ||
            listenAddress is null || !DevicePolicy.IsPrivateOrLoopbackIpv4(listenAddress))
            throw new InvalidOperationException(
                "SMTP listenAddress must be an explicit private or loopback IPv4 address.");
        // The configured port is checked even when the ephemeral path passes 0 as the actual port.
        if (configuration.Smtp.Port is < 1 or > 65535)
            throw new InvalidOperationException("SMTP port must be between 1 and 65535.");
        SetupConfiguration.ValidateLimits(configuration);
        var endpoint = new IPEndPoint(listenAddress, endpointPort);
        var endpointBuilder = new EndpointDefinitionBuilder()
            .Endpoint(endpoint)
            .AllowUnsecureAuthentication(configuration.Smtp.AllowPlaintextAuth)
            .SessionTimeout(TimeSpan.FromSeconds(
                configuration.Smtp.SessionTimeoutSeconds))
            .SupportedSslProtocols(System.Security.Authentication.SslProtocols.Tls12 |
                System.Security.Authentication.SslProtocols.Tls13);
        // Certificate precedence: the constructor override first, then a configured thumbprint;
        // with neither, no certificate is set on the endpoint.
        if (certificateOverride != null)
            endpointBuilder.Certificate(certificateOverride);
        else if (!string.IsNullOrWhiteSpace(configuration.Smtp.CertificateThumbprint))
            endpointBuilder.Certificate(FindCertificate(
                configuration.Smtp.CertificateThumbprint!));
        var options = new SmtpServerOptionsBuilder()
            .ServerName("evmetec")
            .Endpoint(endpointBuilder.Build())
            .MaxMessageSize((int)configuration.Smtp.MaxMessageBytes,
                MaxMessageSizeHandling.Strict)
            .CommandWaitTimeout(TimeSpan.FromSeconds(
                configuration.Smtp.ConnectionIdleTimeoutSeconds))
            .Build();
        var services = new ServiceProvider();
        var listenerFactory = ListenerFactory;
        // Continuations run asynchronously so the awaiting start does not resume inline on the
        // thread raising EndpointStarted.
        var endpointStarted = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Handlers are attached before the server starts so the first bound event cannot be
        // missed.
        listenerFactory.EndpointStarted += (_, args) =>
        {
            BoundEndpoint = (IPEndPoint)args.LocalEndPoint;
            endpointStarted.TrySetResult();
        };
        listenerFactory.EndpointStopped += (_, _) => BoundEndpoint = null;
        services.Add(listenerFactory);
        services.Add(new DurableMessageStore(queueStore, configuration, licenseService, availableDiskBytes, logger));
        services.Add(new PolicyMailboxFilter(
            queueStore, configuration, availableDiskBytes));
        // A DeviceAuthenticator is created per attempt; the delegate is synchronous, so the async
        // check is blocked on and runs without the caller's token.
        services.Add(new DelegatingUserAuthenticator((context, user, password) =>
            new DeviceAuthenticator(queueStore).AuthenticateAsync(
                context, user, password, CancellationToken.None).GetAwaiter().GetResult()));
        // Slots are admitted on SessionCreated and released on completion, cancellation, or fault.
        sessionSlots = new SemaphoreSlim(
            configuration.Smtp.MaxConnections,
            configuration.Smtp.MaxConnections);
        server = new SmtpServer.SmtpServer(options, services);
        server.SessionCreated += (_, args) => AdmitSession(args.Context);
        server.SessionCompleted += (_, args) => ReleaseSession(args.Context);
        server.SessionCancelled += (_, args) => ReleaseSession(args.Context);
        // A capacity-rejected session never holds a slot, so ReleaseSession does nothing for it,
        // and its fault is not reported.
        server.SessionFaulted += (_, args) =>
        {
            ReleaseSession(args.Context);
            if (!args.Context.Properties.ContainsKey(CapacityRejectedKey))
                ReportSessionFault();
        };
        // The server runs on CancellationToken.None, independent of the startup token; it is ended
        // only through Shutdown.
        serverTask = server.StartAsync(CancellationToken.None);
        // The startup token bounds only the wait for the endpoint to bind, not the server itself.
        var startup = endpointStarted.Task.WaitAsync(cancellationToken);

        // If the server task finishes first, for example because binding failed, awaiting it
        // rethrows that failure; otherwise awaiting startup throws if the token was cancelled
        // before binding.
        if (await Task.WhenAny(serverTask, startup) == serverTask)
            await serverTask; // Surface an internal listener fault unchanged.
        await startup;
        try { logger?.LogInformation(
            new EventId(2111, "smtp_listener_bound"),
            "SMTP listener bound; passive observation does not prove message acceptance"); }
        catch { } // Logging must never fault the listener.

        // Deliberately not awaited; StopAsync and DisposeAsync wait on it so shutdown includes
        // supervision finishing.
        supervision = SuperviseAsync(serverTask);
    }

    private async Task SuperviseAsync(Task running)
    {
        try { await running; }
        catch {} // The failure intentionally terminates the ingress process.
        // A stop requested through StopAsync or DisposeAsync ends supervision quietly instead of
        // treating the server's completion as a failure.
        if (Volatile.Read(ref stopping) != 0)
            return;

        ListenerFailed = true;
        BoundEndpoint = null;
        try { logger?.LogError(
            new EventId(2112, "smtp_listener_unavailable"),
            "SMTP listener unavailable after startup. New submissions cannot be accepted; " +
            "already accepted mail remains in the durable queue. Inspect host networking and " +
            "restart the service after repair."); }
        catch { } // Process termination must not be aborted by diagnostic sink failure.
        // Without a host lifetime only ListenerFailed and BoundEndpoint record the failure.
        if (lifetime is not null)
        {
            Environment.ExitCode = 1;
            lifetime.StopApplication();
        }
    }

    /// <summary>
    /// Logs at most once per minute: with the last log at tick T, a fault 30 seconds later returns,
    /// while one 61 seconds later proceeds; if two threads race, only the one whose CompareExchange
    /// still sees T logs.
    /// </summary>
    internal void ReportSessionFault()
    {
        var now = DateTimeOffset.UtcNow.UtcTicks;
        var last = Interlocked.Read(ref lastSessionFaultTicks);
        if (now - last < TimeSpan.FromMinutes(1).Ticks ||
            Interlocked.CompareExchange(ref lastSessionFaultTicks, now, last) != last)
            return;
        try { logger?.LogInformation(
            new EventId(2113, "smtp_session_failed"),
            "SMTP session ended unsuccessfully; no message acceptance is implied. " +
            "Other sessions may continue. Session content is not recorded; this event " +
            "is limited to once per minute."); }
        catch { } // Session faults are isolated by SmtpServer; logging must not change that.
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // The flag is set before Shutdown so SuperviseAsync sees a requested stop and does not
        // stop the host or set exit code 1.
        Interlocked.Exchange(ref stopping, 1);
        server?.Shutdown();
        // Supervision swallows server failures, so waiting on it does not rethrow them; the token
        // bounds only this wait, and BoundEndpoint is cleared only if the wait completes.
        if (supervision is not null)
            await supervision.WaitAsync(cancellationToken);
        else if (serverTask is not null)
            await serverTask.WaitAsync(cancellationToken);
        BoundEndpoint = null;
    }

    public async ValueTask DisposeAsync()
    {
        Interlocked.Exchange(ref stopping, 1);
        server?.Shutdown();
        var completion = supervision ?? serverTask;
        if (completion is not null)
        {
            // Only a faulted completion is swallowed; a cancelled task still throws from
            // DisposeAsync.
            try { await completion; }
            catch when (completion.IsFaulted) { }
        }
        BoundEndpoint = null;
    }

    /// <summary>
    /// Wait(0) never blocks; before StartAsyncCore creates the semaphore the null check yields
    /// false, so the session is rejected.
    /// </summary>
    private void AdmitSession(ISessionContext context)
    {
        if (sessionSlots?.Wait(0) ?? false)
        {
            context.Properties[SlotKey] = true;
            return;
        }
        context.Properties[CapacityRejectedKey] = true;
        // The 421 reply is written synchronously and the pipe disposed, so the client sees the
        // limit message before the connection closes.
        context.Pipe.Output.WriteAsync(
            Encoding.ASCII.GetBytes("421 4.3.2 evmetec connection limit reached\r\n"))
            .GetAwaiter().GetResult();
        context.Pipe.Dispose();
    }

    private void ReleaseSession(ISessionContext context)
    {
        // Remove succeeds once per session, so however many end events fire for a session, its
        // slot is released at most once.
        if (!context.Properties.Remove(SlotKey))
            return;
        sessionSlots?.Release();
    }

    /// <summary>
    /// Spaces are stripped from the thumbprint; the search does not require validity, so the probe
    /// alone decides whether the found certificate, possibly null, is returned or rejected with its
    /// evidence.
    /// </summary>
    private static X509Certificate2 FindCertificate(string thumbprint)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        var certificate = store.Certificates.Find(
                X509FindType.FindByThumbprint,
                thumbprint.Replace(" ", "", StringComparison.Ordinal), false)
            .OfType<X509Certificate2>().FirstOrDefault();
        var probe = Identity.CertificateManager.ProbeSmtpCertificate(certificate);
        return probe.Usable
            ? certificate!
            : throw new InvalidOperationException(
                $"Configured SMTP certificate is unusable: {probe.Evidence}.");
    }
}

/// <summary>
/// Applies device policy to each sender and recipient, matching the connection's source address,
/// authentication state, sender, TLS state and recipients against stored device rules.
/// </summary>
internal sealed class PolicyMailboxFilter(
    QueueStore queueStore, AppConfiguration configuration,
    Func<string, long> availableDiskBytes) : IMailboxFilter
{
    private const string AuthenticatedIdKey = "evmetec.authenticated_device_id";
    private const string RecipientCountKey = "evmetec.recipient_count";
    private const string DeviceIdKey = "evmetec.device_id";

    public async Task<bool> CanAcceptFromAsync(
        ISessionContext context, IMailbox from, int size,
        CancellationToken cancellationToken)
    {
        // Disk pressure is checked first and returns a temporary failure, so clients retry later
        // rather than treating the mail as refused.
        if (DiskPressure.Classify(availableDiskBytes(
                configuration.StorageRoot)) == DiskPressureState.Stop)
            throw new SmtpResponseException(new SmtpResponse(
                SmtpReplyCode.InsufficientStorage,
                "4.3.1 insufficient system storage"));
        var sender = Address(from);
        var source = RemoteAddress(context);
        // When the remote address is unknown no rule matches, and the source is refused.
        var sourceRules = (await queueStore.ListDevicesAsync(cancellationToken))
            .Where(candidate => source is not null &&
                DevicePolicy.SourceAllowed(candidate, source)).ToArray();
        if (sourceRules.Length == 0)
            throw new SmtpResponseException(new SmtpResponse(
                SmtpReplyCode.MailboxUnavailable, "5.7.1 source not authorized"));
        // An authenticated session keeps only username/password rules whose id equals the one
        // DeviceAuthenticator recorded.
        if (context.Authentication.IsAuthenticated &&
            context.Properties.TryGetValue(AuthenticatedIdKey, out var authenticated) &&
            authenticated is string authenticatedDeviceId)
            sourceRules = sourceRules.Where(candidate =>
            {
                return candidate.AuthMode == DeviceAuthMode.UsernamePassword &&
                    string.Equals(
                        authenticatedDeviceId, candidate.Id, StringComparison.Ordinal);
            }).ToArray();
        else
        {
            // An unauthenticated session keeps only legacy IP rules that also accept this sender.
            var legacySources = sourceRules.Where(candidate =>
                candidate.AuthMode == DeviceAuthMode.LegacyIp).ToArray();
            var legacy = legacySources.Where(candidate =>
                DevicePolicy.SenderAllowed(candidate, sender,
                    configuration.Microsoft365.RelayMailbox))
                .ToArray();
            if (legacy.Length == 0 && legacySources.Length != 0)
                throw new SmtpResponseException(new SmtpResponse(
                    SmtpReplyCode.MailboxNameNotAllowed,
                    "5.7.1 sender not authorized"));
            sourceRules = legacy;
        }
        // Exactly one rule must remain; two devices matching the same source and sender are
        // ambiguous and denied.
        if (sourceRules.Length != 1)
            throw new SmtpResponseException(new SmtpResponse(
                SmtpReplyCode.MailboxUnavailable, "5.7.1 device authorization denied"));
        var rule = sourceRules[0];
        // The sender is checked again here so the authenticated path is also bound to each
        // device's sender policy.
        if (!DevicePolicy.SenderAllowed(rule, sender, configuration.Microsoft365.RelayMailbox))
            throw new SmtpResponseException(new SmtpResponse(
                SmtpReplyCode.MailboxNameNotAllowed, "5.7.1 sender not authorized"));
        if (rule.AuthMode == DeviceAuthMode.UsernamePassword && !context.Authentication.IsAuthenticated)
            throw new SmtpResponseException(new SmtpResponse(
                SmtpReplyCode.MailboxUnavailable, "5.7.1 authentication required"));
        // Reject credentials presented on a legacy IP source.
        if (rule.AuthMode == DeviceAuthMode.LegacyIp && context.Authentication.IsAuthenticated)
            throw new SmtpResponseException(new SmtpResponse(
                SmtpReplyCode.MailboxUnavailable, "5.7.1 device authorization denied"));
        // TLS policy: Disabled refuses a secured pipe and Required refuses an unsecured one; other
        // modes pass both.
        if (rule.TlsMode == DeviceTlsMode.Disabled &&
           context.Pipe.IsSecure)
            throw new SmtpResponseException(new SmtpResponse(
                SmtpReplyCode.MailboxUnavailable, "5.7.1 TLS policy denied"));
        if (rule.TlsMode == DeviceTlsMode.Required && !context.Pipe.IsSecure)
            throw new SmtpResponseException(new SmtpResponse(
                SmtpReplyCode.MailboxUnavailable, "5.7.1 TLS required"));
        // Credentialed devices on a non-secure pipe are refused unless plaintext AUTH is allowed.
        if (rule.AuthMode == DeviceAuthMode.UsernamePassword &&
            !context.Pipe.IsSecure && !configuration.Smtp.AllowPlaintextAuth)
            throw new SmtpResponseException(new SmtpResponse(
                SmtpReplyCode.MailboxUnavailable, "5.7.1 TLS required"));
        // The recipient counter restarts at each sender, and the chosen device id is what
        // CanDeliverToAsync looks up.
        context.Properties[RecipientCountKey] = 0;
        context.Properties[DeviceIdKey] = rule.Id;
        return true;
    }

    public async Task<bool> CanDeliverToAsync(
        ISessionContext context, IMailbox to, IMailbox from,
        CancellationToken cancellationToken)
    {
        // Device rules are reloaded from the store for every recipient; a missing device id gives
        // a null rule and a policy denial.
        var deviceId = context.Properties.TryGetValue(DeviceIdKey, out var value)
            ? value as string : null;
        var rule = (await queueStore.ListDevicesAsync(cancellationToken))
            .FirstOrDefault(candidate => candidate.Id == deviceId);
        if (rule is null || !DevicePolicy.RecipientsAllowed(rule, [Address(to)]))
            throw new SmtpResponseException(new SmtpResponse(
                SmtpReplyCode.MailboxUnavailable, "5.7.1 recipient policy denied"));
        var count = context.Properties.TryGetValue(RecipientCountKey, out var storedCount) &&
            storedCount is int n ? n : 0;
        // Returning false leaves the reply to SmtpServer; with MaxRecipients 2, the third
        // recipient sees count 2 and is refused.
        if (count >= configuration.Smtp.MaxRecipients) return false;
        context.Properties[RecipientCountKey] = count + 1;
        return true;
    }

    /// <summary>
    /// Joins user and host with "@" without quoting or normalising either part.
    /// </summary>
    internal static string Address(IMailbox mailbox) => mailbox.User + "@" + mailbox.Host;

    /// <summary>
    /// Reads the endpoint the listener stores in session properties; null when absent or not an
    /// IPEndPoint.
    /// </summary>
    internal static IPAddress? RemoteAddress(ISessionContext context)
    {
        if (context.Properties.TryGetValue(EndpointListener.RemoteEndPointKey, out var value) &&
            value is IPEndPoint endpoint)
            return endpoint.Address;
        return null;
    }
}

/// <summary>
/// Verifies SMTP credentials against devices whose username matches exactly and whose source rules
/// allow the connecting address.
/// </summary>
internal sealed class DeviceAuthenticator(QueueStore queueStore) : IUserAuthenticator
{
    private const string AuthenticatedIdKey = "evmetec.authenticated_device_id";

    public async Task<bool> AuthenticateAsync(
        ISessionContext context, string user, string password,
        CancellationToken cancellationToken)
    {
        var source = PolicyMailboxFilter.RemoteAddress(context);
        if (source is null) return false;
        // Username comparison is ordinal and case-sensitive, and source matching happens before
        // any password is checked.
        var candidates = (await queueStore.ListDevicesAsync(cancellationToken))
            .Where(candidate => candidate.Username is not null && string.Equals(
                    candidate.Username, user, StringComparison.Ordinal))
            .Where(candidate => DevicePolicy.SourceAllowed(candidate, source)).ToArray();
        var verified = candidates.Where(candidate => candidate.PasswordHash is not null &&
            DevicePolicy.VerifyPassword(password, candidate.PasswordHash)).ToArray();
        // A failure is recorded only when exactly one device matched by username and source; with
        // zero or several candidates nothing is recorded, and two devices sharing a username and
        // password always fail.
        if (verified.Length != 1)
        {
            if (candidates.Length == 1)
                await queueStore.RecordAuthenticationFailureAsync(candidates[0].Id,
                    cancellationToken);
            return false;
        }
        // Both keys are set; PolicyMailboxFilter reads the authenticated id when a sender is given
        // and rewrites the device id with the rule it selects.
        context.Properties[AuthenticatedIdKey] = verified[0].Id;
        context.Properties["evmetec.device_id"] = verified[0].Id;
        return true;
    }
}
