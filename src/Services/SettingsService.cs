/*
 * Keeps one shared AppSettings instance for the application, loading it from settings.json under
 * the roaming application data folder when the singleton is first used and writing it back whole
 * on Save. Search history edits save at once; other property changes persist only when Save is
 * called.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Collections.Generic;

namespace LanriVik.Services;

public class SettingsService
{
    private static readonly string SettingsDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "LanriVik");
    private static readonly string SettingsFile = Path.Combine(SettingsDir, "settings.json");

    /// <summary>
    /// Lazy in its default mode builds the instance once even under concurrent first access.
    /// </summary>
    private static readonly Lazy<SettingsService> _instance = new(() => new SettingsService());
    public static SettingsService Instance => _instance.Value;

    public AppSettings Settings { get; private set; } = new();
    public int GpsFreeUsedCount
    {
        get => Settings.GpsFreeUsedCount;
        set => Settings.GpsFreeUsedCount = value;
    }

    private SettingsService()
    {
        Load();
    }

    public void Load()
    {
        try
        {
            if (File.Exists(SettingsFile))
            {
                var json = File.ReadAllText(SettingsFile);
                // With no file the current defaults stay; unreadable or invalid JSON, or a literal
                // null, falls back to defaults, and keys absent from the file keep their
                // initializer values.
                Settings = JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            }
        }
        catch
        {
            Settings = new AppSettings();
        }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(SettingsDir);
            var json = JsonSerializer.Serialize(Settings, new JsonSerializerOptions { WriteIndented = true });
            var tmpFile = SettingsFile + ".tmp";
            // Writing to a temporary file and moving it over the real one leaves the previous
            // settings file in place if the write is interrupted; any failure is swallowed and the
            // in-memory settings stay as they are.
            File.WriteAllText(tmpFile, json);
            File.Move(tmpFile, SettingsFile, overwrite: true);
        }
        catch (Exception)
        {
            // ignored
        }
    }

    public void AddSearchHistory(string query)
    {
        if (string.IsNullOrWhiteSpace(query)) return;
        // Re-adding a query moves it to the front instead of duplicating it: [b, a] plus "a"
        // becomes [a, b]; at most 20 entries remain.
        Settings.SearchHistory.Remove(query);
        Settings.SearchHistory.Insert(0, query);
        if (Settings.SearchHistory.Count > 20)
            Settings.SearchHistory = Settings.SearchHistory.Take(20).ToList();
        Save();
    }

    public void ClearSearchHistory()
    {
        Settings.SearchHistory.Clear();
        Save();
    }
}

public class AppSettings
{
    public string Language { get; set; } = "zh-CN";
    public int StartupScanMode { get; set; } = 0;
    public int AutoUpdateFrequency { get; set; } = 0;
    public bool ScanOnStartup { get; set; } = true;
    public int MaxSearchResults { get; set; } = 50000;
    public bool ShowFileCount { get; set; } = true;
    public string LastImportDir { get; set; } = "";
    public string LastExportDir { get; set; } = "";
    public bool EnableNewDiskDetection { get; set; } = true;
    public bool IsPro { get; set; } = false; // 是否为专业版
    public int GpsFreeUsedCount { get; set; } = 0; // 免费试用已用次数
    public Dictionary<string, DateTime> VolumeLastScan { get; set; } = new();
    public List<string> SearchHistory { get; set; } = new();
}
