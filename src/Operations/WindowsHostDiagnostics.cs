/*
 * Checks the Windows host state the evmetec service depends on and reports each check as a
 * DoctorCheck: the service's registry entry, the access control on every entry under the storage
 * root, the inbound SMTP firewall rules and the admin URL reservation. Each check runs through the
 * private Probe wrapper, which turns a returned detail string into PASS and any thrown exception
 * into FAIL with a corrective action. The gathering methods read the registry, file ACLs and the
 * firewall COM policy, then pass plain values to internal Validate methods, which throw on the
 * first mismatch.
 */
namespace EvmeTec.Operations;

using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

internal static class WindowsHostDiagnostics
{
    /// <summary>
    /// Each entry is wrapped separately, so one failing probe does not stop the others.
    /// Configuration members are read inside the lambdas, so an exception while reading them
    /// becomes a FAIL rather than escaping.
    /// </summary>
    internal static IReadOnlyList<DoctorCheck> Probe(AppConfiguration configuration) => new[]
    {
        Probe("Windows service configuration", CheckServiceConfiguration,
            "Repair or reinstall evmetec so the service runs automatically as NT SERVICE\\evmetec from the installed executable."),
        Probe("ProgramData access control", () => CheckDataAcl(configuration.StorageRoot),
            "Run the signed installer repair path to restore protected ProgramData ownership and permissions."),
        Probe("SMTP firewall rule", () => CheckFirewall(configuration.Smtp.Port),
            "Repair the evmetec installation, then rerun evmetec setup to reconcile the configured SMTP port."),
        Probe("admin URL reservation", WindowsAdminUrlReservation.Check,
            "Run the signed installer repair path to restore the loopback administrative URL reservation for NT SERVICE\\evmetec.")
    };

    /// <summary>
    /// Gives PASS with the probe's returned text and no corrective action, or FAIL with the action.
    /// On non-Windows hosts the probe is never invoked.
    /// </summary>
    private static DoctorCheck Probe(string name, Func<string> probe, string correctiveAction)
    {
        if (!OperatingSystem.IsWindows())
        {
            return new DoctorCheck(name, "FAIL", "Windows host posture can be inspected only on Windows", correctiveAction);
        }
        try
        {
            return new DoctorCheck(name, "PASS", probe(), null);
        }
        catch (Exception ex)
        {
            // Any exception counts, including errors such as access denied or an unmapped account.
            // The detail is built from the exception's message and type name rather than passed
            // through raw.
            return new DoctorCheck(name, "FAIL", SensitiveText.DiagnosticDetail(ex.Message, ex.GetType().Name, 512), correctiveAction);
        }
    }

    /// <summary>
    /// A missing service key throws, which Probe reports as FAIL. Values of the wrong registry type
    /// read as null through the string casts, or stay non-int, and so fail validation.
    /// </summary>
    private static string CheckServiceConfiguration()
    {
        using RegistryKey? service = Registry.LocalMachine.OpenSubKey(
            "SYSTEM\\CurrentControlSet\\Services\\evmetec", writable: false) ??
            throw new InvalidOperationException("evmetec service registration is missing");
        return ValidateServiceConfiguration(
            service.GetValue("ObjectName") as string,
            service.GetValue("Start"),
            service.GetValue("Type"),
            service.GetValue("ImagePath") as string,
            Path.GetFullPath(Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "evmetec.exe")));
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure's message is the one reported. The account
    /// is compared case-insensitively, but the success text echoes it as stored.
    /// </summary>
    internal static string ValidateServiceConfiguration(
        string? account, object? startValue, object? typeValue, string? imagePath,
        string expectedExecutable)
    {
        if (!string.Equals(account, "NT SERVICE\\evmetec", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("evmetec service account is not NT SERVICE\\evmetec");
        }
        // Start and Type must be boxed ints, as a registry DWORD reads back. A string "2" fails
        // the pattern even though it looks equal.
        if (startValue is not int start || start != 2)
        {
            throw new InvalidOperationException("evmetec service start mode is not Automatic");
        }
        if (typeValue is not int type || type != 0x10)
        {
            throw new InvalidOperationException("evmetec service type is not an own-process service");
        }
        if (!ServiceImagePathMatches(imagePath, expectedExecutable))
        {
            throw new InvalidOperationException("evmetec service executable does not exactly match the running installed product");
        }
        return $"Automatic own-process service runs as {account}";
    }

    /// <summary>
    /// Returns false rather than throwing, so every mismatch surfaces through the single image-path
    /// message in ValidateServiceConfiguration.
    /// </summary>
    private static bool ServiceImagePathMatches(string? imagePath, string expectedExecutable)
    {
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            return false;
        }
        string value = imagePath.Trim();
        string executable;
        // A quoted image path must hold only the quoted executable, with nothing after the closing
        // quote, so service arguments fail the match. An unquoted path may not contain any
        // whitespace. For example, "C:\x\evmetec.exe" passes, while "C:\x\evmetec.exe" -k
        // fails.
        if (value[0] == '"')
        {
            // The search starts at index 1 to skip the opening quote. A value with only an opening
            // quote has no closing one and fails.
            int end = value.IndexOf('"', 1);
            if (end < 0 || !string.IsNullOrWhiteSpace(value[(end + 1)..]))
            {
                return false;
            }
            // For an empty quoted value the executable is empty; GetFullPath then throws
            // ArgumentException, which the catch below turns into false.
            executable = value[1..end];
        }
        else
        {
            // An unquoted path under a folder with a space, such as C:\Program
            // Files\evmetec\evmetec.exe, fails here even though it names the right file.
            if (value.Any(char.IsWhiteSpace))
            {
                return false;
            }
            executable = value;
        }
        try
        {
            // Both sides are normalized first, so C:\x\..\x\evmetec.exe matches C:\x\evmetec.exe,
            // and the comparison ignores case.
            return string.Equals(Path.GetFullPath(executable), Path.GetFullPath(expectedExecutable), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Walks the whole tree under root depth-first with an explicit stack, validating owner and
    /// rules on every directory and file. It throws on the first bad entry, so the count is only
    /// reported when every entry passed.
    /// </summary>
    private static string CheckDataAcl(string root)
    {
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        // Translate throws when the service account does not exist, which makes the probe FAIL.
        var service = (SecurityIdentifier)new NTAccount("NT SERVICE\\evmetec").Translate(typeof(SecurityIdentifier));
        var pending = new Stack<FileSystemInfo>();
        var top = new DirectoryInfo(root);
        pending.Push(top);

        int checkedCount = 0;
        while (pending.TryPop(out FileSystemInfo? item))
        {
            // Refresh rereads attributes, because entries pushed from enumeration carry cached
            // state that may be stale by the time they are popped.
            item.Refresh();
            if (!item.Exists)
            {
                throw new DirectoryNotFoundException("evmetec ProgramData or one of its descendants disappeared during inspection");
            }
            // Reparse points are rejected before their ACL is read or their children are pushed,
            // so the walk never follows a junction or link out of the tree.
            if (item.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                throw new InvalidDataException("evmetec ProgramData contains a reparse point");
            }
            FileSystemSecurity security = item is DirectoryInfo directory ? directory.GetAccessControl(
                AccessControlSections.Access | AccessControlSections.Owner) : ((FileInfo)item).GetAccessControl(
                AccessControlSections.Access | AccessControlSections.Owner);
            // Both explicit and inherited rules are read as SIDs, so ValidateDataAcl compares SID
            // strings and inherited entries count toward its exact two-rule total.
            DataAclRule[] rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier)).OfType<FileSystemAccessRule>().Select(rule => new DataAclRule(
                ((SecurityIdentifier)rule.IdentityReference).Value,
                rule.FileSystemRights,
                rule.AccessControlType == AccessControlType.Allow,
                rule.IsInherited,
                rule.InheritanceFlags,
                rule.PropagationFlags)).ToArray();
            SecurityIdentifier? owner = security.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier ??
                throw new InvalidOperationException("a evmetec ProgramData entry has no resolvable owner SID");
            // Only the starting directory gets the stricter root checks; every descendant is
            // validated as a non-root entry.
            bool isRoot = string.Equals(item.FullName, top.FullName, StringComparison.OrdinalIgnoreCase);
            ValidateDataAcl(owner.Value, security.AreAccessRulesProtected, rules, administrators.Value, service.Value,
                item is DirectoryInfo, isRoot);
            checkedCount++;
            // Children are pushed only after their parent passed validation, because
            // ValidateDataAcl throws otherwise.
            if (item is DirectoryInfo child)
            {
                foreach (FileSystemInfo entry in child.EnumerateFileSystemInfos())
                {
                    pending.Push(entry);
                }
            }
        }
        return $"protected ACL on {checkedCount} entries grants only Administrators FullControl and the evmetec service Modify";
    }

    /// <summary>
    /// Read-only administrative-credential preflight. It never opens the admin-token bytes. The protected
    /// data directory and the admin-token file must exist and use the exact protected ACL contract.
    /// </summary>
    internal static DoctorCheck ProbeAdminCredentialPermissions(string root) => Probe(
        "administrative credential permissions", () =>
    {
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var service = (SecurityIdentifier)new NTAccount("NT SERVICE\\evmetec").Translate(typeof(SecurityIdentifier));
        // Only these two targets are checked, not the rest of the tree. Neither file is opened for
        // reading, only its metadata and ACL.
        FileSystemInfo[] existingTargets = [new DirectoryInfo(root), new FileInfo(Path.Combine(root, "admin-token"))];
        foreach (FileSystemInfo target in existingTargets)
        {
            if (!target.Exists || target.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                throw new InvalidDataException("Required administrative credential storage is missing or redirected.");
            }
            FileSystemSecurity security = target is DirectoryInfo directory
                ? directory.GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner)
                : ((FileInfo)target).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner);
            DataAclRule[] rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier)).OfType<FileSystemAccessRule>().Select(rule => new DataAclRule(
                ((SecurityIdentifier)rule.IdentityReference).Value,
                rule.FileSystemRights,
                rule.AccessControlType == AccessControlType.Allow,
                rule.IsInherited,
                rule.InheritanceFlags,
                rule.PropagationFlags)).ToArray();
            // The directory is validated with the root rules. The token file is validated as a
            // non-root entry, so inherited copies of the two rules are accepted for it.
            ValidateDataAcl(((SecurityIdentifier)security.GetOwner(typeof(SecurityIdentifier))!).Value,
                security.AreAccessRulesProtected, rules, administrators.Value, service.Value,
                target is DirectoryInfo, target is DirectoryInfo);
        }
        return "Protected directory and admin-token ACLs grant the required access to NT SERVICE\\evmetec; credential contents were not read.";
    }, "Repair the signed installation's protected data permissions; preserve queue and spool files.");

    /// <summary>
    /// Pure rule check on SID strings. Every entry needs exactly two allow rules, one for
    /// Administrators with FullControl and one for the service. Any extra principal, duplicate or
    /// deny rule fails.
    /// </summary>
    internal static void ValidateDataAcl(string owner, bool protectedAcl, IReadOnlyList<DataAclRule> rules, string administrators,
            string service, bool directory, bool root)
    {
        bool administratorsOwner = string.Equals(owner, administrators, StringComparison.OrdinalIgnoreCase);
        bool serviceOwner = string.Equals(owner, service, StringComparison.OrdinalIgnoreCase);
        // Either principal may own a non-root entry, which allows files the service itself
        // created.
        if (!administratorsOwner && !serviceOwner)
        {
            throw new InvalidOperationException("a evmetec ProgramData entry has an unexpected owner");
        }
        // The root must be owned by Administrators and have protected, non-inherited rules, so
        // nothing above it can add access.
        if (root && (!administratorsOwner || !protectedAcl || rules.Any(rule => rule.Inherited)))
        {
            throw new InvalidOperationException("evmetec ProgramData root ownership or inheritance protection is incorrect");
        }
        DataAclRule[] adminRules = rules.Where(rule => string.Equals(rule.Principal, administrators, StringComparison.OrdinalIgnoreCase)).ToArray();
        DataAclRule[] serviceRules = rules.Where(rule => string.Equals(rule.Principal, service, StringComparison.OrdinalIgnoreCase)).ToArray();
        // Two Administrators rules and no service rule also give a count of 2. The per-principal
        // counts are what reject that case.
        if (rules.Count != 2 || adminRules.Length != 1 || serviceRules.Length != 1 || rules.Any(rule => !rule.Allow))
        {
            throw new InvalidOperationException("a evmetec ProgramData entry has an unexpected access rule or principal");
        }
        if (adminRules[0].Rights != FileSystemRights.FullControl)
        {
            throw new InvalidOperationException("Administrators do not have the exact FullControl rule on every evmetec ProgramData entry");
        }
        // An allow rule written through FileSystemAccessRule always carries Synchronize, which
        // every file open asks for, so the service's Modify rule reads back with it.
        if (serviceRules[0].Rights != (FileSystemRights.Modify | FileSystemRights.Synchronize))
        {
            throw new InvalidOperationException("evmetec service does not have the exact Modify rule on a required ProgramData entry");
        }
        // Only the root's rules must carry container and object inheritance with no propagation
        // flags. Descendants receive their copies from it, and their own flags are not checked.
        if (root)
        {
            const InheritanceFlags inheritable = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            if ((adminRules[0].Inheritance != inheritable) || (serviceRules[0].Inheritance != inheritable) ||
                rules.Any(rule => rule.Propagation != PropagationFlags.None))
            {
                throw new InvalidOperationException("evmetec ProgramData root does not carry the exact inheritable access rules");
            }
        }
    }

    private static string CheckFirewall(int port)
    {
        // Opens the Windows Firewall policy through its COM ProgID. A host without it throws and
        // the probe reports FAIL.
        Type type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2") ??
            throw new InvalidOperationException("Windows Firewall policy is unavailable");
        object manager = Activator.CreateInstance(type) ?? throw new InvalidOperationException("Windows Firewall policy could not be opened");
        List<FirewallRule> rules = [];
        try
        {
            foreach (dynamic item in (System.Collections.IEnumerable)((dynamic)manager).Rules)
            {
                try
                {
                    // Only rules whose names WindowsFirewallControl accepts as evmetec rules are
                    // collected. Unrelated rules are never validated.
                    if (!WindowsFirewallControl.IsSmtpRuleName((string)item.Name))
                    {
                        continue;
                    }
                    // A missing or mistyped COM property makes a cast throw. The finally still
                    // releases the item, and the exception then reaches Probe as a FAIL.
                    rules.Add(new FirewallRule(
                        (bool)item.Enabled, (int)item.Direction, (int)item.Action, (int)item.Protocol,
                        (bool)item.EdgeTraversal, (string)item.LocalPorts, (string)item.serviceName,
                        (string)item.ApplicationName, (int)item.Profiles));
                }
                finally
                {
                    if (System.Runtime.InteropServices.Marshal.IsComObject((object)item))
                    {
                        System.Runtime.InteropServices.Marshal.FinalReleaseComObject((object)item);
                    }
                }
            }
        }
        finally
        {
            // The manager is released before validation, so ValidateFirewallRules works only on
            // plain FirewallRule records.
            if (System.Runtime.InteropServices.Marshal.IsComObject(manager))
            {
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(manager);
            }
        }
        return ValidateFirewallRules(
            rules,
            port,
            Path.GetFullPath(Environment.ProcessPath!));
    }

    /// <summary>
    /// The checks run per rule in order: enabled inbound TCP allow without edge traversal, exact
    /// port text, service name, executable path, then a single profile. The rule set as a whole
    /// must then be exactly one Domain rule and one Private rule.
    /// </summary>
    internal static string ValidateFirewallRules(
        IReadOnlyList<FirewallRule> rules,
        int port,
        string expectedExecutable)
    {
        var profiles = new HashSet<int>();
        foreach (FirewallRule rule in rules)
        {
            if (!rule.Enabled || rule.Direction != 1 || rule.Action != 1 || rule.Protocol != 6 || rule.EdgeTraversal)
            {
                throw new InvalidOperationException("evmetec firewall rule is not an enabled inbound TCP allow with edge traversal blocked");
            }
            // The comparison is exact text, so for port 25 only "25" passes. "25,587" or a range
            // fails.
            if (!string.Equals(rule.LocalPorts, port.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal))
            {
                throw new InvalidOperationException("evmetec firewall rule does not use the configured SMTP port");
            }
            if (!string.Equals(rule.ServiceName, "evmetec", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("evmetec firewall rule is not scoped to the service");
            }
            if (!string.Equals(Path.GetFullPath(rule.ApplicationName), Path.GetFullPath(expectedExecutable), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("evmetec firewall rule is not scoped to the installed executable");
            }
            // A rule that covers both profiles at once, with value 3, fails here rather than
            // counting for both.
            if (rule.Profiles is not (1 or 2))
            {
                throw new InvalidOperationException("evmetec firewall rule is not limited to one Domain or Private profile");
            }
            profiles.Add(rule.Profiles);
        }
        // Two Domain rules pass the loop but give a profile set of {1}, so they fail here. With no
        // matching rules the message reports 0 rules across 0 profiles.
        if (rules.Count != 2 || !profiles.SetEquals([1, 2]))
        {
            throw new InvalidOperationException($"expected exactly one Domain and one Private evmetec firewall rule; found {rules.Count} rules across {profiles.Count} profiles");
        }
        return $"two service- and executable-scoped Domain/Private rules allow TCP port {port}";
    }

    /// <summary>
    /// Snapshot of one access rule, with Principal holding the SID string.
    /// </summary>
    internal sealed record DataAclRule(string Principal, FileSystemRights Rights, bool Allow, bool Inherited,
        InheritanceFlags Inheritance, PropagationFlags Propagation);

    /// <summary>
    /// Plain copy of the firewall COM rule properties, so the validation never touches COM.
    /// </summary>
    internal sealed record FirewallRule(bool Enabled, int Direction, int Action, int Protocol, bool EdgeTraversal,
        string LocalPorts, string ServiceName, string ApplicationName, int Profiles);
}
