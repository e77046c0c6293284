using System;
using System.Diagnostics;

namespace QuaroLio.App.Services;

/// <summary>
/// A per-user scheduled task that starts this exe with /tray. The port monitor runs it to start
/// the program in the user's session.
/// </summary>
public static class LaunchTask
{
    private static string TaskName => $"ALL-JOINT-PRINTER ({Environment.UserName})";

    /// <summary>Registers the task once; logs its failures and never throws.</summary>
    public static void EnsureRegistered()
    {
        try
        {
            if (Schtasks($"/Query /TN \"{TaskName}\"") == 0) return;
            int rc = Schtasks($"/Create /TN \"{TaskName}\" /TR \"\\\"{Environment.ProcessPath}\\\" /tray\" /SC ONCE /ST 00:00 /IT /F");
            if (rc != 0) AppPaths.Log("起動タスクを登録できません: schtasks の終了コード " + rc);
        }
        catch (Exception ex) { AppPaths.Log("起動タスクを登録できません: " + ex.Message); }
    }

    private static int Schtasks(string args)
    {
        using var p = Process.Start(new ProcessStartInfo("schtasks.exe", args) { UseShellExecute = false, CreateNoWindow = true })!;
        p.WaitForExit();
        return p.ExitCode;
    }
}
