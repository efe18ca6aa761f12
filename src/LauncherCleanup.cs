/*
 * Run first decides whether cleanup may happen at all. It then lists every file under the root
 * that Leftover flags and Kept does not protect, and deletes them only when previewOnly is false.
 * Kept wins over Leftover, so these survive even inside a leftover folder: manifest paths of both
 * plans, the launcher path, paths failing SafePath, lock files and the named settings. Deleting
 * happens under the maintenance lock, files first, then any top-level leftover folder left with no
 * files.
 */
namespace ObdaVik.Launcher;

/// <summary>
/// Removes the launcher's own leftovers under the client root once a verified update needs nothing
/// more: UpdateService's downloads and staged launcher, the pending files of the patchers and
/// SelfUpdater's copies. Managed files, recovery copies, locks and settings are never touched.
/// </summary>
internal static class LauncherCleanup
{
    /// <summary>
    /// Path is relative to the client root; Bytes is the length read while listing, before any
    /// delete.
    /// </summary>
    internal sealed record Item(string Path, long Bytes);

    /// <summary>Skipped is null, or says why nothing was listed.</summary>
    internal sealed record Result(IReadOnlyList<Item> Items, long Bytes, string? Skipped);

    private static readonly string[] PendingMarkers = [".walking-pending-", ".load-pending-", ".appearance-write-"];
    /// <summary>
    /// Compared with the whole relative path, so only copies lying directly in the root match.
    /// </summary>
    private static readonly string[] LauncherCopies =
        [SelfUpdater.LauncherFileName + ".next", SelfUpdater.LauncherFileName + ".previous"];
    private static readonly string[] KeptNames =
        [".appearance-catalogue-choice.json", "launcher-config.json", "launcher-self-update.log"];

    internal static Result Run(string clientRoot, UpdatePlan plan, ClientBootstrapPlan? clientPlan,
        string? launcherPath, bool previewOnly)
    {
        // Partial downloads are still of use while anything is required.
        if (plan.RequiredFiles.Count > 0 || clientPlan?.Required == true)
            return new Result([], 0, "Quedan archivos por instalar; se conservan las descargas.");
        if (VillageGameProcess.RunningCount() != 0)
            return new Result([], 0, "Cierra el juego para limpiar los archivos temporales.");
        var root = Path.GetFullPath(clientRoot);
        // Manifest paths use '/'; they are turned into full paths so they compare with enumerated
        // paths, ignoring case.
        var kept = plan.Manifest.Files.Select(file => file.Path)
            .Concat(clientPlan?.Manifest.Files.Select(file => file.Path) ?? [])
            .Select(path => Path.GetFullPath(Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar))))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The running launcher survives even when it lies inside the download folder.
        if (launcherPath is not null) kept.Add(Path.GetFullPath(launcherPath));
        // Reparse points are not followed, and unreadable folders are skipped instead of failing
        // the listing.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = true
        };
        var items = Directory.EnumerateFiles(root, "*", options)
            .Where(path => Leftover(root, path) && !Kept(root, path, kept))
            .Select(path => new Item(Path.GetRelativePath(root, path), new FileInfo(path).Length))
            .ToList();
        if (!previewOnly)
            using (LauncherMaintenance.Acquire(root))
            {
                foreach (var item in items) File.Delete(Path.Combine(root, item.Path));
                // Only top-level folders are checked; one still holding any file, such as a kept
                // launcher, stays, while a folder holding only empty subfolders is removed with
                // them.
                foreach (var folder in Directory.EnumerateDirectories(root).Where(folder => LeftoverFolder(
                             Path.GetFileName(folder)) && LauncherMaintenance.SafePath(root, folder)
                             && !Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Any()))
                    Directory.Delete(folder, recursive: true);
            }
        // Skipped null with no items means the listing ran and found nothing.
        return new Result(items, items.Sum(item => item.Bytes), null);
    }

    private static bool LeftoverFolder(string name) =>
        name == UpdateService.DownloadFolder || name.StartsWith(".tavern-load-stage-", StringComparison.Ordinal);

    private static bool Leftover(string root, string path)
    {
        var relative = Path.GetRelativePath(root, path);
        var name = Path.GetFileName(path);
        // The first path segment picks out leftover folders:
        // ".tavern-load-stage-1c/Animations/x.ukx" yields ".tavern-load-stage-1c", which matches
        // the stage prefix.
        return LeftoverFolder(relative.Split(Path.DirectorySeparatorChar)[0])
               || PendingMarkers.Any(marker => name.Contains(marker, StringComparison.Ordinal))
               || LauncherCopies.Contains(relative, StringComparer.OrdinalIgnoreCase);
    }

    private static bool Kept(string root, string path, HashSet<string> kept)
    {
        var name = Path.GetFileName(path);
        // && binds tighter than ||, so a ".before-" recovery copy is kept only when it carries no
        // pending marker; "x.u.before-tavern-walking-v1.walking-pending-1e" is still removed.
        return kept.Contains(path) || !LauncherMaintenance.SafePath(root, path)
               || name.Contains(".before-", StringComparison.OrdinalIgnoreCase)
               && !PendingMarkers.Any(marker => name.Contains(marker, StringComparison.Ordinal))
               || name.EndsWith(".lock", StringComparison.OrdinalIgnoreCase)
               || KeptNames.Contains(name, StringComparer.OrdinalIgnoreCase);
    }
}
