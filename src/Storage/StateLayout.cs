namespace EvmeTec.Storage;

public static class StateLayout
{
    public const int CurrentFormat = 6;

    public static string ForFormat(string productRoot, int format)
    {
        // Zero and negative formats are rejected, so each format folder is named "format-" plus a
        // positive number, e.g. format-6.
        if (format <= 0) throw new ArgumentOutOfRangeException(nameof(format));
        return Path.Combine(productRoot, $"format-{format}");
    }

    public static string Current(string productRoot) => ForFormat(productRoot, CurrentFormat);

    /// <summary>
    /// Rejects ordinary symlink/junction redirections before a path is used as EvmeTec
    /// state. Unknown future sibling formats are left for their owning release; unsafe
    /// links in the active namespace are never silently trusted.
    /// </summary>
    public static void VerifyActiveNamespace(string productRoot)
    {
        // The root and the current format folder are checked before the walk, since the walk
        // starts inside them.
        VerifyNotRedirected(productRoot);
        var current = Current(productRoot);
        VerifyNotRedirected(current);
        if (!Directory.Exists(current)) return;
        var pending = new Stack<string>();
        pending.Push(current);
        while (pending.TryPop(out var directory))
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
            {
                // Each entry is checked before descent, so a redirected folder throws before its
                // contents are listed.
                VerifyNotRedirected(entry);
                if (Directory.Exists(entry)) pending.Push(entry);
            }
        }
    }

    private static void VerifyNotRedirected(string path)
    {
        // A path that does not exist is accepted; only existing reparse points are rejected.
        if (Path.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Active state contains a filesystem redirection: " + path);
    }
}
