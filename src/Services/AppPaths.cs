using System;
using System.IO;

namespace QuaroLio.App.Services;

/// <summary>
/// Folders and files of the program, under the user's local application data.
/// </summary>
public static class AppPaths
{
    public static string DataDir { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuaroLio");

    /// <summary>The printer's port monitor writes each print job here as an .xps file.</summary>
    public static string SpoolDir => Path.Combine(DataDir, "spool");

    private static string WorkRoot => Path.Combine(DataDir, "work");

    /// <summary>This copy's own work folder (one per instance number), created on first use.</summary>
    public static string WorkDir =>
        Directory.CreateDirectory(Path.Combine(WorkRoot, InstanceRegistry.Number.ToString())).FullName;

    public static string SettingsFile => Path.Combine(DataDir, "settings.json");

    public static void EnsureAll()
    {
        Directory.CreateDirectory(SpoolDir);
        Directory.CreateDirectory(WorkRoot);
    }

    /// <summary>Deletes work files created longer ago than <paramref name="age"/>; files in use stay.</summary>
    public static void CleanupStale(TimeSpan age)
    {
        if (!Directory.Exists(WorkRoot)) return;
        foreach (var f in Directory.EnumerateFiles(WorkRoot, "*", SearchOption.AllDirectories))
        {
            try { if (DateTime.UtcNow - File.GetCreationTimeUtc(f) > age) File.Delete(f); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    public static void CleanupWorkDir()
    {
        try { Directory.Delete(WorkDir, true); }
        catch (Exception ex) { Log("作業フォルダを削除できません: " + ex.Message); }
    }

    /// <summary>Appends a time-stamped line to the log; never throws.</summary>
    public static void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(DataDir);
            File.AppendAllText(Path.Combine(DataDir, "log.txt"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{InstanceRegistry.Number}] {message}{Environment.NewLine}");
        }
        catch { }
    }
}
