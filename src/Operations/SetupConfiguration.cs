/*
 * Validates and persists the relay's host and Microsoft 365 setup, undoing host changes when a
 * later step fails. Command-line limits are parsed into the configuration and then checked as a
 * whole. A host commit saves the file, sets the firewall port and restarts the service, and
 * reverses all three on failure. Microsoft 365 provisioning runs with the service stopped and
 * records a provisioning_incomplete checkpoint; operations stay blocked until the authorization
 * state is exactly ready.
 */
using System.Net;
using EvmeTec.Policy;

namespace EvmeTec.Operations;

public static class SetupConfiguration
{
    /// <summary>
    /// Option names are stored without leading dashes, and error messages add "--". ApplyLimits
    /// reads only the limit and boolean entries.
    /// </summary>
    public static readonly string[] SupportedOptions =
    [
        "listen-address", "port", "smtp-certificate-thumbprint", "smtp-certificate-pfx",
        "max-connections", "max-recipients", "max-message-bytes",
        "connection-idle-timeout-seconds", "session-timeout-seconds", "allow-plaintext-auth",
        "queue-max-messages", "queue-max-bytes", "retry-window-hours", "large-messages",
    ];

    /// <summary>
    /// These inclusive upper bounds are shared by option parsing and ValidateLimits, so a value
    /// accepted from the command line also passes later validation; every lower bound is 1.
    /// </summary>
    public const int MaximumConnections = 8;
    public const int MaximumRecipients = 1000;
    public const int MaximumTimeoutSeconds = 86400;
    public const long MaximumMessageBytes = 31457280;
    public const int MaximumQueueMessages = 1000000;
    public const long MaximumQueueBytes = 1099511627776;
    public const int MaximumRetryWindowHours = 8760;

    /// <summary>
    /// Opens configurationPath + ".lock" with FileShare.None, so while the returned stream is open,
    /// a second caller's open fails with IOException and is reported as another command running.
    /// The caller releases the lock by disposing the stream; the lock file itself stays on disk.
    /// </summary>
    public static FileStream AcquireConfigurationMutationLock(string configurationPath)
    {
        var lockPath = configurationPath + ".lock";
        Directory.CreateDirectory(Path.GetDirectoryName(configurationPath)!);
        try
        {
            return new FileStream(
                lockPath,
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None,
                bufferSize: 1,
                FileOptions.WriteThrough);
        }
        catch (IOException exception)
        {
            throw new InvalidOperationException(
                "Another evmetec configuration command is already running. Wait for it to finish before retrying.",
                exception);
        }
    }

    /// <summary>
    /// An option that is present replaces the current value after parsing and a range check; an
    /// absent option keeps the existing value. Assignments happen one at a time, so if a later
    /// option is rejected, earlier ones stay applied to the passed object.
    /// </summary>
    public static void ApplyLimits(
        AppConfiguration configuration,
        IReadOnlyDictionary<string, string> options)
    {
        configuration.Smtp.MaxConnections = Integer(options, "max-connections", configuration.Smtp.MaxConnections, 1, MaximumConnections);
        configuration.Smtp.MaxRecipients = Integer(options, "max-recipients", configuration.Smtp.MaxRecipients, 1, MaximumRecipients);
        configuration.Smtp.MaxMessageBytes = Long(options, "max-message-bytes", configuration.Smtp.MaxMessageBytes, 1, MaximumMessageBytes);
        configuration.Smtp.ConnectionIdleTimeoutSeconds = Integer(
            options,
            "connection-idle-timeout-seconds",
            configuration.Smtp.ConnectionIdleTimeoutSeconds,
            1,
            MaximumTimeoutSeconds);
        configuration.Smtp.SessionTimeoutSeconds = Integer(
            options,
            "session-timeout-seconds",
            configuration.Smtp.SessionTimeoutSeconds,
            1,
            MaximumTimeoutSeconds);
        configuration.Queue.MaxMessages = Integer(options, "queue-max-messages", configuration.Queue.MaxMessages, 1, MaximumQueueMessages);
        configuration.Queue.MaxBytes = Long(options, "queue-max-bytes", configuration.Queue.MaxBytes, 1, MaximumQueueBytes);
        configuration.Queue.RetryWindowHours = Integer(options, "retry-window-hours", configuration.Queue.RetryWindowHours, 1, MaximumRetryWindowHours);
        if (options.TryGetValue("allow-plaintext-auth", out var allowPlainText))
        {
            if (!bool.TryParse(allowPlainText, out var parsed))
            {
                throw new ArgumentException("--allow-plaintext-auth must be true or false.");
            }

            configuration.Smtp.AllowPlaintextAuth = parsed;
        }
        if (options.TryGetValue("large-messages", out var largeMessages))
        {
            if (!bool.TryParse(largeMessages, out var parsed))
            {
                throw new ArgumentException("--large-messages must be true or false.");
            }

            configuration.Microsoft365.LargeMessages = parsed;
        }

        // Cross-field rules run last on the whole configuration. For example, --max-message-bytes
        // 2000 with an existing queue maxBytes of 1000 passes its own range check but fails here.
        ValidateLimits(configuration);
    }

    public static void ValidateLimits(AppConfiguration configuration)
    {
        // Listen address and port are never set by ApplyLimits, but they are rechecked here from
        // the stored values.
        if (!IPAddress.TryParse(configuration.Smtp.ListenAddress, out var listenAddress) ||
            !DevicePolicy.IsPrivateOrLoopbackIpv4(listenAddress))
        {
            throw new InvalidOperationException("SMTP listenAddress must be an explicit private or loopback IPv4 address.");
        }

        if (configuration.Smtp.Port is < 1 or > 65535)
        {
            throw new InvalidOperationException("SMTP port must be between 1 and 65535.");
        }

        Range(configuration.Smtp.MaxConnections, "SMTP maxConnections", MaximumConnections);
        Range(configuration.Smtp.MaxRecipients, "SMTP maxRecipients", MaximumRecipients);
        Range(configuration.Smtp.MaxMessageBytes, "SMTP maxMessageBytes", MaximumMessageBytes);
        Range(configuration.Smtp.ConnectionIdleTimeoutSeconds, "SMTP connectionIdleTimeoutSeconds", MaximumTimeoutSeconds);
        Range(configuration.Smtp.SessionTimeoutSeconds, "SMTP sessionTimeoutSeconds", MaximumTimeoutSeconds);
        Range(configuration.Queue.MaxMessages, "Queue maxMessages", MaximumQueueMessages);
        Range(configuration.Queue.MaxBytes, "Queue maxBytes", MaximumQueueBytes);
        Range(configuration.Queue.RetryWindowHours, "Queue retryWindowHours", MaximumRetryWindowHours);
        // The queue must hold at least one maximum-size message: maxBytes 1000 with
        // maxMessageBytes 2000 throws, while equal values pass.
        if (configuration.Queue.MaxBytes < configuration.Smtp.MaxMessageBytes)
        {
            throw new InvalidOperationException(
                "Queue maxBytes must be at least SMTP maxMessageBytes so one maximum-size message can be accepted.");
        }
    }

    /// <summary>
    /// A shared mailbox forces LargeMessages off. A non-shared mailbox leaves the existing
    /// LargeMessages value unchanged; it is not turned back on.
    /// </summary>
    public static void ApplyMailboxType(Microsoft365Configuration configuration, bool sharedMailbox)
    {
        configuration.SharedMailbox = sharedMailbox;
        if (sharedMailbox)
        {
            // Microsoft 365 Service Encryption S/MIME is rejected for shared mailboxes.
            configuration.LargeMessages = false;
        }
    }

    public static void CommitHostConfiguration(
        AppConfiguration configuration,
        string path,
        int previousPort,
        Action<int> setFirewallPort,
        Action restartService)
    {
        // The previous bytes are read before anything changes, so a failure in any of the three
        // steps can restore them; null means no file existed.
        var original = File.Exists(path) ? File.ReadAllBytes(path) : null;
        try
        {
            configuration.Save(path);
            setFirewallPort(configuration.Smtp.Port);
            restartService();
        }
        catch (Exception exception)
        {
            // All three undo steps run even if one of them fails. The restart is attempted again
            // even when restartService caused the original failure.
            var rollbackFailures = new List<Exception>();
            try
            {
                if (original is null)
                {
                    // With no earlier file, rollback removes whatever Save wrote.
                    File.Delete(path);
                }
                else
                {
                    // The original pinned thumbprint was already trusted and may have TLS
                    // consumers using its non-exportable key. Never remove it as rollback.
                    WriteAtomically(path, original);
                }
            }
            catch (Exception rollbackException)
            {
                rollbackFailures.Add(new InvalidOperationException(
                    "Could not restore the previous evmetec configuration.",
                    rollbackException));
            }

            try
            {
                // The firewall is reset to the port supplied by the caller, not one read from the
                // restored file.
                setFirewallPort(previousPort);
            }
            catch (Exception rollbackException)
            {
                rollbackFailures.Add(new InvalidOperationException(
                    "Could not restore the previous SMTP firewall port.",
                    rollbackException));
            }

            try
            {
                restartService();
            }
            catch (Exception rollbackException)
            {
                rollbackFailures.Add(new InvalidOperationException(
                    "Could not restore the evmetec service after setup failure.",
                    rollbackException));
            }

            // The original exception comes first in the AggregateException, followed by rollback
            // failures in the order the undo steps ran.
            if (rollbackFailures.Count > 0)
            {
                throw new AggregateException(
                    "Host setup failed and rollback was incomplete.",
                    [exception, .. rollbackFailures]);
            }

            // After a complete rollback, the original exception is rethrown with its original
            // stack trace.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception).Throw();
            throw;
        }
    }

    /// <summary>
    /// Removes a certificate only if no persisted SMTP, Microsoft 365 or pending-retirement
    /// thumbprint references it. A missing file or directory is treated as a new configuration,
    /// which is taken to hold no reference.
    /// </summary>
    internal static void RemoveUnreferencedSetupCertificate(
        string configurationPath,
        string thumbprint,
        Action<string> removeCertificate)
    {
        AppConfiguration configuration;
        try
        {
            // The file is held open with FileShare.Read while Load runs, which denies write access
            // to other openers during the check.
            using var verificationLock = new FileStream(
                configurationPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);
            configuration = AppConfiguration.Load(configurationPath);
        }
        catch (FileNotFoundException)
        {
            configuration = new AppConfiguration();
        }
        catch (DirectoryNotFoundException)
        {
            configuration = new AppConfiguration();
        }

        // Spaces are stripped on both sides and case is ignored, so "AB CD" matches a stored
        // "abcd"; a null reference never matches.
        var normalized = thumbprint.Replace(" ", String.Empty, StringComparison.Ordinal);
        if (new[]
            {
                configuration.Smtp.CertificateThumbprint,
                configuration.Microsoft365.CertificateThumbprint,
                configuration.Microsoft365.PendingRetirementThumbprint,
            }.Any(reference => String.Equals(
                reference?.Replace(" ", String.Empty, StringComparison.Ordinal),
                normalized,
                StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException(
                "Setup certificate cleanup deferred: persisted configuration still references the certificate. Repair configuration and service state before retiring it.");
        }

        removeCertificate(thumbprint);
    }

    /// <summary>
    /// Stops the service, runs provisioning, then always attempts a restart. If stopService throws,
    /// provision is skipped, but the restart still runs.
    /// </summary>
    internal static async Task ProvisionWithStoppedServiceAsync(
        Func<Task> provision,
        Action stopService,
        Action restartService)
    {
        Exception? failure = null;
        try
        {
            stopService();
            await provision();
        }
        catch (Exception exception)
        {
            failure = exception;
        }

        try
        {
            // Queued mail cannot use Microsoft 365 while authorization is incomplete;
            // the service remains running and the queue survives process restart.
            restartService();
        }
        catch (Exception restartFailure)
        {
            // If both steps failed, the two errors are reported together. If only the restart
            // failed, its exception propagates unchanged.
            if (failure is not null)
            {
                throw new AggregateException("Microsoft 365 setup failed and service recovery was incomplete.", failure, restartFailure);
            }

            throw;
        }

        // The restart succeeded, so the captured provisioning failure is rethrown with its
        // original stack trace.
        if (failure is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    /// <summary>
    /// The first save persists the new settings before the retired certificate is deleted. If
    /// removal throws, the saved pending-retirement values remain on disk. On success they are
    /// cleared and saved again. A blank retiredThumbprint means a single save.
    /// </summary>
    public static void CommitMicrosoft365Configuration(
        AppConfiguration configuration,
        string? retiredThumbprint,
        Action saveConfiguration,
        Action<string> removeLocalCertificate)
    {
        saveConfiguration();
        if (!String.IsNullOrWhiteSpace(retiredThumbprint))
        {
            removeLocalCertificate(retiredThumbprint);
            configuration.Microsoft365.PendingRetirementThumbprint = null;
            configuration.Microsoft365.PendingRetirementAfter = null;
            saveConfiguration();
        }
    }

    /// <summary>
    /// Records the tenant and client ID before authorization is proven, with a state that
    /// RequireAuthorizationReady rejects. Any existing non-blank tenant or client ID must match, or
    /// this throws.
    /// </summary>
    public static void PersistProvisioningCheckpoint(
        AppConfiguration configuration,
        string tenant,
        string clientId,
        Action saveConfiguration)
    {
        if (String.IsNullOrWhiteSpace(tenant))
        {
            throw new ArgumentException("A Microsoft 365 tenant is required.", nameof(tenant));
        }
        if (String.IsNullOrWhiteSpace(clientId))
        {
            throw new ArgumentException("A Microsoft 365 client ID is required.", nameof(clientId));
        }
        if (!Guid.TryParse(clientId, out var parsedClientId))
        {
            throw new InvalidOperationException("Provisioning returned a malformed Microsoft 365 client ID.");
        }

        // Guid "D" formatting gives lowercase with hyphens, so a braced or uppercase client ID is
        // stored in canonical form. The tenant is compared ignoring case but stored as given.
        clientId = parsedClientId.ToString("D");
        if (!String.IsNullOrWhiteSpace(configuration.Microsoft365.TenantId) &&
            !String.Equals(configuration.Microsoft365.TenantId, tenant, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Provisioning tenant {tenant} does not match the persisted evmetec tenant {configuration.Microsoft365.TenantId}.");
        }
        if (!String.IsNullOrWhiteSpace(configuration.Microsoft365.ClientId) &&
            !String.Equals(configuration.Microsoft365.ClientId, clientId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Provisioning returned client ID {clientId}, which does not match the persisted evmetec application {configuration.Microsoft365.ClientId}.");
        }

        configuration.Microsoft365.TenantId = tenant;
        configuration.Microsoft365.ClientId = clientId;
        configuration.Microsoft365.AuthorizationState = "provisioning_incomplete";
        saveConfiguration();
    }

    /// <summary>
    /// The out-of-scope result is checked first and must be 403, so (202, 200) throws. After that,
    /// a relay result of 202 gives ready, 403 gives authorization_pending, and any other code
    /// throws: (403, 403) yields authorization_pending.
    /// </summary>
    public static string ResolveGraphAuthorizationState(
        HttpStatusCode allowedMailboxStatus,
        HttpStatusCode outOfScopeMailboxStatus)
    {
        // Propagation can make a real allowed mailbox return 403 briefly. Retry while the
        // module/application access is authorization_pending; never send mail then.
        if (outOfScopeMailboxStatus != HttpStatusCode.Forbidden)
        {
            throw new InvalidOperationException(
                $"SECURITY GATE FAILED: Graph returned HTTP {(int)outOfScopeMailboxStatus} for the out-of-scope mailbox; expected 403.");
        }

        return allowedMailboxStatus switch
        {
            HttpStatusCode.Accepted => "ready",
            HttpStatusCode.Forbidden => "authorization_pending",
            _ => throw new InvalidOperationException(
                $"SECURITY GATE FAILED: Graph returned HTTP {(int)allowedMailboxStatus} for the relay mailbox; expected 202 or a propagation-pending 403."),
        };
    }

    /// <summary>
    /// The state must equal "ready" case-sensitively, and is checked before the five required
    /// fields. An unready state is therefore reported even when fields are also blank.
    /// </summary>
    public static void RequireAuthorizationReady(
        Microsoft365Configuration configuration,
        string operation)
    {
        if (!String.Equals(configuration.AuthorizationState, "ready", StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"Microsoft 365 authorization is not ready; {operation} is blocked until evmetec proves the relay mailbox is allowed and the out-of-scope mailbox is denied. Run evmetec doctor.");
        }

        if (String.IsNullOrWhiteSpace(configuration.TenantId) ||
            String.IsNullOrWhiteSpace(configuration.ClientId) ||
            String.IsNullOrWhiteSpace(configuration.RelayMailbox) ||
            String.IsNullOrWhiteSpace(configuration.OutOfScopeMailbox) ||
            String.IsNullOrWhiteSpace(configuration.CertificateThumbprint))
        {
            throw new InvalidOperationException(
                $"Microsoft 365 configuration is incomplete; {operation} is blocked. Rerun evmetec setup microsoft365.");
        }
    }

    public static bool IsDeliveryReady(Microsoft365Configuration configuration)
    {
        try
        {
            RequireAuthorizationReady(configuration, "delivery");
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Writes a uniquely named temporary file next to the target, flushes it to disk, then moves it
    /// over the target. After a successful move the temporary name is gone and the finally block's
    /// delete does nothing; after a failed write it removes the partial file.
    /// </summary>
    private static void WriteAtomically(string path, byte[] content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var file = path + "." + Guid.NewGuid().ToString("N") + ".rollback.tmp";
        try
        {
            using (var output = new FileStream(
                file,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                FileOptions.WriteThrough))
            {
                output.Write(content);
                output.Flush(flushToDisk: true);
            }

            File.Move(file, path, overwrite: true);
        }
        finally
        {
            File.Delete(file);
        }
    }

    /// <summary>
    /// Returns current when the option is absent. A present value must parse and lie within
    /// [minimum, maximum]: --max-connections 9 fails against the maximum of 8.
    /// </summary>
    private static int Integer(
        IReadOnlyDictionary<string, string> options,
        string name,
        int current,
        int minimum,
        int maximum)
    {
        if (!options.TryGetValue(name, out var raw))
        {
            return current;
        }

        if (!int.TryParse(raw, out var value) || value < minimum || value > maximum)
        {
            throw new ArgumentException($"--{name} must be between {minimum} and {maximum}.");
        }

        return value;
    }

    /// <summary>
    /// Follows the same rule as Integer for long-valued options: --queue-max-bytes 0 fails the
    /// minimum of 1.
    /// </summary>
    private static long Long(
        IReadOnlyDictionary<string, string> options,
        string name,
        long current,
        long minimum,
        long maximum)
    {
        if (!options.TryGetValue(name, out var raw))
        {
            return current;
        }

        if (!long.TryParse(raw, out var value) || value < minimum || value > maximum)
        {
            throw new ArgumentException($"--{name} must be between {minimum} and {maximum}.");
        }

        return value;
    }

    /// <summary>
    /// Stored values that fail raise InvalidOperationException, while bad command-line options
    /// raise ArgumentException.
    /// </summary>
    private static void Range(long value, string name, long maximum)
    {
        if (value < 1 || value > maximum)
        {
            throw new InvalidOperationException($"{name} must be between 1 and {maximum}.");
        }
    }
}
