/*
 * Produces a JSON description of the command-line tree for operators and tools, rooted at the
 * command the user selected. Serialize fixes the selected command's path and wraps the flat list
 * that Enumerate yields. Enumerate walks that command and its visible subcommands depth first, in
 * ordinal name order, adding the options in scope and a side-effect profile that EffectsFor picks
 * from the space-joined path. Hidden items are left out, and lists are sorted ordinally so output
 * is stable between runs.
 */
using System.CommandLine;
using System.Text.Json;

namespace EvmeTec.Operations;

internal static class OperatorCommandCatalog
{
    internal static string Serialize(RootCommand root, Command selected, string productVersion)
    {
        // The path leaves out the root name. For the queue list subcommand, the parent queue gives
        // [queue, list] and selected_path "queue list", while the root itself yields an empty path
        // and an empty selected_path.
        var prefix = selected.Parents.OfType<Command>().Where(parent => parent is not RootCommand).Select(parent => parent.Name).Reverse();
        var path = selected is RootCommand ? Array.Empty<string>() : prefix.Append(selected.Name).ToArray();
        return JsonSerializer.Serialize(new { schema_version = 1, executable = "evmetec", product_version = productVersion, selected_path = string.Join(" ", path), commands = Enumerate(selected, path).ToArray() });
    }
    private static IEnumerable<object> Enumerate(Command command, string[] path)
    {
        // Options in scope are the recursive options of every ancestor plus the command's own,
        // sorted by name. Any option named --live carries the doctor --live effects, whatever
        // command it appears under.
        var options = Ancestors(command).SelectMany(parent => parent.Options.Where(option => option.Recursive)).Concat(command.Options).Where(option => !option.Hidden).OrderBy(option => option.Name, StringComparer.Ordinal)
            .Select(option => new { name = option.Name, aliases = option.Aliases.Order(StringComparer.Ordinal).ToArray(), description = option.Description ?? "", type = TypeName(option.ValueType), required = option.Required, min_values = option.Arity.MinimumNumberOfValues, max_values = option.Arity.MaximumNumberOfValues, recursive = option.Recursive, effects = option.Name == "--live" ? EffectsFor(["doctor", "--live"]) : null }).ToArray();
        // Each entry lists only the names of its visible subcommands; their full entries follow as
        // separate items in the flat list.
        yield return new { path = string.Join(" ", path), description = command.Description ?? "", effects = EffectsFor(path), options, arguments = command.Arguments.Where(a => !a.Hidden).Select(a => new { name = a.Name, description = a.Description ?? "", type = TypeName(a.ValueType), min_values = a.Arity.MinimumNumberOfValues, max_values = a.Arity.MaximumNumberOfValues }).ToArray(), subcommands = command.Subcommands.Where(subcommand => !subcommand.Hidden).Select(subcommand => subcommand.Name).Order(StringComparer.Ordinal).ToArray() };
        // Child paths are built by appending the child name, so they match the space-joined keys
        // that EffectsFor looks up.
        foreach (var subcommand in command.Subcommands.Where(subcommand => !subcommand.Hidden).OrderBy(subcommand => subcommand.Name, StringComparer.Ordinal))
            foreach (var item in Enumerate(subcommand, [.. path, subcommand.Name])) yield return item;
    }
    /// <summary>
    /// Parents lists only the direct parent, so the walk continues upward to the root.
    /// </summary>
    private static IEnumerable<Command> Ancestors(Command command) =>
        command.Parents.OfType<Command>().SelectMany(parent => Ancestors(parent).Prepend(parent));
    /// <summary>
    /// Matches the exact space-joined path; anything unlisted, including the root's empty path,
    /// falls to the operation profile, which still requires confirmation. For example, queue delete
    /// maps to destructive_mutation with removes_file true, and in the reversible group only setup
    /// microsoft365 sets creates_file.
    /// </summary>
    private static object EffectsFor(string[] path) => string.Join(" ", path) switch
    {
        "doctor" or "status" or "logs" or "version" or "certificate status" or "device list" or "device show" or "queue list" or "queue show" => new { profile = "observe", creates_file = false, modifies_file = false, removes_file = false, modifies_machine = false, returns_raw_content = true, requires_confirmation = false },
        "doctor --live" or "test microsoft365" => new { profile = "provider_probe", creates_file = true, modifies_file = true, removes_file = false, modifies_machine = true, returns_raw_content = false, requires_confirmation = true },
        "setup microsoft365" or "queue retry" or "device add" or "queue retry-all" or "device disable" or "setup" or "license activate" => new { profile = "reversible_mutation", creates_file = string.Join(" ", path) == "setup microsoft365", modifies_file = true, removes_file = false, modifies_machine = false, returns_raw_content = false, requires_confirmation = true },
        "device remove" or "queue delete" or "uninstall" => new { profile = "destructive_mutation", creates_file = false, modifies_file = false, removes_file = true, modifies_machine = false, returns_raw_content = false, requires_confirmation = true },
        _ => new { profile = "operation", creates_file = false, modifies_file = false, removes_file = false, modifies_machine = false, returns_raw_content = false, requires_confirmation = true }
    };
    /// <summary>
    /// Only bool, string and string[] get friendly names; other types report the CLR short name, so
    /// an int option shows Int32.
    /// </summary>
    private static string TypeName(Type type) => type == typeof(bool) ? "boolean" : type == typeof(string) ? "string" : type == typeof(string[]) ? "string[]" : type.Name;
}
