using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ObdaVik.Launcher;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Handled before root and config are read, so the staged copy finishing a self-update
        // never loads the launcher config.
        if (args.Contains("--complete-self-update", StringComparer.OrdinalIgnoreCase))
            return SelfUpdater.Complete(args);

        var root = GetArgument(args, "--root") ?? AppContext.BaseDirectory;
        var config = LauncherConfig.Load(GetArgument(args, "--config")
            ?? Path.Combine(root, "launcher-config.json"));
        if (args.Contains("--headless", StringComparer.OrdinalIgnoreCase))
            return RunHeadlessAsync(root, config, args).GetAwaiter().GetResult();

#if WINDOWS
        var application = new System.Windows.Application
        {
            ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose
        };
        var form = new MainForm(Path.GetFullPath(root), config);
        return application.Run(form);
#else
        Console.Error.WriteLine("La ventana del launcher necesita Windows; usa --headless.");
        return 1;
#endif
    }

    private static async Task<int> RunHeadlessAsync(string clientRoot, LauncherConfig config, string[] args)
    {
        try
        {
            // The lock is held only while restoring, and is released before any download starts.
            using (LauncherMaintenance.Acquire(clientRoot))
            {
                TavernNativeLoad.RestoreForPipeline(clientRoot);
                TavernWalkingFix.RestoreForPipeline(clientRoot);
            }
            using var service = new UpdateService(clientRoot);
            // The value is in KiB/s, e.g. 512 gives 524288 bytes/s. A missing, unparsable or
            // non-positive value leaves the limit unset.
            if (long.TryParse(GetArgument(args, "--limit-kbps"), out var limit) && limit > 0)
            {
                service.DownloadLimitBytesPerSecond = limit * 1024;
                Console.WriteLine($"DOWNLOAD_LIMIT_KBPS={limit}");
            }
            var progress = new CallbackProgress<UpdateProgress>(value => Console.WriteLine(
                $"{value.Percent:D3} {value.Status}{(string.IsNullOrWhiteSpace(value.Detail) ? "" : " | " + value.Detail)}"));
            var clientPlan = await service.CheckClientAsync(
                config.ClientManifestUrls(), progress, CancellationToken.None);
            if (clientPlan is not null)
            {
                Console.WriteLine("CLIENT_VERSION=" + clientPlan.Manifest.Version);
                Console.WriteLine($"CLIENT_MISSING={clientPlan.MissingFiles.Count}");
                if (clientPlan.Required && args.Contains("--apply", StringComparer.OrdinalIgnoreCase))
                {
                    // Started before the install so Pause and Resume run while it downloads. It is
                    // awaited afterwards so its delays finish before the next step.
                    var clientPauseProbe = StartPauseProbeAsync(service, args);
                    await service.InstallClientAsync(clientPlan, progress, CancellationToken.None);
                    await clientPauseProbe;
                    Console.WriteLine("CLIENT_INSTALLED=1");
                    // As in MainForm, the installed client no longer counts as required, so the
                    // cleanup after the update is not skipped for it.
                    clientPlan = new ClientBootstrapPlan(clientPlan.Manifest, Array.Empty<ClientFile>());
                }
                else if (clientPlan.Required)
                {
                    // Exit codes: 0 up to date, 1 exception, 2 files still required without
                    // --apply, 3 still required after applying, 4 self-update staged, 5 client
                    // required without --apply.
                    return 5;
                }
            }
            var plan = await service.CheckAsync(
                config.ManifestUrls(), progress, CancellationToken.None);
            Console.WriteLine("VERSION=" + plan.Manifest.Version);
            Console.WriteLine($"REQUIRED={plan.RequiredFiles.Count}");
            if (args.Contains("--apply", StringComparer.OrdinalIgnoreCase))
            {
                var pauseProbe = StartPauseProbeAsync(service, args);
                var result = await service.ApplyAsync(plan, progress, CancellationToken.None);
                await pauseProbe;
                if (result.RestartRequired)
                {
                    Console.WriteLine("SELF_UPDATE=STAGED");
                    // Returning right after lets this process exit, which the staged copy waits
                    // for before replacing the launcher.
                    SelfUpdater.Start(result, relaunch: false);
                    return 4;
                }

                // A fresh check confirms what the apply actually achieved.
                var after = await service.CheckAsync(
                    config.ManifestUrls(), progress: null, CancellationToken.None);
                Console.WriteLine($"REQUIRED_AFTER={after.RequiredFiles.Count}");
                if (after.RequiredFiles.Count == 0)
                {
                    // Cleanup runs only when nothing is still required.
                    var cleanup = LauncherCleanup.Run(
                        clientRoot,
                        after,
                        clientPlan,
                        Environment.ProcessPath,
                        previewOnly: false);
                    Console.WriteLine(
                        $"CLEANUP_FILES={cleanup.Items.Count} CLEANUP_BYTES={cleanup.Bytes}");
                }
                if (after.RequiredFiles.Count == 0)
                {
                    // Under the lock, native load is restored first, the walking fix is applied,
                    // and native load is applied last.
                    using (LauncherMaintenance.Acquire(clientRoot))
                    {
                        TavernNativeLoad.RestoreForPipeline(clientRoot);
                        TavernWalkingFix.Apply(clientRoot);
                        TavernNativeLoad.Apply(clientRoot);
                    }
                }
                return after.RequiredFiles.Count == 0 ? 0 : 3;
            }

            if (args.Contains("--cleanup-preview", StringComparer.OrdinalIgnoreCase))
            {
                var cleanup = LauncherCleanup.Run(
                    clientRoot,
                    plan,
                    clientPlan,
                    Environment.ProcessPath,
                    previewOnly: true);
                foreach (var item in cleanup.Items)
                    Console.WriteLine($"CLEANUP_CANDIDATE={item.Path} | {item.Bytes}");
                Console.WriteLine(
                    $"CLEANUP_PREVIEW_FILES={cleanup.Items.Count} " +
                    $"CLEANUP_PREVIEW_BYTES={cleanup.Bytes}");
                if (cleanup.Skipped is not null)
                    Console.WriteLine("CLEANUP_SKIPPED=" + cleanup.Skipped);
            }
            return plan.RequiredFiles.Count == 0 ? 0 : 2;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(exception);
            return 1;
        }
    }

    /// <summary>
    /// The last argument can never match, because a name needs a following value. The first match
    /// wins.
    /// </summary>
    private static string? GetArgument(string[] args, string name)
    {
        for (var i = 0; i < args.Length - 1; i++)
            if (args[i].Equals(name, StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        return null;
    }

    private static async Task StartPauseProbeAsync(UpdateService service, string[] args)
    {
        // Both delays must be present and non-negative, otherwise no pause is simulated.
        if (!int.TryParse(GetArgument(args, "--pause-after-ms"), out var pauseAfterMs)
            || !int.TryParse(GetArgument(args, "--resume-after-ms"), out var resumeAfterMs)
            || pauseAfterMs < 0 || resumeAfterMs < 0)
            return;
        await Task.Delay(pauseAfterMs);
        service.Pause();
        Console.WriteLine("DOWNLOAD_PAUSED=1");
        await Task.Delay(resumeAfterMs);
        service.Resume();
        Console.WriteLine("DOWNLOAD_RESUMED=1");
    }
}
