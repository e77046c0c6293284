/*
 * Puts back the default printer recorded in AppSettings.PendingDefaultPrinter through the Win32
 * SetDefaultPrinter call. The setting is cleared and saved only when that call succeeds, so a
 * failed attempt leaves the name there for a later call.
 */
using System;
using System.Runtime.InteropServices;

namespace QuaroLio.App.Services;

/// <summary>
/// Windows' default printer.
/// </summary>
public static class ShellPrinter
{
    /// <summary>
    /// SetLastError = true lets Marshal.GetLastWin32Error below report why the call failed.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetDefaultPrinter(string name);

    /// <summary>Makes AppSettings.PendingDefaultPrinter the default printer again; logs and never throws.</summary>
    public static void RestorePendingDefault()
    {
        try
        {
            var name = AppSettings.Current.PendingDefaultPrinter;
            if (string.IsNullOrEmpty(name)) return;
            if (!SetDefaultPrinter(name))
            {
                AppPaths.Log($"既定のプリンターを {name} に戻せません: エラー {Marshal.GetLastWin32Error()}");
                return;
            }
            AppSettings.Current.PendingDefaultPrinter = null;
            AppSettings.Save();
        }
        catch (Exception ex) { AppPaths.Log("既定のプリンターを戻せません: " + ex.Message); }
    }
}
