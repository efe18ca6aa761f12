/*
 * Tests the walking fix and native load against their data tables, rewritten to name small random
 * files in a temp root. Each Use helper replaces every row, so no real game file is named, and
 * returns each file's original and patched bytes for the checks. Written records path and write
 * time, so a repeated Apply that rewrites anything is seen even when the bytes match.
 */
using System.Security.Cryptography;

namespace ObdaVik.Launcher.Tests;

/// <summary>
/// The real tables name game files that cannot be had here, so each test puts entries for small
/// files it makes into every row, and the real rows are put back afterwards.
/// </summary>
[Collection(TavernTable.Name)]
public sealed class TavernTests : IDisposable
{
    /// <summary>
    /// Copies of the real rows are taken before any test changes the shared arrays; Dispose writes
    /// them back into the same arrays.
    /// </summary>
    private readonly TavernWalkingFix.Asset[] _walking = TavernWalkingData.Files.ToArray();
    private readonly TavernNativeLoad.Asset[] _native = TavernNativeLoadData.Files.ToArray();
    private readonly TempRoot _root = new();

    public void Dispose()
    {
        _walking.CopyTo(TavernWalkingData.Files, 0);
        _native.CopyTo(TavernNativeLoadData.Files, 0);
        _root.Dispose();
    }

    private (string Path, byte[] Before, byte[] After)[] UseWalkingTable()
    {
        var files = new (string, byte[], byte[])[TavernWalkingData.Files.Length];
        for (var i = 0; i < files.Length; i++)
        {
            var before = RandomNumberGenerator.GetBytes(64);
            var after = (byte[])before.Clone();
            // Only byte 7 differs, matching the single Change recorded in the row; the row stores
            // SHA-256 hashes, not the bytes.
            after[7] ^= 0xFF;
            files[i] = (_root.Write($"system/walk{i}.u", before), before, after);
            TavernWalkingData.Files[i] = new($"system/walk{i}.u", 64, TempRoot.Hex(before), TempRoot.Hex(after),
                [new TavernWalkingFix.Change(7, before[7], after[7])]);
        }
        return files;
    }

    private (string Path, byte[] Before, byte[] After)[] UseNativeTable(bool compact)
    {
        var files = new (string, byte[], byte[])[TavernNativeLoadData.Files.Length];
        for (var i = 0; i < files.Length; i++)
        {
            // Native rows name a 48-byte original and an unrelated 16-byte compact form. With
            // compact true the file holds the compact bytes and the recovery copy holds the
            // original; otherwise the file holds the original with no recovery copy.
            var (before, after) = (RandomNumberGenerator.GetBytes(48), RandomNumberGenerator.GetBytes(16));
            var path = _root.Write($"Animations/npc{i}.ukx", compact ? after : before);
            if (compact) File.WriteAllBytes(path + TavernNativeLoad.Suffix, before);
            files[i] = (path, before, after);
            TavernNativeLoadData.Files[i] = new($"Animations/npc{i}.ukx", 48, 16, TempRoot.Hex(before),
                TempRoot.Hex(after), null);
        }
        return files;
    }

    private string[] Written() => Directory.EnumerateFiles(_root.Path, "*", SearchOption.AllDirectories)
        .Order().Select(path => $"{path} {File.GetLastWriteTimeUtc(path):O}").ToArray();

    [Fact]
    public void Walking_fix_patches_once_and_restores_the_originals()
    {
        var files = UseWalkingTable();

        TavernWalkingFix.Apply(_root.Path);

        Assert.All(files, file => Assert.Equal(file.After, File.ReadAllBytes(file.Path)));
        Assert.All(files, file => Assert.Equal(file.Before, File.ReadAllBytes(file.Path + TavernWalkingFix.Suffix)));
        var written = Written();
        // A second Apply must find everything patched and write nothing.
        TavernWalkingFix.Apply(_root.Path);
        Assert.Equal(written, Written());
        TavernWalkingFix.RestoreForPipeline(_root.Path);
        Assert.All(files, file => Assert.Equal(file.Before, File.ReadAllBytes(file.Path)));
    }

    [Fact]
    public void Walking_fix_refuses_unknown_content_and_a_patch_without_recovery()
    {
        var files = UseWalkingTable();
        File.WriteAllBytes(files[0].Path, [1, 2, 3]);

        Assert.StartsWith("Unknown village resource; preserved",
            Assert.Throws<IOException>(() => TavernWalkingFix.Apply(_root.Path)).Message);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(files[0].Path));

        // files[0] now holds patched bytes with no recovery copy beside it, so restoring must stop
        // and keep them.
        File.WriteAllBytes(files[0].Path, files[0].After);
        Assert.StartsWith("Missing village recovery",
            Assert.Throws<IOException>(() => TavernWalkingFix.RestoreForPipeline(_root.Path)).Message);
        Assert.Equal(files[0].After, File.ReadAllBytes(files[0].Path));
    }

    [Fact]
    public void Native_load_restores_compact_files_from_their_recovery_copies()
    {
        var files = UseNativeTable(compact: true);

        TavernNativeLoad.RestoreForPipeline(_root.Path);

        Assert.All(files, file => Assert.Equal(file.Before, File.ReadAllBytes(file.Path)));
    }

    [Fact]
    public void Native_load_stops_at_the_missing_patch_and_keeps_the_originals()
    {
        var files = UseNativeTable(compact: false);
        var written = Written();

        // Apply stops with this message, and the unchanged write times show it changed no file
        // first.
        Assert.Equal("Missing tavern load patch.",
            Assert.Throws<IOException>(() => TavernNativeLoad.Apply(_root.Path)).Message);

        Assert.Equal(written, Written());
    }
}
