/*
 * Replaces the launcher executable with a staged copy in two processes. Start runs in the current
 * launcher and spawns the staged file, passing the target path, its own process id and the
 * expected SHA-256; Program.Main sends that process to Complete before any config is read.
 * Complete validates its arguments, waits for the old launcher to exit, then under the maintenance
 * lock copies itself to ".next", backs the target up to ".previous", moves ".next" over the target
 * and re-checks the hash. Each outcome is appended to launcher-self-update.log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace ObdaVik.Launcher;

internal static class SelfUpdater
{
    internal const string LauncherFileName = "DalviRel.exe";
    public static void Start(UpdateApplyResult update, bool relaunch)
    {
        // A result that needs a restart must carry both paths and the hash; otherwise nothing is
        // started.
        if (!update.RestartRequired || update.StagedLauncherPath is null
            || update.LauncherTargetPath is null || update.LauncherSha256 is null)
            throw new InvalidOperationException("No existe una actualizacion de launcher preparada.");
        var startInfo = new ProcessStartInfo
        {
            FileName = update.StagedLauncherPath,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(update.StagedLauncherPath)!
        };
        startInfo.ArgumentList.Add("--complete-self-update");
        startInfo.ArgumentList.Add("--target");
        startInfo.ArgumentList.Add(update.LauncherTargetPath);
        startInfo.ArgumentList.Add("--parent-pid");
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
        startInfo.ArgumentList.Add("--expected-sha256");
        startInfo.ArgumentList.Add(update.LauncherSha256);
        // With relaunch false, as in headless runs, Complete replaces the file but does not start
        // the new launcher.
        if (!relaunch) startInfo.ArgumentList.Add("--no-relaunch");
        if (Process.Start(startInfo) is null)
            throw new InvalidOperationException("No se pudo iniciar el reemplazo del launcher.");
    }

    public static int Complete(string[] args)
    {
        // A missing --target, --expected-sha256 or --parent-pid throws ArgumentException from
        // RequiredArgument rather than returning 1, since these lines run before the try block.
        var target = RequiredArgument(args, "--target");
        var expectedHash = RequiredArgument(args, "--expected-sha256");
        if (!int.TryParse(RequiredArgument(args, "--parent-pid"), out var parentPid)
            || parentPid <= 0)
            return 1;
        // Only a target named DalviRel.exe and a 64-character hex hash (SHA-256) are accepted.
        if (!Path.GetFileName(target).Equals(LauncherFileName, StringComparison.OrdinalIgnoreCase)
            || expectedHash.Length != 64 || !expectedHash.All(Uri.IsHexDigit))
            return 1;
        target = Path.GetFullPath(target);
        var stagedLauncher = Environment.ProcessPath;
        var clientRoot = Path.GetDirectoryName(target)!;
        // Every path used below must pass LauncherMaintenance.SafePath against the target's
        // directory, and the running staged file must already hash to the expected value, so a
        // mismatch exits with 1 before anything is written.
        if (stagedLauncher is null
            || !LauncherMaintenance.SafePath(clientRoot, stagedLauncher)
            || !LauncherMaintenance.SafePath(clientRoot, target)
            || !LauncherMaintenance.SafePath(clientRoot, target + ".next")
            || !LauncherMaintenance.SafePath(clientRoot, target + ".previous")
            || !LauncherMaintenance.SafePath(
                clientRoot,
                Path.Combine(clientRoot, "launcher-self-update.log"))
            || !HashMatches(stagedLauncher, expectedHash))
            return 1;

        var relaunch = !args.Contains("--no-relaunch", StringComparer.OrdinalIgnoreCase);
        var backup = target + ".previous";
        var replacement = target + ".next";
        var log = Path.Combine(clientRoot,
            "launcher-self-update.log");
        // Set only once this run has written ".previous", so rollback never restores a backup left
        // by an earlier update.
        var backupCreated = false;
        try
        {
            // The wait happens before the lock is taken; a timeout is caught below and ends as a
            // logged error returning 1.
            WaitForParent(parentPid);
            using (LauncherMaintenance.Acquire(clientRoot))
            {
                // The copy is verified in ".next" before the target is touched, so a bad copy
                // fails with the old launcher still in place.
                RetryFileOperation(() => File.Copy(stagedLauncher, replacement, overwrite: true));
                if (!HashMatches(replacement, expectedHash))
                    throw new CryptographicException("El reemplazo temporal no coincide con el manifiesto.");
                if (File.Exists(target))
                {
                    RetryFileOperation(() => File.Copy(target, backup, overwrite: true));
                    backupCreated = true;
                }
                RetryFileOperation(() => File.Move(replacement, target, overwrite: true));
                if (!HashMatches(target, expectedHash))
                    throw new CryptographicException("El launcher instalado no coincide con el manifiesto.");
                File.AppendAllText(log, $"{DateTimeOffset.Now:O} OK {expectedHash}{Environment.NewLine}");
                if (relaunch)
                    Process.Start(new ProcessStartInfo(target)
                    {
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(target)!
                    });
                return 0;
            }
        }
        catch (Exception exception)
        {
            // Rollback errors are swallowed so Complete still returns 1; the restored or unchanged
            // target is relaunched when relaunch is on.
            try
            {
                if (backupCreated && File.Exists(backup)) File.Copy(backup, target, overwrite: true);
                File.AppendAllText(log, $"{DateTimeOffset.Now:O} ERROR {exception.Message}{Environment.NewLine}");
                if (relaunch && File.Exists(target))
                    Process.Start(new ProcessStartInfo(target)
                    {
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(target)!
                    });
            }
            catch { }
            return 1;
        }
    }

    /// <summary>
    /// GetProcessById throws ArgumentException when no process has that id, which is taken to mean
    /// the parent already exited.
    /// </summary>
    private static void WaitForParent(int parentPid)
    {
        try
        {
            using var parent = Process.GetProcessById(parentPid);
            if (!parent.WaitForExit(60_000))
                throw new TimeoutException("El launcher anterior no se cerro dentro del tiempo esperado.");
        }
        catch (ArgumentException) { }
    }

    /// <summary>
    /// Only IOException and UnauthorizedAccessException are retried, 40 attempts 250 ms apart
    /// (about 10 seconds), then the last one is rethrown; any other exception escapes at once.
    /// </summary>
    private static void RetryFileOperation(Action operation)
    {
        Exception? lastException = null;
        for (var attempt = 0; attempt < 40; attempt++)
        {
            try
            {
                operation();
                return;
            }
            catch (IOException exception)
            {
                lastException = exception;
                Thread.Sleep(250);
            }
            catch (UnauthorizedAccessException exception)
            {
                lastException = exception;
                Thread.Sleep(250);
            }
        }
        throw lastException ?? new IOException("No se pudo reemplazar el launcher.");
    }

    /// <summary>
    /// Convert.ToHexString gives uppercase hex, so the case-insensitive compare also accepts a
    /// lowercase expected hash.
    /// </summary>
    private static bool HashMatches(string path, string expectedHash)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream))
            .Equals(expectedHash, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The first name followed by a value wins, and a trailing name never matches.
    /// </summary>
    private static string RequiredArgument(string[] args, string name)
    {
        for (var i = 0; i < args.Length - 1; i++)
            if (args[i].Equals(name, StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        throw new ArgumentException("Falta " + name + ".");
    }
}
