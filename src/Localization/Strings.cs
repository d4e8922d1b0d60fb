/*
 * Gives the main window and completion dialog their texts by name. Each static property passes its
 * own name, through CallerMemberName, to Text, which asks one shared ResourceManager for the
 * string under that name in the current UI culture. A translation that lacks a name falls back to
 * the English resources. Properties are grouped by prefix, and those ending in Format hold {n}
 * placeholders that the callers fill in.
 */
using System.Resources;
using System.Runtime.CompilerServices;

namespace WorksConverter.App.Localization;

/// <summary>
/// The main window's and completion dialog's texts, from Strings.restext (English) and Strings.&lt;language&gt;.restext
/// for the UI culture. {n} marks the values the callers pass.
/// </summary>
public static class Strings
{
    /// <summary>
    /// Built once per process over the neutral "Strings" resources of this assembly.
    /// ResourceManager loads and caches each culture's resource set the first time that culture is
    /// asked for, so the translation files are not re-read on every property access.
    /// </summary>
    private static readonly ResourceManager Texts = new("Strings", typeof(Strings).Assembly);

    /// <summary>
    /// The compiler fills name with the calling property's name, so Back =&gt; Text() looks up the
    /// key "Back", and renaming a property changes which resource it reads. GetString uses the
    /// calling thread's CurrentUICulture at the moment of the call, so no text is fixed when the
    /// class loads.
    /// </summary>
    private static string Text([CallerMemberName] string name = "") => Texts.GetString(name)!;

    /// <summary>
    /// Plain captions shared by several windows; each read goes back through Text, so nothing is
    /// cached in this class between reads.
    /// </summary>
    public static string Back => Text();
    public static string Close => Text();
    public static string Done => Text();
    public static string Error => Text();
    public static string Next => Text();
    public static string Open => Text();
    public static string Skip => Text();

    /// <summary>
    /// Texts for the completion dialog's save steps and purchase offers. If a Format text asks for
    /// more placeholders than a caller passes, string.Format throws FormatException, so a
    /// translation must keep the same {n} numbers as the English text.
    /// </summary>
    public static string Completion_CsvFailedFormat => Text();
    public static string Completion_CsvSavedPrompt => Text();
    public static string Completion_CsvSavedTitle => Text();
    public static string Completion_ReportFailedFormat => Text();
    public static string Completion_ReportSavedPrompt => Text();
    public static string Completion_ReportSavedTitle => Text();
    public static string Completion_SaveCsvDescription => Text();
    public static string Completion_SaveCsvTitle => Text();
    public static string Completion_SaveReportDescription => Text();
    public static string Completion_SavingCsv => Text();
    public static string Completion_SavingReport => Text();
    // {0} = Plus add-on price
    public static string Completion_StandardActivePlusFormat => Text();
    // {0} = files remaining, {1} = trial file limit, {2} = licence price, {3} = Plus bundle price
    public static string Completion_TrialRemainingFormat => Text();
    // {0} = skipped files, {1} = licence price, {2} = Plus bundle price
    public static string Completion_TrialSkippedManyFormat => Text();
    // {0} = licence price, {1} = Plus bundle price
    public static string Completion_TrialSkippedOneFormat => Text();

    // {0} = the source files' name, e.g. "Works"
    public static string Folder_NoSourceInFolderFormat => Text();
    /// <summary>
    /// The key spelled by the property name, not the text shown, is what must match between the
    /// English file and each translated file.
    /// </summary>
    public static string Input_PresetName => Text();

    /// <summary>
    /// Main window captions; adding one here needs a same-named entry in the English resources, or
    /// the lookup has nothing to fall back to.
    /// </summary>
    public static string Main_Charts => Text();
    public static string Main_ChartsCollapsed => Text();
    public static string Main_ConvertAll => Text();
    public static string Main_DragAndDrop => Text();
    public static string Main_EnterKey => Text();
    public static string Main_EnterPlusKey => Text();
    public static string Main_ExtractMetadataButton => Text();
    public static string Main_FormatOneSelected => Text();
    public static string Main_NoFilesFound => Text();
    public static string Main_Ready => Text();
    public static string Main_ScanningSubfolders => Text();
    public static string Main_StandardLicensedBanner => Text();
    public static string Main_ThemeDark => Text();
    public static string Main_ThemeLight => Text();
    public static string Main_TotalConversionsZero => Text();

    /// <summary>
    /// Message texts mostly come in pairs, such as Msg_NoFormat with Msg_NoFormatTitle, each read
    /// under its own key.
    /// </summary>
    public static string Msg_ConfirmDeleteTitle => Text();
    // {0} = the error message
    public static string Msg_ConversionErrorFormat => Text();
    public static string Msg_DeletePresetTitle => Text();
    public static string Msg_EngineMissing => Text();
    public static string Msg_EngineMissingTitle => Text();
    public static string Msg_MetadataExportedTitle => Text();
    public static string Msg_NoFilesSelected => Text();
    public static string Msg_NoFilesTitle => Text();
    public static string Msg_NoFormat => Text();
    public static string Msg_NoFormatTitle => Text();
    public static string Msg_NoValidDropTitle => Text();
    public static string Msg_OpenBrowserTitle => Text();
    public static string Msg_OutputRequired => Text();
    public static string Msg_OutputRequiredTitle => Text();
    public static string Msg_TrialExpired => Text();
    public static string Msg_TrialExpiredTitle => Text();
    // {0} = files selected, {1} = trial files remaining
    public static string Msg_TrialLimitFormat => Text();
    public static string Msg_TrialLimitTitle => Text();

    // {0} = current step, {1} = number of steps
    public static string Onboarding_StepFormat => Text();
    /// <summary>
    /// Heading of the save-file dialog, looked up like every other text when it is read.
    /// </summary>
    public static string SaveFile_Heading => Text();

    /// <summary>
    /// Status bar texts; like the others, they take the culture that is current when they are
    /// shown.
    /// </summary>
    public static string Status_AddingItems => Text();
    public static string Status_DropToAdd => Text();
    public static string Status_DroppedItems => Text();
    public static string Status_ExtractingMetadata => Text();
    public static string Status_FileNotFound => Text();
    public static string Status_HideCharts => Text();
    public static string Status_LoadingDropped => Text();
    public static string Status_LoadingFile => Text();
    public static string Status_LoadingFiles => Text();
    public static string Status_NoMatching => Text();
    public static string Status_PreviewPrefix => Text();
    public static string Status_ReadyNoNew => Text();
    public static string Status_ScanStopped => Text();
    public static string Status_ScanningDropped => Text();
    public static string Status_ScanningFolder => Text();
    public static string Status_ScanningForFiles => Text();
    public static string Status_SelectedFiles => Text();
    public static string Status_ShowCharts => Text();
    public static string Status_Stopping => Text();
    public static string Status_TrialLimitReached => Text();

    /// <summary>
    /// The intro tour's step texts, with Title and Body keys paired per step.
    /// </summary>
    public static string Tour_ConvertBody => Text();
    public static string Tour_ConvertTitle => Text();
    public static string Tour_DestinationBody => Text();
    public static string Tour_DestinationTitle => Text();
    public static string Tour_DropBody => Text();
    public static string Tour_DropTitle => Text();
    public static string Tour_FilesBody => Text();
    public static string Tour_FilesTitle => Text();
    public static string Tour_FormatsBody => Text();
    public static string Tour_FormatsTitle => Text();
    public static string Tour_GraphicKeepBoth => Text();
    public static string Tour_GraphicKeepFolders => Text();
    public static string Tour_GraphicReplace => Text();
    public static string Tour_WelcomeBody => Text();
    public static string Tour_WelcomeTitle => Text();
}
