using System;
using System.IO;
using System.Text.Json;

namespace QuaroLio.App.Services;

/// <summary>
/// User settings, kept as JSON in the data folder.
/// </summary>
public sealed class AppSettings
{
    public static AppSettings Current { get; private set; } = new();

    public bool AutoStartConfigured { get; set; }
    public int ImageExportDpi { get; set; } = 200;
    public int ImageExportQuality { get; set; } = 90;
    public bool ImageExportGrayscale { get; set; }
    public bool ImageExportPng { get; set; }
    public string LastImageDirectory { get; set; } = "";
    public string LastSaveDirectory { get; set; } = "";
    /// <summary>The copy that receives print jobs without asking; 0 means ask.</summary>
    public int JobTargetNumber { get; set; }
    /// <summary>Printer to make the default again at the next start.</summary>
    public string? PendingDefaultPrinter { get; set; }

    /// <summary>A missing or broken file gives the defaults.</summary>
    public static void Load()
    {
        try
        {
            Current = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppPaths.SettingsFile)) ?? new();
        }
        catch (Exception ex)
        {
            AppPaths.Log("設定を読み込めないため既定値を使います: " + ex.Message);
            Current = new();
        }
    }

    public static void Save()
    {
        try
        {
            Directory.CreateDirectory(AppPaths.DataDir);
            File.WriteAllText(AppPaths.SettingsFile,
                JsonSerializer.Serialize(Current, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { AppPaths.Log("設定を保存できません: " + ex.Message); }
    }
}
