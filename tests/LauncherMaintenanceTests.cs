/*
 * Checks that Acquire holds a root exclusively until disposed, with a second hold failing with
 * IOException, and that SafePath accepts only paths beneath the root that pass through no symbolic
 * link.
 */
namespace ObdaVik.Launcher.Tests;

public sealed class LauncherMaintenanceTests
{
    [Fact]
    public void Acquire_holds_the_root_until_disposed()
    {
        using var root = new TempRoot();
        var first = LauncherMaintenance.Acquire(root.Path);
        Assert.Throws<IOException>(() => LauncherMaintenance.Acquire(root.Path));
        first.Dispose();
        LauncherMaintenance.Acquire(root.Path).Dispose();
    }

    [Fact]
    public void SafePath_refuses_paths_outside_root_and_through_links()
    {
        using var root = new TempRoot();
        var client = root.Write("game/system/l2.ini", [1]);
        var game = root["game"];
        Directory.CreateDirectory(root["elsewhere"]);
        Directory.CreateSymbolicLink(root["game/linked"], root["elsewhere"]);

        Assert.True(LauncherMaintenance.SafePath(game, client));
        Assert.False(LauncherMaintenance.SafePath(game, root["outside.txt"]));
        // "game2" starts with the text "game" but is a sibling folder, so a plain prefix test is
        // not enough.
        Assert.False(LauncherMaintenance.SafePath(game, root["game2/system/l2.ini"]));
        Assert.False(LauncherMaintenance.SafePath(game, root["game/linked/file.txt"]));
    }
}
