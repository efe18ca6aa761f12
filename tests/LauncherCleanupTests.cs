/*
 * Builds a client of two-byte files, half of them leftovers and half files that must survive, and
 * runs cleanup in preview, delete and blocked modes against a manifest that manages only
 * HydraTown32327.u.
 */
namespace ObdaVik.Launcher.Tests;

public sealed class LauncherCleanupTests
{
    /// <summary>
    /// The third entry carries both ".before-" and a pending marker, and the marker makes it a
    /// leftover.
    /// </summary>
    private static readonly string[] Leftovers =
    [
        $"{UpdateService.DownloadFolder}/0a1b.part",
        "system/HydraTown32327.u.walking-pending-0f",
        "system/HydraTown32327.u.before-tavern-walking-v1.walking-pending-1e",
        ".tavern-load-stage-1c/Animations/HydraTavern_LineageNPCs2.ukx",
        "DalviRel.exe.next",
    ];

    /// <summary>
    /// The last entry survives in the download folder only because the tests pass it as the
    /// launcher path.
    /// </summary>
    private static readonly string[] Kept =
    [
        "system/HydraTown32327.u",
        "system/HydraTown32327.u.before-tavern-walking-v1",
        ".launcher-maintenance.lock",
        ".appearance-catalogue-choice.json",
        $"{UpdateService.DownloadFolder}/DalviRel.exe",
    ];

    private static TempRoot Client()
    {
        var root = new TempRoot();
        foreach (var path in Leftovers.Concat(Kept)) root.Write(path, [1, 2]);
        return root;
    }

    private static UpdatePlan Plan(params PatchFile[] required) =>
        new(new PatchManifest { Files = [new() { Path = "system/HydraTown32327.u" }] }, required);

    [Fact]
    public void Preview_lists_the_leftovers_and_keeps_them()
    {
        using var root = Client();

        var result = LauncherCleanup.Run(root.Path, Plan(), null, root[Kept[4]], previewOnly: true);

        // Item paths use the platform separator, so the expected ones are converted; both sides
        // are ordered so listing order does not matter.
        Assert.Equal(Leftovers.Select(path => path.Replace('/', Path.DirectorySeparatorChar)).Order(),
            result.Items.Select(item => item.Path).Order());
        // Five two-byte leftovers give 10 bytes.
        Assert.Equal(2 * Leftovers.Length, result.Bytes);
        Assert.Null(result.Skipped);
        Assert.All(Leftovers, path => Assert.True(File.Exists(root[path])));
    }

    [Fact]
    public void Run_deletes_the_leftovers_and_keeps_managed_files_and_recovery_copies()
    {
        using var root = Client();

        LauncherCleanup.Run(root.Path, Plan(), null, root[Kept[4]], previewOnly: false);

        Assert.All(Leftovers, path => Assert.False(File.Exists(root[path]), path));
        // The stage folder loses its only file, so its emptied tree is removed too.
        Assert.False(Directory.Exists(root[".tavern-load-stage-1c"]));
        Assert.All(Kept, path => Assert.True(File.Exists(root[path]), path));
    }

    [Fact]
    public void Nothing_is_listed_while_a_file_is_still_required()
    {
        using var root = Client();

        // One required file makes Run return before listing, so nothing is deleted even with
        // previewOnly false.
        var result = LauncherCleanup.Run(root.Path, Plan(new PatchFile { Path = "a.bin" }), null, null, previewOnly: false);

        Assert.NotNull(result.Skipped);
        Assert.Empty(result.Items);
        Assert.All(Leftovers, path => Assert.True(File.Exists(root[path])));
    }
}
