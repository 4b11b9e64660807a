/*
 * Starts either the relay's Windows service host or one operator command, depending on how the
 * process was launched and what its arguments say. Main detects the service context once and
 * parses operator arguments with System.CommandLine, except for four internal installer verbs. It
 * then resolves the data directory and runs a chain of command checks; many operator commands
 * reach the running service through an AdminClient keyed by the admin-token file, while both setup
 * commands edit config.json directly. The service branch builds a generic host whose workers and
 * admin server share one QueueStore and configuration object. Failures other than cancellation end
 * in one catch block that chooses a category, a next step and exit code 3, 2 or 1.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.CommandLine;
using System.Reflection;
using System.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using EvmeTec;
using EvmeTec.Storage;
using EvmeTec.Smtp;
using EvmeTec.Policy;
using EvmeTec.Graph;
using EvmeTec.Identity;
using EvmeTec.Operations;
using EvmeTec.Testing;

/// <summary>
/// Static entry-point class that also holds the hidden-input, bounded-stdin and duration helpers
/// used by the command branches in Main.
/// </summary>
internal class Program
{
    /// <summary>
    /// A replaceable delegate for service detection. Main calls it exactly once at start, and every
    /// later decision uses that captured value: the operator parser, the refusal of service verbs,
    /// the admin-credential stage and the failure evidence in the catch block.
    /// </summary>
    internal static Func<bool> IsWindowsService { get; set; } = WindowsServiceHelpers.IsWindowsService;

    /// <summary>
    /// Each command branch either prints and returns, sets Environment.ExitCode and returns, or
    /// throws into the shared catch. Branch order matters because some command words have several
    /// branches. For example, "certificate status" and "certificate rotate --activate" are handled
    /// through the service before configuration loads, while plain "certificate rotate" is handled
    /// locally afterwards.
    /// </summary>
    internal static async Task Main(string[] args)
    {
        // --json is detected on the raw arguments before any parsing. This lets help output, parse
        // errors and the final error report all switch to JSON; the flag is stripped from args
        // later, before the command word is read.
        var json = args.Contains("--json", StringComparer.OrdinalIgnoreCase);
        bool runningAsWindowsService = IsWindowsService();
        // Names the phase reported if the service fails. It stays "configuration" until the
        // service branch begins building the host, becomes "runtime" there, and is briefly
        // "admin-credential" while the admin token is read inside the admin-server factory.
        string serviceFailureStage = "configuration";
        // Interactive fallback for missing setup microsoft365 values. With --json or redirected
        // input it throws the full usage line, which the catch reports as invalid_usage with exit
        // code 2. An empty or whitespace answer also throws, and any other answer is trimmed
        // before it is returned.
        string Prompt(string prompt)
        {
            if (json || Console.IsInputRedirected)
            {
                throw new ArgumentException("Usage: evmetec setup microsoft365 --mailbox ADDRESS --out-of-scope DIFFERENT_ADDRESS --tenant TENANT_ID");
            }
            Console.Write(prompt);
            string? value = Console.ReadLine();
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("A value is required.");
            }
            return value.Trim();
        }
        try
        {
            // From a console session the service and run verbs are refused outright. A console
            // therefore cannot start a second relay host through these words; the SCM-managed
            // process is expected to be the only one running the host.
            if (!runningAsWindowsService
                && args.FirstOrDefault()?.ToLowerInvariant() is "service" or "run")
            {
                throw new ArgumentException("The EvmeTec service is managed by Windows SCM. Use Get-Service evmetec or Start-Service evmetec; the interactive CLI will not start a second relay instance.");
            }
            // Stays null when running as a service or for the double-underscore installer verbs.
            // Later operator branches dereference it with the null-forgiving operator and read
            // option values from it rather than from args.
            ParseResult? parsedOperatorCommand = null;
            // The crash harness, firewall reconcile, data ACL reconcile and storage preflight
            // verbs keep their raw arguments and skip the operator grammar entirely.
            if (!runningAsWindowsService
                && args.FirstOrDefault()?.ToLowerInvariant() is not ("__crash-harness" or "__reconcile-firewall" or "__reconcile-data-acl" or "__preflight-storage"))
            {
                RootCommand operatorCommand = OperatorCommandLine.Create();
                // An empty argument list or a leading "help" (any case) becomes --help. A bare
                // console invocation therefore prints usage and returns, instead of falling
                // through to the default "service" command further down.
                string[] parseArgs = args.Length == 0 || args[0].Equals("help", StringComparison.OrdinalIgnoreCase)
                    ? ["--help"]
                    : args;
                parsedOperatorCommand = operatorCommand.Parse(parseArgs);
                // Help returns before the state directory is touched. In JSON mode the help is
                // serialized as a catalog of the root command and the resolved subcommand together
                // with the version; otherwise System.CommandLine prints it and its result becomes
                // the exit code.
                if (parsedOperatorCommand.Action is System.CommandLine.Help.HelpAction)
                {
                    if (json)
                    {
                        // Keeps only the text before the first '+', which drops build metadata
                        // from the informational version; "unknown" is used when the attribute is
                        // missing.
                        string version = (typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                            ?? "unknown").Split('+', 2)[0];
                        Console.WriteLine(OperatorCommandCatalog.Serialize(
                            operatorCommand,
                            parsedOperatorCommand.CommandResult.Command,
                            version));
                    }
                    else
                    {
                        Environment.ExitCode = parsedOperatorCommand.Invoke();
                    }
                    return;
                }
                // Parse errors are turned into one ArgumentException. The catch block then reports
                // them as invalid_usage with exit code 2. The suggested next step rebuilds the
                // resolved command path, for example "evmetec queue list --help".
                if (parsedOperatorCommand.Errors.Count > 0)
                {
                    string requested = string.Join(" ",
                        Enumerable.Concat(["evmetec"],
                            parsedOperatorCommand.CommandResult.Command.Parents.OfType<Command>()
                                .Where(parent => parent is not RootCommand)
                                .Reverse()
                                .Select(parent => parent.Name)
                                .Concat(parsedOperatorCommand.CommandResult.Command is RootCommand
                                    ? []
                                    : [parsedOperatorCommand.CommandResult.Command.Name])).Append("--help"));
                    // Lists the declared argument names of the resolved command, comma-separated;
                    // for a command without arguments the clause stays empty.
                    string requiredArguments = string.Join(", ",
                        parsedOperatorCommand.CommandResult.Command.Arguments
                            .Select(argument => argument.Name));
                    throw new ArgumentException($"Invalid command or options. Next: {requested}. Required arguments: {requiredArguments}. Documentation: https://relay-help.example/help/");
                }
            }

            // On Windows, state lives in an evmetec folder under the machine-wide common
            // application data folder; elsewhere it lives in a data folder beside the binaries.
            // StateLayout.Current maps that root to the active data directory, which holds
            // config.json, state.db, the logs folder and admin-token.
            string stateRoot = OperatingSystem.IsWindows()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "evmetec")
                : Path.Combine(AppContext.BaseDirectory, "data");
            string dataRoot = StateLayout.Current(stateRoot);
            string configPath = Path.Combine(dataRoot, "config.json");
            // Installer preflight takes no other arguments and checks, in order, the active
            // namespace under the state root, the install state of state.db, and that config.json
            // loads. Any failure prints one "Storage preflight refused" line on stderr with exit
            // code 1 and bypasses the generic error catch.
            if (!runningAsWindowsService
                && string.Equals(args.FirstOrDefault()?.ToLowerInvariant(), "__preflight-storage", StringComparison.Ordinal))
            {
                if (args.Length != 1)
                {
                    throw new ArgumentException("Invalid installer storage preflight invocation.");
                }
                try
                {
                    StateLayout.VerifyActiveNamespace(stateRoot);
                    await QueueStore.VerifyInstallStateAsync(
                        Path.Combine(dataRoot, "state.db"),
                        CancellationToken.None);
                    _ = AppConfiguration.Load(configPath);
                }
                catch (Exception error)
                {
                    Console.Error.WriteLine("Storage preflight refused: " + error.Message);
                    Environment.ExitCode = 1;
                }
                return;
            }

            // Removes every --json, in any case, now that it has been captured, so the flag can
            // never be taken as the command word or a subcommand.
            args = [.. args.Where(argument => !string.Equals(argument, "--json", StringComparison.OrdinalIgnoreCase))];
            // Without any argument the command defaults to "service", which is the path taken when
            // no operator parse replaces args.
            string command = args.FirstOrDefault()?.ToLowerInvariant() ?? "service";
            // After an operator parse, args becomes just the resolved command path. For example,
            // "queue list --state dead --limit 5" becomes ["queue", "list"], and option values are
            // then read from the parse result. Positional checks such as args.Skip(1) below
            // therefore see subcommand names only.
            if (parsedOperatorCommand != null)
            {
                Command resolvedCommand = parsedOperatorCommand.CommandResult.Command;
                string[] commandParts = resolvedCommand.Parents
                    .OfType<Command>()
                    .Where(parent => parent is not RootCommand)
                    .Reverse()
                    .Select(parent => parent.Name)
                    .Append(resolvedCommand.Name)
                    .ToArray();
                command = commandParts[0];
                args = commandParts;
            }
            // Answered locally without contacting the service. The JSON form adds a schema number
            // and the licensing product identity taken from this assembly's attributes.
            if (command == "version")
            {
                string version = (typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unknown").Split('+', 2)[0];
                LicenseProductIdentity productIdentity = LicenseProductIdentity.FromAssembly(typeof(Program).Assembly);
                Console.WriteLine(json
                    ? OperatorJson.Serialize(new { product = "evmetec", version, schema = 6, licensing = productIdentity })
                    : $"evmetec {version}");
                return;
            }
            // Combines the SCM state with the service's own view. Startup evidence from the last
            // 30 minutes, limited to 5 events, is read only when the service is not "Running"; the
            // admin status call is attempted only when it is.
            if (command == "status")
            {
                string serviceState = WindowsServiceControl.GetStatus("evmetec");
                DateTimeOffset observedAt = DateTimeOffset.UtcNow;
                StartupObservation startupEvidence = serviceState == "Running"
                    ? new([], null)
                    : StartupEvidence.Read(observedAt - TimeSpan.FromMinutes(30), 5);
                AdminStatus? status = null;
                string? detail = null;
                bool permissionRequired = false;
                if (serviceState == "Running")
                {
                    try
                    {
                        using AdminClient admin = new(Path.Combine(dataRoot, "admin-token"));
                        status = await admin.StatusAsync();
                    }
                    catch (Exception error)
                    {
                        // Access denied on the token or the call marks permissionRequired, which
                        // leads to an Administrator hint and exit code 3. Other failures only add
                        // a sanitized detail line.
                        permissionRequired = error is UnauthorizedAccessException;
                        detail = SensitiveText.DiagnosticDetail(
                            error.Message,
                            error.GetType().Name);
                    }
                }
                if (json)
                {
                    // The JSON shape always carries the service state lowercased and the startup
                    // evidence. queue is null whenever the admin call was skipped or failed, and
                    // detail and permissionRequired explain why.
                    Console.WriteLine(JsonSerializer.Serialize(new
                        {
                            schema = 1,
                            observedAt,
                            service = serviceState.ToLowerInvariant(),
                            queue = status,
                            detail,
                            permissionRequired,
                            startupEvidence
                        },
                        AdminClient.JsonOptions));
                }
                else
                {
                    Console.WriteLine("Service: " + serviceState);
                    // A null status covers both a stopped service and a failed admin call. The
                    // printed next step depends only on whether that failure was a permission
                    // error.
                    if (status == null)
                    {
                        Console.WriteLine("Queue details: Unavailable — service is not running or administrator access is required.");
                        if (detail != null)
                        {
                            Console.WriteLine("Details: " + detail);
                        }
                        foreach (StartupEvent evidence in startupEvidence.Events)
                        {
                            Console.WriteLine($"Recent startup evidence: [{evidence.ObservedAt:O}] Event {evidence.EventId}: {evidence.Reason}");
                        }
                        if (startupEvidence.UnavailableReason != null)
                        {
                            Console.WriteLine(startupEvidence.UnavailableReason);
                        }
                        Console.WriteLine(permissionRequired
                            ? "Next: Open PowerShell as Administrator and rerun evmetec status."
                            : "Next: evmetec logs --since 30m");
                    }
                    else
                    {
                        Console.WriteLine($"Queued: {status.QueueMessages} messages, {status.QueueBytes} bytes");
                        Console.WriteLine("SMTP listener: " + status.SmtpListener);
                        // Missing fields get neutral wording that makes no claim about acceptance
                        // or recipient delivery, since passive status cannot prove either.
                        Console.WriteLine("New mail: " + (status.IntakeLimitation
                            ?? "Unable to confirm end-to-end acceptance from passive status"));
                        Console.WriteLine("Microsoft submission: " +
                            (status.DispatchPausedBy ?? "No global pause observed; not recipient delivery proof"));
                        MessageFailure? representative = status.RepresentativeMessageFailure;
                        if (representative != null)
                        {
                            Console.WriteLine($"Representative failing message: {representative.MessageId ?? "unknown UUID"} · {representative.State} ({representative.ErrorClass ?? "unknown"}/{representative.ErrorCode ?? "unknown"}); next attempt {representative.NextAttemptAt?.ToString("O") ?? "not scheduled"}");
                        }
                        if (status.DeadMessages > 0)
                        {
                            Console.WriteLine($"{status.DeadMessages} message(s) need attention");
                        }
                        Console.WriteLine("Logging: " + (status.LoggingDegraded
                            ? "degraded — inspect log storage access and free space"
                            : "no current write failure observed"));
                        Console.WriteLine($"Spool capacity used: {status.SpoolCapacityMessages} messages, " +
                            $"{status.SpoolCapacityBytes} bytes");
                        Console.WriteLine("Oldest queued: " +
                            (status.OldestQueuedAt?.ToString("O") ?? "none"));
                        Console.WriteLine("Last Microsoft submission acceptance (not recipient delivery): " +
                            (status.LastMicrosoftAcceptedAt?.ToString("O") ?? "not recorded"));
                        Console.WriteLine("Devices with failed authentication: " +
                            status.FailedAuthentications.Count);
                        // Only the first matching next step prints, in this priority: a global
                        // dispatch pause, then dead messages, then the general attention flag,
                        // then a representative retry failure. A healthy queue prints no next
                        // step.
                        if (status.DispatchPausedBy != null)
                        {
                            Console.WriteLine("Next: evmetec doctor; inspect Microsoft 365 authorization/configuration before changing credentials.");
                        }
                        else if (status.DeadMessages > 0)
                        {
                            Console.WriteLine("Next: evmetec queue list --state dead, then evmetec queue show MESSAGE_ID.");
                        }
                        else if (status.NeedsAttention)
                        {
                            Console.WriteLine("Next: evmetec doctor, then evmetec logs --since 30m for local evidence.");
                        }
                        else if (status.RepresentativeMessageFailure != null)
                        {
                            Console.WriteLine("Next: evmetec queue list --state retry, then evmetec queue show MESSAGE_ID; scheduled retries are automatic.");
                        }
                    }
                }
                // Exit code 3 means a permission error, and 0 requires both a readable status and
                // NeedsAttention false. Everything else, including a stopped service, exits 1.
                Environment.ExitCode = permissionRequired ? 3 : status != null && !status.NeedsAttention ? 0 : 1;
                return;
            }

            if (command == "logs")
            {
                // The default window covers the last 30 minutes and at most 50 entries; either can
                // be overridden by an option below.
                DateTimeOffset since = DateTimeOffset.UtcNow - TimeSpan.FromMinutes(30);
                int tail = 50;
                string? messageId = null;
                // --since uses TryParseDuration; for example, "2h" moves the window start two
                // hours back from now, and "0m" makes it start at the present moment.
                string? sinceValue = parsedOperatorCommand!.GetValue<string>("--since");
                if (sinceValue != null)
                {
                    if (!TryParseDuration(sinceValue, out TimeSpan age))
                    {
                        throw new ArgumentException("--since requires a nonnegative duration such as 30m.");
                    }
                    since = DateTimeOffset.UtcNow - age;
                }
                string? tailValue = parsedOperatorCommand!.GetValue<string>("--tail");
                // int.TryParse writes tail even on failure, but the throw then ends the command;
                // with no --tail the default of 50 stays. Accepted values run from 1 to 500
                // inclusive.
                if (tailValue != null && (!int.TryParse(tailValue, out tail) || tail < 1 || tail > 500))
                {
                    throw new ArgumentException("--tail must be between 1 and 500.");
                }
                messageId = parsedOperatorCommand!.GetValue<string>("--message");
                // Canonical means the exact lowercase hyphenated form. Parsing with "D" and
                // formatting back must reproduce the input, so uppercase hex digits are rejected
                // even though they parse.
                if (messageId != null &&
                    (!Guid.TryParseExact(messageId, "D", out Guid logMessageId) || logMessageId.ToString("D") != messageId))
                {
                    throw new ArgumentException("--message requires a canonical UUID.");
                }
                LogObservation logObservation = LogEvidence.Read(
                    Path.Combine(dataRoot, "logs", "evmetec.jsonl"),
                    since,
                    tail,
                    messageId);
                IReadOnlyList<JsonElement> entries = logObservation.Entries;
                // Windows startup events are a fallback only for an unfiltered query that found no
                // structured entries. A --message filter never falls back.
                IReadOnlyList<StartupEvent> startupEvents = entries.Count == 0 && messageId == null
                    ? StartupEvidence.Read(since, tail).Events
                    : [];
                string? unavailable = logObservation.UnavailableReason;
                if (json)
                {
                    // With entries or a message filter, the structured-log shape is printed;
                    // otherwise the startup-event fallback shape is printed. outcome is
                    // "evidence_unavailable" when the log reported a reason, "no_retained_match"
                    // when nothing matched, and "matched" otherwise.
                    Console.WriteLine(entries.Count > 0 || messageId != null
                        ? JsonSerializer.Serialize(new
                        {
                            schema = 1,
                            observedAt = DateTimeOffset.UtcNow,
                            source = logObservation.UnavailableReason == null
                                ? "structured_log"
                                : "unavailable",
                            entries,
                            unavailableReason = logObservation.UnavailableReason,
                            outcome = logObservation.UnavailableReason != null
                                ? "evidence_unavailable"
                                : entries.Count == 0 ? "no_retained_match" : "matched"
                        },
                        AdminClient.JsonOptions)
                        : JsonSerializer.Serialize(new
                        {
                            schema = 1,
                            observedAt = DateTimeOffset.UtcNow,
                            source = startupEvents.Count > 0
                                ? "windows_event_log"
                                : unavailable != null ? "unavailable" : "structured_log",
                            entries = startupEvents,
                            unavailableReason = unavailable,
                            outcome = unavailable != null
                                ? "evidence_unavailable"
                                : startupEvents.Count == 0 ? "no_retained_match" : "matched"
                        },
                        AdminClient.JsonOptions));
                }
                else if (entries.Count == 0 && startupEvents.Count == 0)
                {
                    // Nothing printed: the unavailable reason takes priority over the generic
                    // no-match message.
                    Console.WriteLine(unavailable ?? "No retained events matched.");
                }
                else if (entries.Count == 0)
                {
                    foreach (StartupEvent startupEvent in startupEvents)
                    {
                        Console.WriteLine(startupEvent);
                    }
                }
                else
                {
                    foreach (JsonElement entry in entries)
                    {
                        Console.WriteLine(entry.GetRawText());
                    }
                }
                // When entries or startup events were printed but the log also reported an
                // unavailable reason, that reason is added after them so it is not lost.
                if (!json && logObservation.UnavailableReason != null && (entries.Count > 0 || startupEvents.Count > 0))
                {
                    Console.WriteLine(logObservation.UnavailableReason);
                }
                // Exit 1 whenever the structured log reported an unavailable reason, even if
                // startup events were shown; otherwise 0, including when nothing matched.
                Environment.ExitCode = unavailable == null ? 0 : 1;
                return;
            }
            if (command == "queue")
            {
                // The action is the second element of the resolved path. This check also guards
                // the string-based branches below when the parser was not used.
                string? queueAction = args.Skip(1).FirstOrDefault()?.ToLowerInvariant();
                if (queueAction is not ("list" or "show" or "retry" or "retry-all" or "delete"))
                {
                    throw new ArgumentException("Usage: evmetec queue [list|show|retry|retry-all|delete]");
                }
                // The pattern binds first, so this reads (delete or retry-all) && --yes. --yes is
                // read only for those two actions.
                bool confirmed = queueAction is "delete" or "retry-all" && parsedOperatorCommand!.GetValue<bool>("--yes");
                // list defaults to 20 entries and --limit may set 1 to 1000; other actions send no
                // limit at all.
                int? queueLimit = queueAction == "list" ? 20 : null;
                string? queueState = null;
                if (queueAction == "list")
                {
                    queueState = parsedOperatorCommand!.GetValue<string>("--state");
                    // The state filter is validated locally, so an invalid value fails as usage
                    // before any admin request is made.
                    QueueStore.ValidateQueueState(queueState);
                    string? queueLimitValue = parsedOperatorCommand!.GetValue<string>("--limit");
                    if (queueLimitValue != null)
                    {
                        if (!int.TryParse(queueLimitValue, out int parsedLimit) || parsedLimit is < 1 or > 1000)
                        {
                            throw new ArgumentException("Usage: evmetec queue list [--limit 20]");
                        }
                        queueLimit = parsedLimit;
                    }
                }
                string? queueMessageId = null;
                // show, retry and delete need a MESSAGE_ID that round-trips through "D"
                // formatting, using the same canonical UUID rule as the logs command.
                if (queueAction is "show" or "retry" or "delete")
                {
                    queueMessageId = parsedOperatorCommand!.GetValue<string>("MESSAGE_ID");
                    if (!Guid.TryParseExact(queueMessageId, "D", out Guid parsedQueueMessageId) ||
                        parsedQueueMessageId.ToString("D") != queueMessageId)
                    {
                        throw new ArgumentException("Message ID must be a canonical UUID.");
                    }
                }
                // delete and retry-all without --yes require a typed confirmation on a real
                // console. If either stream is redirected the command throws, so a script can
                // neither hang on the prompt nor confirm through piped input. The prompt goes to
                // stderr, which leaves stdout for results.
                if ((queueAction is "delete" or "retry-all") && !confirmed)
                {
                    if (Console.IsInputRedirected || Console.IsOutputRedirected)
                    {
                        throw new ArgumentException(
                            $"queue {queueAction} requires explicit --yes in scripts; --json is not confirmation.");
                    }
                    Console.Error.Write(queueAction == "delete"
                        ? $"Permanently delete queued message {queueMessageId}? Type yes to confirm: "
                        : "Retry all eligible failed messages? This may send a burst of mail. Type yes to confirm: ");
                    // Any answer other than "yes" (any case), including end of input, cancels with
                    // exit code 1 before an admin client is created.
                    if (!string.Equals(Console.ReadLine(), "yes", StringComparison.OrdinalIgnoreCase))
                    {
                        Console.Error.WriteLine("Cancelled; no queue request was sent.");
                        Environment.ExitCode = 1;
                        return;
                    }
                }
                using AdminClient queue = new(Path.Combine(dataRoot, "admin-token"));
                // The service answers with raw JSON bytes. --json passes them through
                // OperatorJson, while text mode deserializes them into QueueEntry objects and
                // throws InvalidDataException if the result is null.
                byte[] response = await queue.QueueAsync(
                    queueAction,
                    queueMessageId,
                    queueLimit,
                    state: queueState);
                if (json)
                {
                    Console.WriteLine(OperatorJson.FromBytes(response));
                }
                else if (queueAction == "list")
                {
                    foreach (var item in JsonSerializer.Deserialize<List<QueueEntry>>(response) ??
                        throw new InvalidDataException("Invalid administrative queue response."))
                    {
                        Console.WriteLine($"{item.Id}\t{item.State}\t{item.SizeBytes} bytes\t{item.LastError ?? ""}");
                    }
                }
                else if (queueAction == "show")
                {
                    QueueEntry item = JsonSerializer.Deserialize<QueueEntry>(response)
                        ?? throw new InvalidDataException("Invalid administrative queue response.");
                    Console.WriteLine($"Id: {item.Id}\nState: {item.State}\nCreated: {item.CreatedAt:O}\nSize: {item.SizeBytes}\nRecipients: {item.RecipientCount}\nAttempts: {item.AttemptCount}\nNext retry: {item.NextAttemptAt?.ToString("O") ?? "not scheduled"}\nError: {item.LastError ?? "none"}\nError class: {item.LastErrorClass ?? "none"}\nError code: {item.LastErrorCode ?? "none"}");
                }
                else
                {
                    Console.WriteLine(queueAction == "delete"
                        ? "Queue entry deleted: " + queueMessageId
                        : "Queue retry scheduled.");
                }
                return;
            }
            // Device creation first asks the service for its default sender, which the service
            // takes from the configured relay mailbox. DeviceSetupInput.Gather then fills values
            // from options, prompting only when neither --json nor redirected input is in effect.
            if (command == "device" && args.Skip(1).FirstOrDefault()?.Equals("add",
                    StringComparison.OrdinalIgnoreCase) == true)
            {
                using AdminClient device = new(Path.Combine(dataRoot, "admin-token"));
                string defaultSender = await device.DeviceDefaultSenderAsync();
                AdminDeviceInput deviceInput = DeviceSetupInput.Gather(
                    parsedOperatorCommand!,
                    defaultSender,
                    Console.In,
                    Console.Out,
                    !json && !Console.IsInputRedirected);
                AdminDeviceCreated created = await device.CreateDeviceAsync(deviceInput);
                if (json)
                {
                    Console.WriteLine(OperatorJson.Serialize(created));
                }
                else
                {
                    Console.WriteLine($"Device added: {created.name} ({created.id})");
                    Console.WriteLine("SMTP server: " + created.smtpServer);
                    Console.WriteLine("Port: " + created.Port);
                    Console.WriteLine("Sender: " + created.sender);
                    Console.WriteLine("Authentication: " + created.authentication);
                    Console.WriteLine("Source allowed: " + created.sourceAllowed);
                    // A generated password is printed only when the response carries one.
                    if (created.generatedPassword != null)
                    {
                        Console.WriteLine("Generated password: " + created.generatedPassword);
                    }
                }
                return;
            }
            else if (command == "device" &&
                args.Skip(1).FirstOrDefault()?.ToLowerInvariant() is "list" or "show" or "disable" or "remove")
            {
                // args[1] exists here because the condition above matched a second path element.
                string deviceAction = args[1].ToLowerInvariant();
                string? deviceId = deviceAction == "list"
                    ? null
                    : parsedOperatorCommand!.GetValue<string>("DEVICE_ID");
                using AdminClient device = new(Path.Combine(dataRoot, "admin-token"));
                byte[] response = await device.DeviceAsync(deviceAction, deviceId);
                if (json)
                {
                    Console.WriteLine(OperatorJson.FromBytes(response));
                }
                else if (deviceAction is "disable" or "remove")
                {
                    Console.WriteLine((deviceAction == "disable" ? "Device disabled: " : "Device removed: ") + deviceId);
                }
                else
                {
                    using JsonDocument document = JsonDocument.Parse(response);
                    JsonElement root = document.RootElement;
                    if (deviceAction == "list")
                    {
                        foreach (JsonElement item in root.EnumerateArray())
                        {
                            // The text listing reads the service's PascalCase property names
                            // directly. A missing property throws KeyNotFoundException, which ends
                            // in the generic catch as operation_failed.
                            Console.WriteLine($"{item.GetProperty("Id").GetString()}\t{item.GetProperty("Name").GetString()}\t{item.GetProperty("AllowedSource").GetString()}\t{(item.GetProperty("Enabled").GetBoolean() ? "enabled" : "disabled")}");
                        }
                    }
                    else
                    {
                        // AuthMode arrives as an integer and is cast back to DeviceAuthMode so
                        // that its name is displayed.
                        Console.WriteLine($"Id: {root.GetProperty("Id").GetString()}\nName: {root.GetProperty("Name").GetString()}\nEnabled: {root.GetProperty("Enabled").GetBoolean()}\nSource: {root.GetProperty("AllowedSource").GetString()}\nSender: {root.GetProperty("AllowedSender").GetString()}\nAuth: {(DeviceAuthMode)root.GetProperty("AuthMode").GetInt32()}\nTLS required: {root.GetProperty("RequireTls").GetBoolean()}\nUsername: {root.GetProperty("Username").GetString() ?? "none"}\nPassword configured: {root.GetProperty("PasswordConfigured").GetBoolean()}");
                    }
                }
                return;
            }
            else if (command == "diagnostics")
            {
                // With no subcommand the action defaults to status; anything other than enable,
                // disable or status is a usage error.
                string diagnosticAction = args.Skip(1).FirstOrDefault()?.ToLowerInvariant() ?? "status";
                if (diagnosticAction is not ("enable" or "disable" or "status"))
                {
                    throw new ArgumentException("Usage: evmetec diagnostics [enable|disable|status]");
                }
                using AdminClient diagnostics = new(Path.Combine(dataRoot, "admin-token"));
                byte[] response = await diagnostics.DiagnosticsAsync(diagnosticAction);
                if (json)
                {
                    Console.WriteLine(OperatorJson.FromBytes(response));
                }
                else
                {
                    using JsonDocument document = JsonDocument.Parse(response);
                    // expiresAt is JSON null when diagnostic mode is off. The status wording picks
                    // enabled or disabled from it, and the enable message shows the expiry.
                    DateTimeOffset? expires = document.RootElement.GetProperty("expiresAt").ValueKind == JsonValueKind.Null
                        ? null
                        : document.RootElement.GetProperty("expiresAt").GetDateTimeOffset();
                    Console.WriteLine(diagnosticAction == "enable"
                        ? $"Diagnostic mode enabled until {expires:O}. Email addresses may appear in logs during this period."
                        : diagnosticAction == "disable" ? "Diagnostic mode disabled."
                        : expires == null ? "Diagnostic mode is disabled." : $"Diagnostic mode is enabled until {expires:O}.");
                }
                return;
            }

            if (command == "doctor")
            {
                // Live mode runs the checks inside the service through the admin channel and may
                // send diagnostic mail. The notice goes to stderr and is skipped in JSON mode, so
                // stdout carries only the report.
                if (parsedOperatorCommand!.GetValue<bool>("--live"))
                {
                    if (!json)
                    {
                        Console.Error.WriteLine("Live doctor contacts Microsoft 365/Polar and may send labelled diagnostic mail. It verifies relay-mailbox allowance and out-of-scope denial.");
                    }
                    using AdminClient doctor = new(Path.Combine(dataRoot, "admin-token"));
                    IReadOnlyList<DoctorCheck> checks = await doctor.DoctorAsync();
                    LiveDoctorReport report = LiveDoctorReport.Create(checks);
                    if (json)
                    {
                        Console.WriteLine(JsonSerializer.Serialize(report));
                    }
                    else
                    {
                        foreach (DoctorCheck check in checks)
                        {
                            Console.WriteLine($"[{check.Status}] {check.Name}: {check.Evidence}");
                            // Non-passing checks also state their effect on already accepted mail
                            // and on new intake before any corrective action.
                            if (check.Status != "PASS")
                            {
                                Console.WriteLine("       Accepted mail: " + check.AcceptedMailImpact +
                                    "; new intake: " + check.NewIntakeImpact);
                            }
                            if (check.CorrectiveAction != null)
                            {
                                Console.WriteLine("       Action: " + check.CorrectiveAction);
                            }
                        }
                    }
                    // The exit code comes from LiveDoctorReport rather than from the check list
                    // directly.
                    Environment.ExitCode = report.ExitCode;
                }
                else
                {
                    // Passive mode reads local state and the SCM status without network requests.
                    // Exit 1 if any check is "UNAVAILABLE" or "FAIL"; any other status still exits
                    // 0.
                    string status = WindowsServiceControl.GetStatus("evmetec");
                    IReadOnlyList<DoctorCheck> checks = PassiveDoctor.Read(dataRoot, status);
                    if (json)
                    {
                        Console.WriteLine(JsonSerializer.Serialize(new
                        {
                            schema = 1,
                            observedAt = DateTimeOffset.UtcNow,
                            mode = "passive",
                            checks
                        }));
                    }
                    else
                    {
                        Console.WriteLine("Passive doctor (no network requests or mail sent)");
                        foreach (DoctorCheck check in checks)
                        {
                            Console.WriteLine($"[{check.Status}] {check.Name}: {check.Evidence}");
                            if (check.CorrectiveAction != null)
                            {
                                Console.WriteLine("       Next: " + check.CorrectiveAction);
                            }
                        }
                    }
                    Environment.ExitCode = checks.Any(check => check.Status is "UNAVAILABLE" or "FAIL") ? 1 : 0;
                }
                return;
            }

            // License status is read from the service and printed with the last validation and
            // expiry times.
            if (command == "license" &&
                args.Skip(1).FirstOrDefault()?.Equals("status", StringComparison.OrdinalIgnoreCase) == true)
            {
                using AdminClient license = new(Path.Combine(dataRoot, "admin-token"));
                AdminLicenseStatus status = await license.LicenseStatusAsync();
                Console.WriteLine(json
                    ? OperatorJson.Serialize(status)
                    : $"License: {status.Status} (last validation: {status.LastValidatedAt:O}, expires: {status.ExpiresAt:O})");
                return;
            }
            if (command == "license")
            {
                if (args.Skip(1).FirstOrDefault()?.Equals("activate", StringComparison.OrdinalIgnoreCase) != true)
                {
                    throw new ArgumentException("Usage: evmetec license [activate|status]");
                }
                // The key comes from bounded stdin when --stdin is given; otherwise from hidden
                // console input on an interactive console. JSON or redirected input without
                // --stdin is a usage error, so the key is never taken from an argument value.
                string key = parsedOperatorCommand!.GetValue<bool>("--stdin")
                    ? await ReadLicenseKeyFromStandardInputAsync()
                    : !json && !Console.IsInputRedirected
                        ? ReadHiddenConsoleInput(
                            "License key (input hidden): ",
                            "Use evmetec license activate --stdin for noninteractive activation.")
                        : throw new ArgumentException("Usage: evmetec license activate --stdin");
                using AdminClient license = new(Path.Combine(dataRoot, "admin-token"));
                AdminLicenseStatus status = await license.ActivateLicenseAsync(key);
                Console.WriteLine(json ? OperatorJson.Serialize(status) : $"License: {status.Status}");
                return;
            }

            if (command == "certificate" &&
                args.Skip(1).FirstOrDefault()?.Equals("status", StringComparison.OrdinalIgnoreCase) == true)
            {
                using AdminClient client = new(Path.Combine(dataRoot, "admin-token"));
                byte[] response = await client.CertificateStatusAsync();
                using JsonDocument status = JsonDocument.Parse(response);
                // "active" decides both the PASS or FAIL line and the exit code; thumbprint,
                // notAfter and status are read only for text output.
                bool usable = status.RootElement.GetProperty("active").GetBoolean();
                if (json)
                {
                    Console.WriteLine(OperatorJson.FromBytes(response));
                }
                else
                {
                    Console.WriteLine(usable
                        ? $"[PASS] certificate {status.RootElement.GetProperty("thumbprint").GetString()}, expires {status.RootElement.GetProperty("notAfter").GetDateTime():O}"
                        : $"[FAIL] certificate {status.RootElement.GetProperty("status").GetString()}");
                    // A previous certificate still awaiting retirement is reported together with
                    // the time after which it can be retired.
                    if (status.RootElement.GetProperty("pendingRetirementThumbprint").ValueKind != JsonValueKind.Null)
                    {
                        Console.WriteLine(
                            "Pending retirement: " +
                            status.RootElement.GetProperty("pendingRetirementThumbprint").GetString() +
                            " after " +
                            status.RootElement.GetProperty("pendingRetirementAfter").GetDateTimeOffset().ToString("O"));
                    }
                }
                Environment.ExitCode = usable ? 0 : 1;
                return;
            }
            // test accepts only the microsoft365 subcommand; any other second word fails as usage
            // before an admin client is created.
            if (command == "test" &&
                args.Skip(1).FirstOrDefault()?.Equals("microsoft365", StringComparison.OrdinalIgnoreCase) != true)
            {
                throw new ArgumentException("Usage: evmetec test microsoft365 --to ADDRESS");
            }
            if (command == "test")
            {
                // The recipient is canonicalized locally before the request is sent to the
                // service.
                string target = DevicePolicy.CanonicalizeMailbox(parsedOperatorCommand!.GetValue<string>("--to"));
                using AdminClient delivery = new(Path.Combine(dataRoot, "admin-token"));
                DeliveryResult result = await delivery.TestDeliveryAsync(target);
                Console.WriteLine(json
                    ? OperatorJson.Serialize(result)
                    : $"{result.Kind}: {result.Detail}\nThis direct Graph test bypassed SMTP intake and the durable queue. Recipient delivery is not verified.");
                // Exit 0 only when the result kind equals its enum's default value; any other kind
                // exits 1.
                Environment.ExitCode = result.Kind == default ? 0 : 1;
                return;
            }
            if (command == "support-bundle" &&
                args.Skip(1).FirstOrDefault()?.Equals("create", StringComparison.OrdinalIgnoreCase) != true)
            {
                throw new ArgumentException("Usage: evmetec support-bundle create");
            }
            if (command == "support-bundle")
            {
                using AdminClient support = new(Path.Combine(dataRoot, "admin-token"));
                // The service writes the bundle and returns its path, which is printed as plain
                // text or inside a JSON object.
                string path = await support.CreateSupportBundleAsync();
                Console.WriteLine(json ? OperatorJson.Serialize(new { path }) : path);
                return;
            }
            // Activation needs the running service and is handled here, before configuration
            // loads. "certificate rotate" without --activate falls through to the local creation
            // branch after configuration is loaded.
            if (command == "certificate" &&
                args.Skip(1).FirstOrDefault()?.Equals("rotate", StringComparison.OrdinalIgnoreCase) == true &&
                parsedOperatorCommand!.GetValue<string>("--activate") != null)
            {
                // parsedOperatorCommand was already dereferenced in the condition, so the value
                // read here is the same non-null --activate option.
                string candidate = AdminCertificateRotation.Normalize(parsedOperatorCommand.GetValue<string>("--activate"));
                using AdminClient client = new(Path.Combine(dataRoot, "admin-token"));
                AdminCertificateActivated result = await client.ActivateCertificateAsync(candidate);
                if (json)
                {
                    Console.WriteLine(OperatorJson.Serialize(result));
                }
                else
                {
                    Console.WriteLine("Certificate rotation verified and activated: " + result.thumbprint);
                    Console.WriteLine($"Previous certificate {result.previousThumbprint} is retained until {result.retainPreviousUntil:O}. After that time, rerun evmetec setup microsoft365 to retire it from Entra and LocalMachine\\My.");
                }
                return;
            }

            // Hold the setup lock across the complete read-modify-save cycle so
            // two invocations cannot overwrite each other's completed phases.
            using FileStream? configurationMutationLock = command == "setup"
                ? SetupConfiguration.AcquireConfigurationMutationLock(configPath)
                : null;
            // Loaded for every command that reaches this point, including service. StorageRoot is
            // then overwritten with the resolved data directory, so every later path derives from
            // it whatever the stored value was.
            AppConfiguration configuration = AppConfiguration.Load(configPath);
            configuration.StorageRoot = dataRoot;
            if (command == "__crash-harness")
            {
                // The harness receives the raw arguments, still including its own verb, because
                // installer verbs skip the operator parse.
                await CrashTestHarness.RunAsync(args);
                return;
            }
            if (command == "__reconcile-firewall")
            {
                // Reapplies the firewall rule for the configured SMTP port when the rule is
                // installed, then enables SCM recovery for error stops; configuration is not
                // saved.
                WindowsFirewallControl.SetSmtpPortIfInstalled(configuration.Smtp.Port);
                WindowsServiceControl.EnableFailureRecoveryForErrorStops();
                return;
            }
            if (command == "__reconcile-data-acl")
            {
                // Restricts the state root for the service account, then restricts the data
                // directory to Administrators and the service, then ensures the admin credential
                // exists inside it.
                WindowsDataAclControl.RestrictRootDirectory(
                    stateRoot,
                    "NT SERVICE\\evmetec");
                WindowsDataAclControl.RestrictToAdministratorsAndService(
                    configuration.StorageRoot,
                    "NT SERVICE\\evmetec");
                AdminCredential.Ensure(configuration.StorageRoot);
                return;
            }
            if (command == "setup" &&
                args.Skip(1).FirstOrDefault()?.Equals("microsoft365", StringComparison.OrdinalIgnoreCase) == true)
            {
                // Each of the three values comes from its option or, failing that, from a prompt;
                // the prompt throws in JSON or redirected mode.
                string mailbox = parsedOperatorCommand!.GetValue<string>("--mailbox") ?? Prompt("Relay mailbox: ");
                string outOfScopeMailbox = parsedOperatorCommand.GetValue<string>("--out-of-scope") ??
                    Prompt("Different out-of-scope mailbox: ");
                string tenant = parsedOperatorCommand.GetValue<string>("--tenant") ??
                    Prompt("Microsoft 365 tenant ID or domain: ");
                // Both mailboxes are canonicalized before the comparison, and the comparison
                // ignores case, so two spellings of the same address count as one mailbox.
                mailbox = DevicePolicy.CanonicalizeMailbox(mailbox);
                outOfScopeMailbox = DevicePolicy.CanonicalizeMailbox(outOfScopeMailbox);
                if (string.IsNullOrWhiteSpace(tenant))
                {
                    throw new ArgumentException("--tenant is required.");
                }
                if (string.Equals(mailbox, outOfScopeMailbox, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException("--out-of-scope must identify a different mailbox.");
                }
                // The identity thumbprint comes from an earlier plain setup run, which installs
                // the certificate the script needs; without it provisioning cannot start.
                string? certificate = configuration.Microsoft365.CertificateThumbprint;
                if (string.IsNullOrWhiteSpace(certificate))
                {
                    throw new InvalidOperationException("Run evmetec setup first to create the customer certificate.");
                }
                // The script is looked up beside the binaries and then four directory levels up
                // under scripts. If neither path exists, FileNotFoundException reports the last
                // path tried.
                string script = Path.Combine(AppContext.BaseDirectory, "scripts", "setup-m365.ps1");
                if (!File.Exists(script))
                {
                    script = Path.Combine(
                        AppContext.BaseDirectory, "..", "..", "..", "..",
                        "scripts",
                        "setup-m365.ps1");
                }
                if (!File.Exists(script))
                {
                    throw new FileNotFoundException(
                        "The Microsoft 365 provisioning script is not installed.",
                        script);
                }
                // Runs the provisioning script, checkpoints the client ID, verifies the mailbox
                // scope and commits the final configuration. It runs only through
                // ProvisionWithStoppedServiceAsync, which receives it together with the service
                // stop and restart callbacks.
                async Task RunProvisioningAsync()
                {
                    ProcessStartInfo startInfo = new("powershell.exe")
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = false
                    };
                    // ArgumentList passes each value as a separate argument, so a mailbox or
                    // tenant value is never re-split on spaces or quoted by hand.
                    foreach (string argument in new[]
                    {
                        "-NoProfile",
                        "-ExecutionPolicy", "Bypass",
                        "-File", script,
                        "-Mailbox", mailbox,
                        "-OutOfScopeMailbox", outOfScopeMailbox,
                        "-TenantId", tenant,
                        "-CertificateThumbprint", certificate
                    })
                    {
                        startInfo.ArgumentList.Add(argument);
                    }

                    // A stored ClientId is passed as -ApplicationId. Without one, no identifier is
                    // passed and the script runs in first-setup discovery.
                    if (!string.IsNullOrWhiteSpace(configuration.Microsoft365.ClientId))
                    {
                        // Repairing an existing service supplies a strict Graph
                        // principal identifier. Discovery is only for first setup.
                        startInfo.ArgumentList.Add("-ApplicationId");
                        startInfo.ArgumentList.Add(configuration.Microsoft365.ClientId);
                    }

                    // Retirement is due only when a pending thumbprint exists and its retirement
                    // time has passed. The script is then asked to retire it, and the run must
                    // later report "CertificateRetirement: PASS".
                    bool retirementDue = configuration.Microsoft365.PendingRetirementThumbprint is { Length: > 0 }
                        && configuration.Microsoft365.PendingRetirementAfter is { } retireAfter
                        && retireAfter <= DateTimeOffset.UtcNow;
                    if (retirementDue)
                    {
                        startInfo.ArgumentList.Add("-RetireCertificateThumbprint");
                        startInfo.ArgumentList.Add(configuration.Microsoft365.PendingRetirementThumbprint!);
                    }
                    if (configuration.Microsoft365.LargeMessages)
                    {
                        startInfo.ArgumentList.Add("-LargeMessages");
                    }

                    using Process process = Process.Start(startInfo)
                        ?? throw new InvalidOperationException("Could not start PowerShell provisioning.");
                    // Drain both pipes concurrently so a full pipe cannot
                    // deadlock the provisioning process.
                    Task<string> outputTask = process.StandardOutput.ReadToEndAsync();
                    Task<string> errorTask = process.StandardError.ReadToEndAsync();
                    await process.WaitForExitAsync();

                    string output = await outputTask;
                    string errorOutput = await errorTask;
                    // stdout is split into trimmed non-empty lines. The script reports results as
                    // whole-line "Key: value" markers, matched below case-insensitively.
                    string[] lines = [.. output
                        .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                        .Select(line => line.Trim())];
                    // An early ProvisioningClientId marker is checkpointed before the exit code is
                    // checked. A later failure therefore still keeps the application identity for
                    // a retry, as the failure message states.
                    string? clientId = lines.FirstOrDefault(line =>
                        line.StartsWith("ProvisioningClientId:", StringComparison.OrdinalIgnoreCase))
                        ?.Split(':', 2)[1].Trim();
                    if (!string.IsNullOrWhiteSpace(clientId))
                    {
                        SetupConfiguration.PersistProvisioningCheckpoint(
                            configuration,
                            tenant,
                            clientId,
                            () => configuration.Save(configPath));
                    }
                    // A nonzero exit aborts after any checkpoint, and the message includes only
                    // ProvisioningOutput's sanitized summary of stderr.
                    if (process.ExitCode != 0)
                    {
                        throw new InvalidOperationException(
                            $"Microsoft 365 provisioning failed with exit code {process.ExitCode}. The application identity was preserved for a safe retry. " + ProvisioningOutput.SafeErrorSummary(errorOutput));
                    }
                    // The final ClientId marker is required on success. Split(':', 2) keeps
                    // everything after the first colon, and the value is checkpointed again before
                    // the scope checks.
                    clientId = lines.FirstOrDefault(line => line.StartsWith("ClientId:", StringComparison.OrdinalIgnoreCase))
                        ?.Split(':', 2)[1].Trim();
                    if (string.IsNullOrWhiteSpace(clientId))
                    {
                        throw new InvalidOperationException("Provisioning completed without returning a ClientId.");
                    }
                    SetupConfiguration.PersistProvisioningCheckpoint(
                        configuration,
                        tenant,
                        clientId,
                        () => configuration.Save(configPath));
                    // "ready" requires the line "ExchangeAllowedMailbox: PASS" and
                    // "authorization_pending" requires "ExchangeAllowedMailbox: PENDING". Either
                    // way, "ExchangeOutOfScopeMailbox: PASS" must also appear, or setup fails.
                    string? authorizationState = lines.Contains("ExchangeAllowedMailbox: PASS", StringComparer.OrdinalIgnoreCase) ? "ready"
                        : lines.Contains("ExchangeAllowedMailbox: PENDING", StringComparer.OrdinalIgnoreCase) ? "authorization_pending"
                        : null;
                    if (authorizationState == null ||
                        !lines.Contains("ExchangeOutOfScopeMailbox: PASS", StringComparer.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException(
                            "Provisioning completed without proving the Exchange mailbox scope.");
                    }
                    // A script PASS can precede propagation of a just-applied
                    // assignment, so confirm the allowed mailbox and the
                    // out-of-scope denial independently through Graph.
                    if (authorizationState == "ready")
                    {
                        using HttpClient setupGraphHttp = GraphTransport.CreateHttpClient();
                        GraphTransport setupGraph = new(setupGraphHttp);
                        // The first probe targets the relay mailbox and the second the
                        // out-of-scope mailbox, both passing the relay mailbox as the fourth
                        // argument. ResolveGraphAuthorizationState turns the two HTTP statuses
                        // into the final state.
                        HttpStatusCode allowedGraphStatus = await setupGraph.ProbeMailboxAuthorizationAsync(
                            tenant,
                            clientId,
                            mailbox,
                            mailbox,
                            certificate);
                        HttpStatusCode outOfScopeGraphStatus = await setupGraph.ProbeMailboxAuthorizationAsync(
                            tenant,
                            clientId,
                            outOfScopeMailbox,
                            mailbox,
                            certificate);
                        authorizationState = SetupConfiguration.ResolveGraphAuthorizationState(
                            allowedGraphStatus, outOfScopeGraphStatus);
                    }
                    // The mailbox is shared only when a line reads exactly "MailboxType: Shared";
                    // ApplyMailboxType applies the consequences to the Microsoft 365 settings.
                    bool sharedMailbox = lines.Any(line =>
                        line.Equals("MailboxType: Shared", StringComparison.OrdinalIgnoreCase));
                    // The pending thumbprint is handed to the commit only when retirement was due
                    // and the script confirmed it. A due retirement without confirmation fails
                    // setup.
                    string? retiredCertificate = retirementDue
                        && lines.Contains("CertificateRetirement: PASS", StringComparer.OrdinalIgnoreCase)
                        ? configuration.Microsoft365.PendingRetirementThumbprint
                        : null;
                    if (retirementDue && retiredCertificate == null)
                    {
                        throw new InvalidOperationException(
                            "Provisioning completed without confirming the due certificate retirement.");
                    }
                    // These fields are set in memory only after every check above passed. The
                    // commit saves them and receives the certificate removal callback for any
                    // retired thumbprint.
                    configuration.Microsoft365.TenantId = tenant;
                    configuration.Microsoft365.ClientId = clientId;
                    configuration.Microsoft365.RelayMailbox = mailbox;
                    configuration.Microsoft365.OutOfScopeMailbox = outOfScopeMailbox;
                    SetupConfiguration.ApplyMailboxType(configuration.Microsoft365, sharedMailbox);
                    configuration.Microsoft365.AuthorizationState = authorizationState;
                    SetupConfiguration.CommitMicrosoft365Configuration(
                        configuration,
                        retiredCertificate,
                        () => configuration.Save(configPath),
                        CertificateManager.RemoveIdentityCertificate);
                }
                // Stop the installed service while provisioning runs and
                // restart it afterwards.
                await SetupConfiguration.ProvisionWithStoppedServiceAsync(
                    RunProvisioningAsync,
                    () => WindowsServiceControl.StopIfInstalled("evmetec"),
                    () => WindowsServiceControl.RestartIfInstalled("evmetec"));
                // Read after ProvisionWithStoppedServiceAsync returns, so it reflects the state
                // that RunProvisioningAsync set and committed.
                string intendedAuthorizationState = configuration.Microsoft365.AuthorizationState;
                // A user mailbox has no warning, so the JSON output carries a null one.
                string? sharedMailboxWarning = configuration.Microsoft365.SharedMailbox
                    ? "Shared mailbox compatibility mode is active; large-message delivery is disabled."
                    : null;
                if (json)
                {
                    Console.WriteLine(OperatorJson.Serialize(new
                    {
                        configured = true,
                        authorizationState = intendedAuthorizationState,
                        tenantId = tenant,
                        clientId = configuration.Microsoft365.ClientId,
                        relayMailbox = mailbox,
                        outOfScopeMailbox,
                        mailboxType = configuration.Microsoft365.SharedMailbox ? "shared" : "user",
                        largeMessages = configuration.Microsoft365.LargeMessages,
                        warning = sharedMailboxWarning, configurationPath = configPath
                    }));
                }
                else
                {
                    Console.WriteLine($"Microsoft 365 metadata written: {configPath}");
                    Console.WriteLine($"Authorization state: {intendedAuthorizationState}");
                    if (sharedMailboxWarning != null)
                    {
                        Console.WriteLine("WARNING: " + sharedMailboxWarning);
                    }
                }
                return;
            }
            if (command == "setup")
            {
                // Collects only the options SetupConfiguration supports, keyed case-insensitively
                // by their name without the leading dashes.
                Dictionary<string, string> supplied = new(StringComparer.OrdinalIgnoreCase);
                foreach (string option in SetupConfiguration.SupportedOptions)
                {
                    string? value = parsedOperatorCommand!.GetValue<string>("--" + option);
                    if (value != null)
                    {
                        supplied.Add(option, value);
                    }
                }
                // The listen address comes from --listen-address or a selection among local
                // addresses, with a prompt only when console input is not redirected.
                string address = SetupAddressSelection.Select(
                    supplied.GetValueOrDefault("listen-address"),
                    SetupAddressSelection.LocalAddresses(),
                    Console.In,
                    Console.Out,
                    !Console.IsInputRedirected).ToString();
                // The port defaults to the stored value. NumberStyles.None rejects signs, spaces
                // and separators, so "+25" or " 25" fail while "25" passes. The range check then
                // catches 0 and anything above 65535.
                int port = configuration.Smtp.Port;
                if (supplied.TryGetValue("port", out string? portText) &&
                    !int.TryParse(portText, System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out port))
                {
                    throw new ArgumentException("--port must be an integer between 1 and 65535.");
                }
                if (port is < 1 or > 65535)
                {
                    throw new ArgumentException("--port must be between 1 and 65535.");
                }
                // The two SMTP certificate sources are mutually exclusive; supplying both is a
                // usage error before anything is installed.
                if (supplied.ContainsKey("smtp-certificate-thumbprint") &&
                    supplied.ContainsKey("smtp-certificate-pfx"))
                {
                    throw new ArgumentException(
                        "Specify either --smtp-certificate-thumbprint or --smtp-certificate-pfx, not both.");
                }
                // The stored port is captured before configuration is modified and passed to
                // CommitHostConfiguration together with the firewall callback.
                int storedSmtpPort = configuration.Smtp.Port;
                SetupConfiguration.ApplyLimits(configuration, supplied);
                Directory.CreateDirectory(configuration.StorageRoot);
                // created is true only when this run installs a new identity certificate; only
                // certificates created here are considered for removal if the commit fails.
                bool created = !CertificateManager.IsInstalledWithPrivateKey(
                    configuration.Microsoft365.CertificateThumbprint);
                string thumbprint = created
                    ? CertificateManager.Install("evmetec")
                    : configuration.Microsoft365.CertificateThumbprint!;
                string? smtpThumbprint = null;
                bool smtpCreated = false;
                // The SMTP certificate is chosen in this order: the supplied thumbprint, an
                // imported PFX, the configured certificate if it is still usable, and otherwise a
                // newly generated one. Only the PFX and generated paths can set smtpCreated.
                try
                {
                    configuration.Microsoft365.CertificateThumbprint = thumbprint;
                    configuration.Smtp.ListenAddress = address;
                    configuration.Smtp.Port = port;
                    if (supplied.TryGetValue("smtp-certificate-thumbprint", out string? suppliedSmtp))
                    {
                        // Spaces are removed, so a thumbprint copied with separating spaces is
                        // accepted.
                        smtpThumbprint = suppliedSmtp.Replace(" ", "", StringComparison.Ordinal);
                        if (!CertificateManager.IsUsableSmtpCertificate(smtpThumbprint))
                        {
                            throw new ArgumentException("--smtp-certificate-thumbprint must identify a LocalMachine certificate with a private key and TLS server-auth usage.");
                        }
                        smtpThumbprint = CertificateManager.ConfigureSmtpCertificate(smtpThumbprint);
                    }
                    else if (supplied.TryGetValue("smtp-certificate-pfx", out string? pfxPath))
                    {
                        // The PFX password comes from the environment variable first. Otherwise it
                        // is read as hidden console input, which throws with the advice text when
                        // input is redirected.
                        string password = Environment.GetEnvironmentVariable(
                            "EVMETEC_SMTP_CERTIFICATE_PASSWORD")
                            ?? ReadHiddenConsoleInput(
                                "SMTP certificate PFX password: ",
                                "Set EVMETEC_SMTP_CERTIFICATE_PASSWORD when importing a PFX noninteractively.");
                        CertificateManager.CertificateInstallation imported =
                            CertificateManager.InstallSmtpPfx(pfxPath, password);
                        smtpThumbprint = imported.Thumbprint;
                        smtpCreated = imported.Created;
                    }
                    else if (CertificateManager.IsUsableSmtpCertificate(
                        configuration.Smtp.CertificateThumbprint))
                    {
                        smtpThumbprint = configuration.Smtp.CertificateThumbprint;
                    }
                    else
                    {
                        smtpThumbprint = CertificateManager.InstallSmtp("evmetec SMTP");
                        smtpCreated = true;
                    }
                    configuration.Smtp.CertificateThumbprint = smtpThumbprint;
                    SetupConfiguration.CommitHostConfiguration(
                        configuration,
                        configPath,
                        storedSmtpPort,
                        WindowsFirewallControl.SetSmtpPortIfInstalled,
                        () => WindowsServiceControl.RestartIfInstalled("evmetec"));
                }
                catch (Exception commitError)
                {
                    // Certificates this run created are handed to
                    // RemoveUnreferencedSetupCertificate together with the config path. When
                    // cleanup fails, the original error and every cleanup error surface together
                    // in an AggregateException; otherwise the original exception is rethrown with
                    // its stack intact.
                    List<Exception> cleanupErrors = [];
                    if (smtpCreated && smtpThumbprint != null)
                    {
                        try
                        {
                            SetupConfiguration.RemoveUnreferencedSetupCertificate(
                                configPath,
                                smtpThumbprint,
                                CertificateManager.RemoveOwnedCertificate);
                        }
                        catch (Exception error)
                        {
                            cleanupErrors.Add(error);
                        }
                    }
                    if (created)
                    {
                        try
                        {
                            SetupConfiguration.RemoveUnreferencedSetupCertificate(
                                configPath,
                                thumbprint,
                                CertificateManager.RemoveOwnedCertificate);
                        }
                        catch (Exception error)
                        {
                            cleanupErrors.Add(error);
                        }
                    }
                    if (cleanupErrors.Count > 0)
                    {
                        throw new AggregateException(
                            "Host setup failed and certificate cleanup was incomplete.",
                            [commitError, .. cleanupErrors]);
                    }
                    throw;
                }
                if (json)
                {
                    Console.WriteLine(OperatorJson.Serialize(new
                    {
                        configured = true, certificateThumbprint = thumbprint, listenAddress = address, port,
                        smtpCertificateThumbprint = smtpThumbprint,
                        maxConnections = configuration.Smtp.MaxConnections,
                        maxRecipients = configuration.Smtp.MaxRecipients,
                        maxMessageBytes = configuration.Smtp.MaxMessageBytes,
                        connectionIdleTimeoutSeconds = configuration.Smtp.ConnectionIdleTimeoutSeconds,
                        sessionTimeoutSeconds = configuration.Smtp.SessionTimeoutSeconds,
                        allowPlaintextAuth = configuration.Smtp.AllowPlaintextAuth,
                        largeMessages = configuration.Microsoft365.LargeMessages,
                        queueMaxMessages = configuration.Queue.MaxMessages,
                        queueMaxBytes = configuration.Queue.MaxBytes,
                        retryWindowHours = configuration.Queue.RetryWindowHours,
                        configurationPath = configPath
                    }));
                }
                else
                {
                    Console.WriteLine($"Microsoft identity certificate created: {thumbprint}");
                    Console.WriteLine($"SMTP server certificate configured: {smtpThumbprint}");
                    Console.WriteLine($"SMTP listener configured: {address}:{port}");
                    Console.WriteLine($"SMTP limits: {configuration.Smtp.MaxConnections} connections, " +
                        $"{configuration.Smtp.MaxRecipients} recipients, " +
                        $"{configuration.Smtp.MaxMessageBytes} bytes/message, " +
                        $"{configuration.Smtp.ConnectionIdleTimeoutSeconds}s idle, " +
                        $"{configuration.Smtp.SessionTimeoutSeconds}s session");
                    Console.WriteLine("Large-message delivery: " +
                        (configuration.Microsoft365.LargeMessages ? "enabled" : "disabled"));
                    Console.WriteLine($"Queue limits: {configuration.Queue.MaxMessages} messages, {configuration.Queue.MaxBytes} bytes");
                    Console.WriteLine("Configuration written: " + configPath);
                }
            }
            else if (command == "certificate" &&
                args.Skip(1).FirstOrDefault()?.ToLowerInvariant() == "rotate")
            {
                // Creates an additional identity certificate and exports its public part into the
                // data directory without saving configuration. It only becomes active through
                // "certificate rotate --activate".
                string thumbprint = CertificateManager.Install("evmetec");
                string publicCertificate = CertificateManager.ExportPublicCertificate(
                    thumbprint, configuration.StorageRoot);
                if (json)
                {
                    Console.WriteLine(OperatorJson.Serialize(new { created = true, thumbprint, publicCertificate, active = false }));
                }
                else
                {
                    Console.WriteLine("New overlapping certificate created: " + thumbprint);
                    Console.WriteLine("Public certificate exported: " + publicCertificate);
                    Console.WriteLine("Upload that public certificate to the evmetec Entra application, then run: evmetec certificate rotate --activate " + thumbprint);
                }
            }
            else if (command == "service")
            {
                serviceFailureStage = "runtime";
                // This QueueStore instance, opened with false, is shared by the host and the admin
                // status delegate. Doctor and support bundles open separate instances with true.
                QueueStore store = new(Path.Combine(configuration.StorageRoot, "state.db"), false);
                var builder = Host.CreateApplicationBuilder(args);
                builder.Services.AddWindowsService(options => options.ServiceName = "evmetec");
                // Default providers are replaced by a JSON console logger and, on Windows, the
                // evmetec event log, both wrapped by OperationalIncidentProvider. A JSON-lines
                // file log is added alongside, and DiagnosticMode controls its diagnostic output.
                builder.Logging.ClearProviders();
                builder.Logging.AddProvider(new OperationalIncidentProvider(
                    LoggerFactory.Create(native =>
                    {
                        native.AddJsonConsole();
                        if (OperatingSystem.IsWindows())
                        {
                            native.AddEventLog(settings => settings.SourceName = "evmetec");
                        }
                    })));
                DiagnosticMode diagnosticMode = new(configuration.StorageRoot);
                using JsonFileLoggerProvider fileLogging = new(
                    Path.Combine(configuration.StorageRoot, "logs", "evmetec.jsonl"),
                    diagnosticMode.IsEnabled);
                builder.Logging.AddProvider(fileLogging);
                builder.Services.AddSingleton(configuration);
                builder.Services.AddSingleton(store);
                builder.Services.AddHttpClient<GraphTransport>()
                    .ConfigurePrimaryHttpMessageHandler(GraphTransport.CreatePrimaryHandler);
                builder.Services.AddHttpClient<LicenseService>()
                    .ConfigurePrimaryHttpMessageHandler(LicenseService.CreatePrimaryHandler);
                builder.Services.AddHostedService<LicenseValidationWorker>();
                builder.Services.AddHostedService<CertificateExpiryWorker>();
                // SmtpIngress and QueueDispatcher are singletons, and each is also registered as a
                // hosted service through the same instance. Status, the admin server and the stop
                // handler therefore observe the running objects.
                builder.Services.AddHostedService<Worker>();
                builder.Services.AddSingleton<SmtpIngress>();
                builder.Services.AddHostedService(provider => provider.GetRequiredService<SmtpIngress>());
                builder.Services.AddSingleton<QueueDispatcher>();
                builder.Services.AddHostedService(provider => provider.GetRequiredService<QueueDispatcher>());
                // The admin server is created when the host resolves hosted services. A failure
                // reading the token is reported under the "admin-credential" stage, after which
                // the stage returns to "runtime".
                builder.Services.AddSingleton<IHostedService>(provider =>
                {
                    serviceFailureStage = "admin-credential";
                    string credential = AdminCredential.Read(Path.Combine(configuration.StorageRoot, "admin-token"));
                    serviceFailureStage = "runtime";
                    // A status snapshot is read on each request and overlaid with the file
                    // logger's degraded flag and last failure time before being serialized.
                    Func<CancellationToken, Task<byte[]>> status = async cancellationToken =>
                        JsonSerializer.SerializeToUtf8Bytes(await AdminStatus.ReadAsync(store, cancellationToken,
                            provider.GetRequiredService<SmtpIngress>(),
                            provider.GetRequiredService<QueueDispatcher>(),
                            configuration,
                            provider.GetRequiredService<LicenseService>()) with
                        {
                            LoggingDegraded = fileLogging.IsDegraded,
                            LoggingLastFailureAt = fileLogging.LastFailureAt
                        }, AdminClient.JsonOptions);
                    // Each admin operation is a delegate. Those that need HTTP create a client per
                    // call and dispose it when the call ends, instead of using the host's typed
                    // clients.
                    return new AdminServer(credential, status,
                        queueStore: store,
                        diagnostics: diagnosticMode,
                        doctor: async cancellationToken =>
                        {
                            using HttpClient licenseHttp = LicenseService.CreateHttpClient();
                            using HttpClient graphHttp = GraphTransport.CreateHttpClient();
                            QueueStore doctorQueue = new(Path.Combine(configuration.StorageRoot, "state.db"), true);
                            return await new Doctor(
                                configuration,
                                doctorQueue,
                                new LicenseService(licenseHttp, configuration),
                                new GraphTransport(graphHttp)).RunAsync(cancellationToken);
                        },
                        licenseStatus: () =>
                        {
                            using HttpClient licenseHttp = LicenseService.CreateHttpClient();
                            return AdminLicenseStatus.From(new LicenseService(licenseHttp, configuration).Load());
                        },
                        activateLicense: async (key, cancellationToken) =>
                        {
                            using HttpClient licenseHttp = LicenseService.CreateHttpClient();
                            LicenseState entitlement = await new LicenseService(licenseHttp, configuration)
                                .ActivateAsync(key, cancellationToken);
                            return AdminLicenseStatus.From(entitlement);
                        })
                    {
                        // Activation verifies the candidate thumbprint against the stored tenant
                        // and client through Graph before AdminCertificateRotation updates
                        // configuration at configPath.
                        CertificateStatus = () => AdminCertificateStatus.Read(configuration.Microsoft365),
                        ActivateCertificate = async (candidate, cancellationToken) =>
                        {
                            using HttpClient http = GraphTransport.CreateHttpClient();
                            GraphTransport graph = new(http);
                            return await AdminCertificateRotation.ActivateAsync(
                                configuration,
                                configPath,
                                candidate,
                                CertificateManager.IsInstalledWithPrivateKey,
                                (identity, thumbprint, ct) => graph.VerifyIdentityAsync(
                                    identity.TenantId, identity.ClientId, thumbprint, ct),
                                cancellationToken);
                        },
                        DeviceDefaultSender = () => configuration.Microsoft365.RelayMailbox,
                        CreateDevice = (input, cancellationToken) =>
                            AdminDeviceCreation.CreateAsync(configuration, store, input, cancellationToken),
                        CreateSupportBundle = cancellationToken => SupportBundle.CreateAsync(
                            configuration.StorageRoot, configuration,
                            new QueueStore(Path.Combine(configuration.StorageRoot, "state.db"), true),
                            cancellationToken: cancellationToken),
                        TestDelivery = async (recipient, cancellationToken) =>
                        {
                            using HttpClient http = GraphTransport.CreateHttpClient();
                            return await AdminTestDelivery.SendAsync(
                                configuration, new GraphTransport(http), recipient, cancellationToken);
                        }
                    };
                });
                using IHost host = builder.Build();
                using CancellationTokenRegistration stopMarker = host.Services
                    .GetRequiredService<IHostApplicationLifetime>()
                    .ApplicationStopping.Register(() =>
                    {
                        // Report a failed SMTP listener to the service manager
                        // as a failing exit so recovery policy applies.
                        if (runningAsWindowsService
                            && host.Services.GetRequiredService<SmtpIngress>().ListenerFailed
                            && host.Services.GetRequiredService<IHostLifetime>() is WindowsServiceLifetime lifetime)
                        {
                            lifetime.ExitCode = 1;
                        }
                    });
                // Runs until stop. The ApplicationStopping registration above sets exit code 1 for
                // the service manager when the SMTP listener failed.
                await host.RunAsync();
            }
            else
            {
                // Any word not claimed by a branch above is a usage error, exit code 2.
                throw new ArgumentException("Unknown evmetec command: " + command);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A service failure is recorded through StartupEvidence together with the stage
            // reached, and the service form of the message is produced from the same stage.
            if (runningAsWindowsService)
            {
                StartupEvidence.RecordServiceFailure(serviceFailureStage, exception);
            }
            string details = runningAsWindowsService
                ? StartupEvidence.DescribeFailure(serviceFailureStage, exception)
                : SensitiveText.DiagnosticDetail(exception.Message, exception.GetType().Name);
            // UnauthorizedAccessException or SecurityException map to permission_required and exit
            // 3. ArgumentException, including the parse-error and usage throws above, maps to
            // invalid_usage and exit 2. Anything else maps to operation_failed and exit 1.
            bool permissionRequired = exception is UnauthorizedAccessException or System.Security.SecurityException;
            string category = permissionRequired ? "permission_required" : exception is ArgumentException ? "invalid_usage" : "operation_failed";
            string next = permissionRequired ? "Open PowerShell as Administrator and repeat the requested operation." : exception is ArgumentException ? "Run evmetec --help or the requested command with --help." : "Inspect evmetec status and evmetec logs --since 30m before retrying.";
            // JSON errors go to stderr like text errors; message repeats details, and errorType
            // carries the exception's type name.
            if (json)
            {
                Console.Error.WriteLine(JsonSerializer.Serialize(new
                {
                    schema = 1,
                    category,
                    details,
                    next,
                    observedAt = DateTimeOffset.UtcNow,
                    message = details,
                    errorType = exception.GetType().Name
                }));
            }
            else
            {
                Console.Error.WriteLine(
                    $"EvmeTec: {details}\nNext: {next}\n" +
                    "Documentation: https://relay-help.example/help/");
            }
            Environment.ExitCode = permissionRequired ? 3 : exception is ArgumentException ? 2 : 1;
        }
    }

    // Prefer platform-owned credential input so ordinary activation never
    // places the token in an argv value or a shell transcript.
    internal static string ReadHiddenConsoleInput(string prompt, string noninteractiveAdvice)
    {
        // Redirected input has no keys to intercept, so the caller's advice is thrown as a usage
        // error instead.
        if (Console.IsInputRedirected)
        {
            throw new ArgumentException(noninteractiveAdvice);
        }

        Console.Write(prompt);
        List<char> buffer = [];
        while (true)
        {
            // intercept: true stops the key from echoing. Backspace removes the last character,
            // other control keys such as Tab or Escape are ignored, and Enter returns what was
            // typed, which may be empty.
            ConsoleKeyInfo key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Enter)
            {
                Console.WriteLine();
                return new string(buffer.ToArray());
            }
            if (key.Key == ConsoleKey.Backspace)
            {
                if (buffer.Count > 0)
                {
                    buffer.RemoveAt(buffer.Count - 1);
                }
                continue;
            }
            if (!char.IsControl(key.KeyChar))
            {
                buffer.Add(key.KeyChar);
            }
        }
    }

    /// <summary>
    /// Reads stdin until end of stream within 30 seconds, holding at most 4097 characters. For
    /// example, a 40-character key plus newline reads 41 characters and is trimmed to 40, while a
    /// 10,000-character stream stops after 4097 characters and is rejected.
    /// </summary>
    internal static async Task<string> ReadLicenseKeyFromStandardInputAsync()
    {
        using CancellationTokenSource deadline = new(TimeSpan.FromSeconds(30));
        // One guard extra character lets validation reject an over-limit
        // stream without retaining unbounded process input in memory.
        const int guardLength = 4097;
        char[] buffer = new char[guardLength];
        int count = 0;
        while (count < buffer.Length)
        {
            int read;
            try
            {
                // The deadline token comes from one source created before the loop, so it bounds
                // the whole read rather than each call.
                read = await Console.In.ReadAsync(
                    buffer.AsMemory(count),
                    deadline.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is turned into ArgumentException so it is reported as invalid
                // usage; the catch in Main ignores OperationCanceledException.
                throw new ArgumentException(
                    "License key stdin input timed out; supply a bounded value and close stdin.");
            }
            if (read == 0)
            {
                break;
            }
            count += read;
        }
        if (count > 4096)
        {
            throw new ArgumentException(
                "License key stdin input must contain 1 to 4096 characters.");
        }
        // Trim surrounding whitespace only.
        string key = new string(buffer, 0, count).Trim();
        // Whitespace-only input is rejected after trimming; the length test repeats the earlier
        // upper bound.
        if (string.IsNullOrWhiteSpace(key) || key.Length > 4096)
        {
            throw new ArgumentException(
                "License key stdin input must contain 1 to 4096 characters.");
        }
        return key;
    }

    /// <summary>
    /// Parses a number followed by a single case-sensitive unit letter using invariant culture. For
    /// example, "30m" gives 30 minutes, "1.5h" gives 90 minutes and "1e2s" gives 100 seconds. A
    /// value shorter than two characters, a non-numeric prefix or a negative amount returns false.
    /// </summary>
    internal static bool TryParseDuration(string value, out TimeSpan duration)
    {
        duration = default;
        // The last character is the unit: s, m, h or d.
        if (value.Length < 2 ||
            !double.TryParse(
                value[..^1],
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out double amount) ||
            amount < 0d)
        {
            return false;
        }
        // An unrecognized unit yields the default span, so a nonzero amount with an unknown unit
        // such as "5x" returns false.
        duration = value[^1] switch
        {
            's' => TimeSpan.FromSeconds(amount),
            'm' => TimeSpan.FromMinutes(amount),
            'h' => TimeSpan.FromHours(amount),
            'd' => TimeSpan.FromDays(amount),
            _ => default
        };
        // A zero amount is valid even though it yields the default span.
        return duration != default || amount == 0d;
    }
}
