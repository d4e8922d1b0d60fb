/*
 * Holds the per-user options through ApplicationSettingsBase. Each property's getter and setter
 * pass their own name to the base indexer, so the property name is the stored key, and its
 * DefaultSettingValue text is parsed into the property's type when no saved value exists. Default
 * is one shared, synchronized instance. A set only changes memory until a caller calls Save, which
 * writes the user-scoped values.
 */
using System.Configuration;
using System.Runtime.CompilerServices;

namespace WorksConverter.App.Properties;

/// <summary>Per-user settings the windows read and write.</summary>
public sealed class Settings : ApplicationSettingsBase
{
    /// <summary>
    /// Synchronized marks the instance so the base indexer locks on each access, and it returns
    /// that same instance, which the cast relies on.
    /// </summary>
    public static Settings Default { get; } = (Settings)Synchronized(new Settings());

    /// <summary>
    /// The cast unboxes the stored value, so T must match the property's declared type; a bool
    /// default such as "false" arrives already converted to bool.
    /// </summary>
    private T Get<T>([CallerMemberName] string name = "") => (T)this[name];

    /// <summary>
    /// Writing through the indexer raises the base class's SettingChanging and PropertyChanged
    /// events; nothing reaches disk here.
    /// </summary>
    private void Set(object value, [CallerMemberName] string name = "") => this[name] = value;

    [UserScopedSetting, DefaultSettingValue("http://localhost:5071/")]
    public string ServicesBaseUrl { get => Get<string>(); set => Set(value); }

    /// <summary>
    /// Empty means no language chosen, which UiLanguage.ApplyLanguageMenu treats as English.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("")]
    public string UiLanguage { get => Get<string>(); set => Set(value); }

    [UserScopedSetting, DefaultSettingValue("false")]
    public bool DarkMode { get => Get<bool>(); set => Set(value); }

    [UserScopedSetting, DefaultSettingValue("false")]
    public bool TrialNoticeCollapsed { get => Get<bool>(); set => Set(value); }

    [UserScopedSetting, DefaultSettingValue("true")]
    public bool CheckForUpdates { get => Get<bool>(); set => Set(value); }

    [UserScopedSetting, DefaultSettingValue("false")]
    public bool OnboardingCompleted { get => Get<bool>(); set => Set(value); }

    [UserScopedSetting, DefaultSettingValue("Stacked")]
    public string LayoutMode { get => Get<string>(); set => Set(value); }

    [UserScopedSetting, DefaultSettingValue("true")]
    public bool ProgressChartsMaximized { get => Get<bool>(); set => Set(value); }

    /// <summary>
    /// "NaN" parses to double.NaN, a value readers can detect with double.IsNaN as "no position
    /// saved yet"; the same holds for the other three window bounds.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("NaN")]
    public double WindowLeft { get => Get<double>(); set => Set(value); }

    [UserScopedSetting, DefaultSettingValue("NaN")]
    public double WindowTop { get => Get<double>(); set => Set(value); }

    [UserScopedSetting, DefaultSettingValue("NaN")]
    public double WindowWidth { get => Get<double>(); set => Set(value); }

    [UserScopedSetting, DefaultSettingValue("NaN")]
    public double WindowHeight { get => Get<double>(); set => Set(value); }

    /// <summary>
    /// Kept as text rather than an enum value, so a reader has to parse it.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("Normal")]
    public string WindowState { get => Get<string>(); set => Set(value); }

    [UserScopedSetting, DefaultSettingValue("")]
    public string LastSourceDirectory { get => Get<string>(); set => Set(value); }

    [UserScopedSetting, DefaultSettingValue("")]
    public string LastOutputDirectory { get => Get<string>(); set => Set(value); }

    // Comma-separated OutputFormat names; empty means Smart.
    [UserScopedSetting, DefaultSettingValue("")]
    public string LastOutputFormats { get => Get<string>(); set => Set(value); }

    /// <summary>
    /// Also held as a name string; a stored value that no longer parses is left for the reader to
    /// handle.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("InPlaceAlongside")]
    public string LastOutputMode { get => Get<string>(); set => Set(value); }

    [UserScopedSetting, DefaultSettingValue("Rename")]
    public string LastConflictResolution { get => Get<string>(); set => Set(value); }

    [UserScopedSetting, DefaultSettingValue("")]
    public string LastPresetName { get => Get<string>(); set => Set(value); }

    [UserScopedSetting, DefaultSettingValue("")]
    public string SmartDocumentTarget { get => Get<string>(); set => Set(value); }

    [UserScopedSetting, DefaultSettingValue("")]
    public string SmartSpreadsheetTarget { get => Get<string>(); set => Set(value); }

    // The Smart database target, stored under this name.
    [UserScopedSetting, DefaultSettingValue("")]
    public string SmartImageTarget { get => Get<string>(); set => Set(value); }

    /// <summary>
    /// The bool defaults are parsed from text like the others, so "true" and "false" must stay
    /// spelled as bool.Parse accepts them.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("false")]
    public bool ArchiveOutputAsZip { get => Get<bool>(); set => Set(value); }

    [UserScopedSetting, DefaultSettingValue("true")]
    public bool KeepFolderStructure { get => Get<bool>(); set => Set(value); }

    [UserScopedSetting, DefaultSettingValue("true")]
    public bool IncludeSubfolders { get => Get<bool>(); set => Set(value); }

    [UserScopedSetting, DefaultSettingValue("false")]
    public bool DetectWpdByContent { get => Get<bool>(); set => Set(value); }

    [UserScopedSetting, DefaultSettingValue("{name}")]
    public string FilenamePattern { get => Get<string>(); set => Set(value); }

    [UserScopedSetting, DefaultSettingValue("false")]
    public bool PreserveMetadata { get => Get<bool>(); set => Set(value); }

    [UserScopedSetting, DefaultSettingValue("false")]
    public bool ExtractMetadata { get => Get<bool>(); set => Set(value); }

    [UserScopedSetting, DefaultSettingValue("false")]
    public bool MetadataOnly { get => Get<bool>(); set => Set(value); }
}
