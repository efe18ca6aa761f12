namespace ObdaVik.Launcher;

/// <summary>
/// The cross-process maintenance lock over one client root, and the path check shared by every
/// writer under it.
/// </summary>
internal static class LauncherMaintenance
{
    private const string LockFileName = ".launcher-maintenance.lock";

    /// <summary>
    /// FileShare.None makes a second Acquire on the same root throw IOException while this one is
    /// held; disposing the handle releases it.
    /// </summary>
    internal static IDisposable Acquire(string root) => new FileStream(
        Path.Combine(Path.GetFullPath(root), LockFileName),
        FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

    /// <summary>
    /// True only when the full path lies inside the full root and no existing component of it, up
    /// to the drive root, is a reparse point.
    /// </summary>
    internal static bool SafePath(string root, string path)
    {
        var full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        var target = Path.GetFullPath(path);
        if (!target.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return false;
        for (var value = target; value is not null; value = Path.GetDirectoryName(value))
            if ((File.Exists(value) || Directory.Exists(value))
                && (File.GetAttributes(value) & FileAttributes.ReparsePoint) != 0)
                return false;
        return true;
    }
}
