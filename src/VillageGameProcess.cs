/*
 * Counts running processes named "l2" or "lineageii", ignoring case; TavernWalkingFix refuses to
 * write files while this count is not zero.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace ObdaVik.Launcher;

internal static class VillageGameProcess
{
    /// <summary>
    /// Each Process object is disposed after it is checked, and a process whose name can't be read,
    /// for example because it exited, is left out of the count.
    /// </summary>
    internal static int RunningCount()
    {
        var count = 0;
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    var name = process.ProcessName;
                    if (
                        name.Equals(
                            "l2",
                            StringComparison.OrdinalIgnoreCase
                        )
                        || name.Equals(
                            "lineageii",
                            StringComparison.OrdinalIgnoreCase
                        )
                    )
                    {
                        count++;
                    }
                }
                catch (
                    Win32Exception
                )
                {
                }
                catch (
                    InvalidOperationException
                )
                {
                }
            }
        }

        return count;
    }
}
