/*
 * Runs the launcher's entry point in-process in headless mode, and a staged copy of the build as a
 * child process, checking exit codes, error text and that the client is left as it was. The
 * TavernTable collection keeps these from running beside tests that swap the tavern tables the
 * launcher reads. Config loading is checked for defaults and for dropping blank and repeated URLs.
 */
using System.Diagnostics;
using System.Text.Json;

namespace ObdaVik.Launcher.Tests;

[Collection(TavernTable.Name)]
public sealed class ProgramTests
{
    private static (int Code, string Error) Headless(string root, string manifestUrl)
    {
        using var settings = new TempRoot();
        // The config sits in its own temp folder, so it never shows up in the client's snapshot.
        var config = settings.Write("launcher-config.json", JsonSerializer.SerializeToUtf8Bytes(
            new LauncherConfig { ManifestUrl = manifestUrl, ClientManifestUrl = "" }));
        var error = new StringWriter();
        var previous = Console.Error;
        // Error output is captured, and the finally block restores the previous writer even if the
        // entry point throws.
        Console.SetError(error);
        try
        {
            string[] args = ["--headless", "--root", root, "--config", config];
            // Invoke takes the parameter list, so [args] passes the string array as the single
            // argument of the entry point, whose result is unboxed to the exit code.
            return ((int)typeof(Program).Assembly.EntryPoint!.Invoke(null, [args])!, error.ToString());
        }
        finally { Console.SetError(previous); }
    }

    /// <summary>Every file and its hash, leaving out the maintenance lock that each run takes.</summary>
    private static string[] Snapshot(string root) => Directory
        .EnumerateFiles(root, "*", SearchOption.AllDirectories)
        .Where(path => Path.GetFileName(path) != ".launcher-maintenance.lock")
        .Order().Select(path => path + " " + TempRoot.Hex(File.ReadAllBytes(path))).ToArray();

    [Fact]
    public void Headless_run_stops_at_an_unsigned_manifest_and_leaves_the_client_as_it_was()
    {
        using var server = new TestServer();
        using var root = TempRoot.StandInClient();
        // The manifest carries no Signature, so the run must stop at verification.
        server.Files["manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(new PatchManifest
        {
            Version = "2", BaseUrl = server.Url,
            Files = [new() { Path = "system/Chargrp.dat", Size = 1, Sha256 = new string('0', 64) }]
        });
        var before = Snapshot(root.Path);

        var (code, error) = Headless(root.Path, server.Url + "manifest.json");

        Assert.Equal(1, code);
        Assert.Contains("La firma del manifiesto no es valida.", error);
        // File names and hashes must match the earlier snapshot exactly.
        Assert.Equal(before, Snapshot(root.Path));
    }

    [Fact]
    public void Headless_run_preserves_an_unknown_village_resource_before_any_request()
    {
        using var server = new TestServer();
        using var root = new TempRoot();
        root.Write("system/HydraTown32327.u", [1, 2, 3]);

        var (code, error) = Headless(root.Path, server.Url + "manifest.json");

        Assert.Equal(1, code);
        Assert.Contains("Unknown village resource; preserved", error);
        // No request shows the unknown file was found before any manifest was fetched.
        Assert.Equal(0, server.Requests);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(root["system/HydraTown32327.u"]));
    }

    [Fact]
    public void Complete_self_update_replaces_the_launcher_only_with_the_expected_copy()
    {
        using var root = new TempRoot();
        Directory.CreateDirectory(root["stage"]);
        // The test build itself becomes the staged launcher that completes the update.
        foreach (var name in new[] { "DalviRel", "DalviRel.dll", "DalviRel.runtimeconfig.json", "DalviRel.deps.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, name), root["stage/" + name]);
        var staged = File.ReadAllBytes(root["stage/DalviRel"]);
        root.Write("DalviRel.exe", [1]);

        // A wrong expected hash gives exit code 1 and leaves the target as it was.
        Assert.Equal(1, CompleteSelfUpdate(root, new string('0', 64)));
        Assert.Equal([1], File.ReadAllBytes(root["DalviRel.exe"]));

        // The matching hash replaces the target, keeps the old bytes as .previous and logs
        // success.
        Assert.Equal(0, CompleteSelfUpdate(root, TempRoot.Hex(staged)));
        Assert.Equal(staged, File.ReadAllBytes(root["DalviRel.exe"]));
        Assert.Equal([1], File.ReadAllBytes(root["DalviRel.exe.previous"]));
        Assert.Contains(" OK ", File.ReadAllText(root["launcher-self-update.log"]));
    }

    /// <summary>The parent id names no process, as when the launcher has already exited.</summary>
    private static int CompleteSelfUpdate(TempRoot root, string sha256)
    {
        // --no-relaunch keeps the child from starting the replaced launcher after it finishes.
        using var process = Process.Start(new ProcessStartInfo(root["stage/DalviRel"],
        [
            "--complete-self-update", "--target", root["DalviRel.exe"], "--parent-pid", int.MaxValue.ToString(),
            "--expected-sha256", sha256, "--no-relaunch"
        ]))!;
        process.WaitForExit();
        return process.ExitCode;
    }

    [Fact]
    public void Config_gives_defaults_when_missing_and_drops_blank_and_repeated_urls()
    {
        using var root = new TempRoot();
        Assert.Equal(new LauncherConfig().ManifestUrls(), LauncherConfig.Load(root["missing.json"]).ManifestUrls());

        // The fallback differs only in case and is dropped as a repeat; the blank client URL is
        // dropped, leaving its fallback.
        var config = LauncherConfig.Load(root.Write("launcher-config.json",
            """{"manifestUrl":"http://h/m.json","fallbackManifestUrl":"HTTP://H/M.JSON","clientManifestUrl":" ","fallbackClientManifestUrl":"http://h/c.json"}"""u8.ToArray()));

        Assert.Equal(["http://h/m.json"], config.ManifestUrls());
        Assert.Equal(["http://h/c.json"], config.ClientManifestUrls());
    }
}
