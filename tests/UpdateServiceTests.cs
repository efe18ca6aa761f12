/*
 * Drives UpdateService against TestServer and a temp root through checking, planning, applying and
 * client installation. Manifests are built in code: the signature tests show unsigned or wrongly
 * signed ones refused, while planning and applying take manifests directly. The server's request
 * count and recorded ranges show what was actually fetched.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace ObdaVik.Launcher.Tests;

public sealed class UpdateServiceTests
{
    /// <summary>
    /// Convert.ToHexString gives uppercase hex, unlike TempRoot.Hex.
    /// </summary>
    private static PatchFile Entry(string path, byte[] bytes) =>
        new() { Path = path, Size = bytes.Length, Sha256 = Convert.ToHexString(SHA256.HashData(bytes)) };

    [Fact]
    public async Task Checks_refuse_unsigned_and_altered_manifests_after_trying_the_next_url()
    {
        using var server = new TestServer();
        using var root = new TempRoot();
        using var service = new UpdateService(root.Path);
        var manifest = new PatchManifest { Version = "2", BaseUrl = server.Url, Files = [Entry("a.bin", [1])] };
        server.Files["unsigned.json"] = JsonSerializer.SerializeToUtf8Bytes(manifest);
        // A signature is now present but does not verify, which must also be refused.
        manifest.Signature = Convert.ToBase64String(new byte[384]);
        server.Files["altered.json"] = JsonSerializer.SerializeToUtf8Bytes(manifest);
        server.Files["client.json"] = JsonSerializer.SerializeToUtf8Bytes(new ClientManifest());

        // The missing URL answers 404, so the next URL is tried; two requests prove the fallback,
        // and the unsigned manifest gives CryptographicException rather than an I/O error.
        await Assert.ThrowsAsync<CryptographicException>(
            () => service.CheckAsync([server.Url + "missing.json", server.Url + "unsigned.json"], null));
        Assert.Equal(2, server.Requests);
        await Assert.ThrowsAsync<CryptographicException>(() => service.CheckAsync([server.Url + "altered.json"], null));
        await Assert.ThrowsAsync<CryptographicException>(() => service.CheckClientAsync([server.Url + "client.json"], null));
        // With no client URLs there is nothing to check, and the result is null.
        Assert.Null(await service.CheckClientAsync([], null));
        // When every URL fails, the error is an IOException.
        await Assert.ThrowsAsync<IOException>(() => service.CheckAsync([server.Url + "missing.json"], null));
    }

    [Fact]
    public async Task Plans_list_missing_and_changed_files_only()
    {
        using var root = new TempRoot();
        using var service = new UpdateService(root.Path);
        root.Write("intact.bin", [1, 2, 3]);
        root.Write("changed.bin", [9, 9]);
        var intact = Entry("intact.bin", [1, 2, 3]);
        // A lowercase hash still matches, so hash case does not make a file count as changed.
        intact.Sha256 = intact.Sha256.ToLowerInvariant();
        var manifest = new PatchManifest { Files = [intact, Entry("changed.bin", [4, 5]), Entry("missing.bin", [6])] };

        var plan = await service.PlanAsync(manifest, false, null);

        // intact.bin matches by hash and is left out; changed.bin differs in content and
        // missing.bin is absent.
        Assert.Equal(["changed.bin", "missing.bin"], plan.RequiredFiles.Select(file => file.Path));
        // The client entries carry only sizes; intact.bin exists with three bytes, so only
        // missing.bin is listed.
        var client = service.PlanClient(new ClientManifest
        {
            Files = [new() { Path = "intact.bin", Size = 3 }, new() { Path = "missing.bin", Size = 1 }]
        });
        Assert.True(client.Required);
        Assert.Equal("missing.bin", Assert.Single(client.MissingFiles).Path);
        // A path climbing out of the root is refused while planning.
        Assert.Throws<InvalidDataException>(() => service.PlanClient(new ClientManifest
        {
            Files = [new() { Path = "../outside.bin", Size = 1 }]
        }));
    }

    [Fact]
    public async Task Apply_installs_from_a_mirror_resuming_a_partial_file_and_stages_the_launcher()
    {
        using var server = new TestServer();
        using var root = new TempRoot();
        using var service = new UpdateService(root.Path);
        var data = RandomNumberGenerator.GetBytes(200_000);
        byte[] launcher = [7, 7, 7];
        server.Files["mirror/x.bin"] = data;
        server.Files["files/DalviRel.exe"] = launcher;
        root.Write("DalviRel.exe", [1]);
        var entry = Entry("game/data/x.bin", data);
        // The base URL has no copy of x.bin, so the bytes can only come from this mirror.
        entry.Mirrors = [server.Url + "mirror/x.bin"];
        // A partial download named by the lowercase hash holds the first 1000 bytes, so the fetch
        // must resume with the range "bytes=1000-".
        root.Write($"{UpdateService.DownloadFolder}/{entry.Sha256.ToLowerInvariant()}.part", data[..1000]);
        // The base URL lacks a trailing slash, yet the launcher is served from
        // "files/DalviRel.exe".
        var manifest = new PatchManifest { BaseUrl = server.Url + "files", Files = [entry, Entry("DalviRel.exe", launcher)] };

        var result = await service.ApplyAsync(await service.PlanAsync(manifest, false, null), null);

        Assert.Equal(data, File.ReadAllBytes(root["game/data/x.bin"]));
        Assert.Equal(["bytes=1000-"], server.Ranges);
        Assert.True(result.RestartRequired);
        // The running launcher is left in place; the new one is only staged under the root, apart
        // from the self-update copy names.
        Assert.Equal([1], File.ReadAllBytes(root["DalviRel.exe"]));
        Assert.Equal(root["DalviRel.exe"], result.LauncherTargetPath);
        Assert.Equal(launcher, File.ReadAllBytes(result.StagedLauncherPath!));
        Assert.True(LauncherMaintenance.SafePath(root.Path, result.StagedLauncherPath!));
        Assert.DoesNotContain(result.StagedLauncherPath, new[] { root["DalviRel.exe.next"], root["DalviRel.exe.previous"] });
        // The launcher is listed again because staging did not install it.
        Assert.Equal(["DalviRel.exe"], (await service.PlanAsync(manifest, false, null)).RequiredFiles.Select(file => file.Path));
    }

    [Fact]
    public async Task Apply_keeps_the_old_file_when_the_download_does_not_match()
    {
        using var server = new TestServer();
        using var root = new TempRoot();
        using var service = new UpdateService(root.Path);
        // The server sends bytes that do not match the manifest hash.
        server.Files["a.bin"] = [6, 6, 6];
        root.Write("a.bin", [1]);
        var manifest = new PatchManifest { BaseUrl = server.Url, Files = [Entry("a.bin", [5, 5, 5])] };

        await Assert.ThrowsAsync<IOException>(async () =>
            await service.ApplyAsync(await service.PlanAsync(manifest, false, null), null));

        // The failed download leaves the old one-byte file untouched.
        Assert.Equal([1], File.ReadAllBytes(root["a.bin"]));
    }

    [Fact]
    public async Task Install_extracts_the_client_and_reuses_a_verified_archive()
    {
        using var server = new TestServer();
        using var root = new TempRoot();
        using var service = new UpdateService(root.Path);
        var manifest = ServedClient(server, ("system/l2.exe", [1, 2]), ("system/l2.ini", [3]));
        var plan = service.PlanClient(manifest);
        Assert.True(plan.Required);

        await service.InstallClientAsync(plan, null);

        // After installing, the files are present and the client is no longer required.
        Assert.False(service.PlanClient(manifest).Required);
        var statuses = new List<string>();
        // The earlier plan still calls for installing, but the archive already on disk verifies,
        // so no second request is made and the status reports it as recovered.
        await service.InstallClientAsync(plan, new CallbackProgress<UpdateProgress>(value => statuses.Add(value.Status)));
        Assert.Equal(1, server.Requests);
        Assert.Contains("Archivo recuperado: client.zip", statuses);
    }

    [Fact]
    public async Task Install_refuses_archive_entries_outside_the_client()
    {
        using var server = new TestServer();
        using var root = new TempRoot();
        using var service = new UpdateService(root["client"]);
        // The archive entry climbs out of the client folder while the manifest names a harmless
        // path; the service root is root/client, so an escape would land at root/outside.txt.
        var manifest = ServedClient(server, ("../outside.txt", [1]));
        manifest.Files[0].Path = "outside.txt";

        await Assert.ThrowsAsync<InvalidDataException>(() => service.InstallClientAsync(service.PlanClient(manifest), null));

        Assert.False(File.Exists(root["outside.txt"]));
    }

    [Fact]
    public async Task Pause_holds_a_download_until_resume_and_the_limit_bounds_its_rate()
    {
        using var server = new TestServer();
        using var root = new TempRoot();
        using var service = new UpdateService(root.Path);
        var data = RandomNumberGenerator.GetBytes(50_000);
        server.Files["a.bin"] = data;
        var manifest = new PatchManifest { BaseUrl = server.Url, Files = [Entry("a.bin", data)] };

        // Pausing before the start makes the apply wait; half a second later it must still be
        // running.
        service.Pause();
        var paused = service.ApplyAsync(await service.PlanAsync(manifest, false, null), null);
        await Task.Delay(500);
        Assert.False(paused.IsCompleted);
        service.Resume();
        await paused;
        Assert.Equal(data, File.ReadAllBytes(root["a.bin"]));

        File.Delete(root["a.bin"]);
        // 50,000 bytes at 100,000 bytes per second must take at least half a second.
        service.DownloadLimitBytesPerSecond = 100_000;
        var clock = Stopwatch.StartNew();
        await service.ApplyAsync(await service.PlanAsync(manifest, false, null), null);
        Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(0.5), clock.Elapsed.ToString());
    }

    /// <summary>Serves the entries as client.zip and describes them in a client manifest.</summary>
    private static ClientManifest ServedClient(TestServer server, params (string Name, byte[] Bytes)[] entries)
    {
        using var stream = new MemoryStream();
        // The archive is disposed before ToArray so its central directory is written, and each
        // entry stream is closed after its bytes.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            foreach (var (name, bytes) in entries)
                using (var entry = zip.CreateEntry(name).Open())
                    entry.Write(bytes);
        // The chained assignment serves the archive and keeps its bytes for the size and hash.
        var archive = server.Files["client.zip"] = stream.ToArray();
        return new ClientManifest
        {
            Archives = [new() { FileName = "client.zip", Size = archive.Length, Sha256 = TempRoot.Hex(archive), Urls = [server.Url + "client.zip"] }],
            Files = entries.Select(entry => new ClientFile { Path = entry.Name, Size = entry.Bytes.Length }).ToList()
        };
    }
}
