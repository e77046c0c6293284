using System;
using Microsoft.Win32;

namespace QuaroLio.App.Services;

/// <summary>
/// Registry settings of the program: start-up with Windows and the port monitor's auto-launch.
/// </summary>
public static class FileAssociation
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "ALL-JOINT-PRINTER";
    /// <summary>Key of the virtual printer's port monitor; its AutoLaunch DWORD starts the program on a job.</summary>
    private const string MonitorKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Print\Monitors\ALL-JOINT-PRINTER Port";

    /// <summary>Starts this exe with /tray when the user signs in, or stops doing so.</summary>
    public static void SetAutoStart(bool enable)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enable) key.SetValue(RunValue, $"\"{Environment.ProcessPath}\" /tray");
        else key.DeleteValue(RunValue, false);
    }

    /// <summary>Whether the port monitor starts the program when a job arrives.</summary>
    public static bool PortMonitorAutoLaunchEnabled()
    {
        try { return Registry.GetValue(MonitorKey, "AutoLaunch", 0) is int v && v != 0; }
        catch (Exception ex) { AppPaths.Log("ポートモニターの設定を読めません: " + ex.Message); return false; }
    }
}
