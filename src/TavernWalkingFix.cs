/*
 * Patches a fixed set of game resource files from a known original state to a known patched state,
 * one byte at a time, and keeps a verified backup of each original beside it under a suffixed
 * name. Validate checks every listed file and backup against its expected size and SHA-256 hash
 * before anything changes. Apply then writes any missing backups, patches files through pending
 * temporary files, and restores from backup any file it replaced if a later step throws.
 * RestoreForPipeline copies backups back over patched files. Every path goes through Target so it
 * stays under the root, and writes need the game process count to be zero.
 */
using System.Security.Cryptography;
using static ObdaVik.Launcher.LauncherMaintenance;

namespace ObdaVik.Launcher;

internal static class TavernWalkingFix
{
    /// <summary>
    /// Appended to an asset's relative path to name its backup, e.g. "a/b.dat" is backed up as
    /// "a/b.dat.before-tavern-walking-v1".
    /// </summary>
    internal const string Suffix = ".before-tavern-walking-v1";

    internal static readonly Asset[] Files = TavernWalkingData.Files;

    /// <summary>
    /// One byte edit: the byte at Offset must equal Before and is replaced by After.
    /// </summary>
    internal sealed record Change(int Offset, byte Before, byte After);

    /// <summary>
    /// Expected state of one resource: a '/'-separated relative path, the byte size shared by its
    /// original and patched forms, the lowercase hex SHA-256 of the original (Before) and of the
    /// patched file (After), and the edits that turn one into the other.
    /// </summary>
    internal sealed record Asset(
        string Path,
        long Size,
        string Before,
        string After,
        Change[] Changes
    );

    /// <summary>
    /// Lowercase hex, so results compare directly with the hash strings stored in Asset.
    /// </summary>
    private static string Hash(string file)
    {
        using var stream = File.OpenRead(file);
        return Convert
            .ToHexString(SHA256.HashData(stream))
            .ToLowerInvariant();
    }

    /// <summary>
    /// Resolves a '/'-separated relative path under root and rejects anything that normalizes
    /// outside it, such as "../x", before SafePath also checks the result.
    /// </summary>
    private static string Target(string root, string relative)
    {
        // The trailing separator is trimmed so the prefix check below adds exactly one; e.g. root
        // "C:\Game\" becomes "C:\Game" and the required prefix is "C:\Game\".
        var original = Path.GetFullPath(root)
            .TrimEnd(
                Path.DirectorySeparatorChar
            );
        var path = Path.GetFullPath(
            Path.Combine(
                original,
                relative.Replace(
                    '/',
                    Path.DirectorySeparatorChar
                )
            )
        );
        // Requiring a separator after the root stops a sibling such as "C:\GameOther\x" from
        // passing as inside "C:\Game"; the root itself also fails this check.
        if (!path.StartsWith(
            original
                + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase
        ))
        {
            throw new IOException(
                "Invalid village resource path."
            );
        }

        if (!SafePath(root, path))
        {
            throw new IOException(
                "Redirected village path rejected."
            );
        }

        return path;
    }

    /// <summary>
    /// Walks from the path up through each ancestor and throws if any existing one is a reparse
    /// point, so a copy can't be redirected through a link or junction. Path.GetDirectoryName
    /// returns null above the root, which ends the loop.
    /// </summary>
    private static void NoLinks(string path)
    {
        for (
            var value = Path.GetFullPath(path);
            value is not null;
            value = Path.GetDirectoryName(value)
        )
        {
            if (
                (
                    File.Exists(value)
                    || Directory.Exists(value)
                )
                && 
                (
                    File.GetAttributes(value)
                    & FileAttributes.ReparsePoint
                ) != 0
            )
            {
                throw new IOException(
                    "Redirected village path rejected."
                );
            }
        }
    }

    /// <summary>
    /// Guard called before each write phase; throws while any matching game process is counted.
    /// </summary>
    private static void Stopped()
    {
        if (VillageGameProcess.RunningCount() != 0)
        {
            throw new IOException(
                "Close the game before updating village walking."
            );
        }
    }

    /// <summary>
    /// Throws unless every asset is in an accepted state: an existing backup must have the original
    /// size and hash, an existing target must have the expected size and the original or patched
    /// hash, and a patched target must have a backup. With requireFiles false, missing targets are
    /// skipped.
    /// </summary>
    private static void Validate(
        string root,
        bool requireFiles
    )
    {
        foreach (var file in Files)
        {
            var target = Target(root, file.Path);
            var backup = Target(
                root,
                file.Path + Suffix
            );
            var hasBackup = File.Exists(backup);
            if (hasBackup)
            {
                var size = new FileInfo(backup).Length;
                if (
                    size != file.Size
                    || Hash(backup) != file.Before
                )
                {
                    throw new IOException(
                        "Village recovery changed; preserved: "
                        + file.Path
                    );
                }
            }

            if (!File.Exists(target))
            {
                if (requireFiles)
                {
                    throw new IOException(
                        "Missing village resource: "
                        + file.Path
                    );
                }

                continue;
            }

            var hash = Hash(target);
            if (
                new FileInfo(target).Length != file.Size
                || hash != file.Before
                    && hash != file.After
            )
            {
                throw new IOException(
                    "Unknown village resource; preserved: "
                    + file.Path
                );
            }

            if (
                hash == file.After
                && !hasBackup
            )
            {
                throw new IOException(
                    "Missing village recovery: "
                    + file.Path
                );
            }
        }
    }

    /// <summary>
    /// True only when every target exists and hashes to its patched value; Validate runs first, so
    /// an inconsistent state throws instead of returning false.
    /// </summary>
    internal static bool Ready(string root)
    {
        Validate(root, false);
        return Files.All(
            file => File.Exists(
                Target(root, file.Path)
            ) && Hash(
                Target(root, file.Path)
            ) == file.After
        );
    }

    /// <summary>
    /// Copies source to destination only if the source hashes to expected. The data goes to a
    /// uniquely named pending file, is flushed to disk, is hashed again and is then moved over the
    /// destination, so the destination is replaced only by a verified copy.
    /// </summary>
    private static void CopyKnown(
        string source,
        string destination,
        string expected
    )
    {
        NoLinks(source);
        NoLinks(destination);
        if (Hash(source) != expected)
        {
            throw new IOException(
                "Village source changed."
            );
        }

        var temporary = destination
            + ".walking-pending-"
            + Guid.NewGuid().ToString("N");
        try
        {
            using (
                var input = File.OpenRead(source)
            )
            using (
                var output =
                    new FileStream(
                        temporary,
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.None
                    )
            )
            {
                input.CopyTo(output);
                output.Flush(true);
            }

            if (Hash(temporary) != expected)
            {
                throw new IOException(
                    "Village recovery copy mismatch."
                );
            }

            File.Move(
                temporary,
                destination,
                true
            );
        }
        finally
        {
            // Runs whether or not the move happened; after a successful move the pending name no
            // longer exists, so only a leftover from a failed copy is deleted.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// Undoes the patch: each target that is currently in its patched state gets its verified
    /// backup copied back, and the backups stay in place. When nothing is patched it returns before
    /// the process check.
    /// </summary>
    internal static void RestoreForPipeline(
        string root
    )
    {
        Validate(root, false);
        var changed = Files.Where(
            file => File.Exists(
                Target(root, file.Path)
            ) && Hash(
                Target(root, file.Path)
            ) == file.After
        ).ToArray();
        if (changed.Length == 0)
        {
            return;
        }

        Stopped();
        foreach (var file in changed)
        {
            CopyKnown(
                Target(
                    root,
                    file.Path + Suffix
                ),
                Target(root, file.Path),
                file.Before
            );
        }
    }

    internal static void Apply(
        string root,
        IProgress<string>? progress = null
    )
    {
        // With requireFiles true, every target exists and holds the original or patched content,
        // so the hashing below never opens a missing file.
        Validate(root, true);
        if (Ready(root))
        {
            return;
        }

        Stopped();
        // Space estimate: each unpatched target needs one size for its pending patched copy, plus
        // another if its backup must still be written, plus a 16 MiB margin. E.g. a 10 MB original
        // with no backup needs 20 MB plus 16 MiB.
        long needed = Files.Where(
            file => Hash(
                Target(root, file.Path)
            ) == file.Before
        ).Sum(
            file => file.Size
                + (File.Exists(
                    Target(
                        root,
                        file.Path + Suffix
                    )
                ) ? 0L : file.Size)
        ) + 16L * 1024 * 1024;
        var drive = new DriveInfo(
            Path.GetPathRoot(
                Path.GetFullPath(root)
            )!
        );
        if (drive.AvailableFreeSpace < needed)
        {
            throw new IOException(
                "Free space to keep village walking recovery."
            );
        }

        // Records only the assets whose target was actually replaced, so the catch block knows
        // which ones to restore.
        var written = new List<Asset>();
        try
        {
            // The first pass only makes sure each unpatched target has a backup matching the
            // original; no target is changed yet.
            foreach (var file in Files)
            {
                var target = Target(root, file.Path);
                if (Hash(target) == file.After)
                {
                    continue;
                }

                var backup = Target(
                    root,
                    file.Path + Suffix
                );
                // An existing backup was already checked against Before; a new one is written and
                // verified under a pending name first, so a failed copy never takes its final name.
                if (!File.Exists(backup))
                {
                    CopyKnown(
                        target,
                        backup,
                        file.Before
                    );
                }

                if (
                    Hash(backup) != file.Before
                    || Hash(target) != file.Before
                )
                {
                    throw new IOException(
                        "Village resource changed during preparation."
                    );
                }
            }

            // Checked again after the backups exist, so every unpatched target has a verified
            // backup before any target is patched.
            Validate(root, true);
            foreach (var file in Files)
            {
                var target = Target(root, file.Path);
                if (Hash(target) == file.After)
                {
                    continue;
                }

                // The whole file is edited in memory: each change must find its expected Before
                // byte inside the buffer, and the full result must hash to After before anything
                // reaches the disk.
                var bytes = File.ReadAllBytes(target);
                foreach (var change in file.Changes)
                {
                    if (change.Offset < 0
                        || change.Offset >= bytes.Length
                        || bytes[change.Offset]
                            != change.Before)
                    {
                        throw new IOException(
                            "Village patch source mismatch."
                        );
                    }

                    bytes[change.Offset] =
                        change.After;
                }

                var replacementHash = Convert
                    .ToHexString(
                        SHA256.HashData(bytes)
                    )
                    .ToLowerInvariant();
                if (replacementHash != file.After)
                {
                    throw new IOException(
                        "Village patch result mismatch."
                    );
                }

                var replacement = target
                    + ".walking-pending-"
                    + Guid.NewGuid().ToString("N");
                try
                {
                    using (
                        var stream =
                            new FileStream(
                                replacement,
                                FileMode.CreateNew,
                                FileAccess.Write,
                                FileShare.None
                            )
                    )
                    {
                        stream.Write(bytes);
                        stream.Flush(true);
                    }

                    // The target is hashed again right before the move so a file changed since
                    // validation is not overwritten, and Stopped runs again in case the game
                    // started during the hashing.
                    if (
                        Hash(replacement) != file.After
                        || Hash(target) != file.Before
                    )
                    {
                        throw new IOException(
                            "Village target changed during installation."
                        );
                    }

                    Stopped();
                    File.Move(
                        replacement,
                        target,
                        true
                    );
                    // Added only after the move succeeds; a failure before that leaves this target
                    // unchanged.
                    written.Add(file);
                }
                finally
                {
                    if (File.Exists(replacement))
                    {
                        File.Delete(replacement);
                    }
                }
            }

            // Final check that every file now hashes to its patched value.
            if (!Ready(root))
            {
                throw new IOException(
                    "Village walking update incomplete."
                );
            }
        }
        catch
        {
            // Restores replaced files in reverse order from their backups, skipping any target
            // that no longer hashes to the patched value, then rethrows the original exception.
            foreach (var file in written.AsEnumerable().Reverse())
            {
                if (Hash(
                    Target(root, file.Path)
                ) == file.After)
                {
                    CopyKnown(
                        Target(
                            root,
                            file.Path + Suffix
                        ),
                        Target(
                            root,
                            file.Path
                        ),
                        file.Before
                    );
                }
            }

            throw;
        }

        // Reported only on success, after Ready has confirmed every file.
        progress?.Report(
            "Village walking and animation updated."
        );
    }
}
