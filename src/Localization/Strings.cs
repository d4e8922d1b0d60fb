namespace WorksConverter.App.Localization;

/// <summary>The main window's and completion dialog's English texts. {n} marks the values the callers pass.</summary>
public static class Strings
{
    public const string Back = "Back";
    public const string Close = "Close";
    public const string Done = "Done";
    public const string Error = "Error";
    public const string Next = "Next";
    public const string Open = "Open";
    public const string Skip = "Skip";

    public const string Completion_CsvFailedFormat = "The CSV file could not be saved.\n\n{0}";
    public const string Completion_CsvSavedPrompt = "The CSV file was saved. Open it now?";
    public const string Completion_CsvSavedTitle = "CSV Saved";
    public const string Completion_ReportFailedFormat = "The PDF report could not be created.\n\n{0}";
    public const string Completion_ReportSavedPrompt = "The PDF report was saved. Open it now?";
    public const string Completion_ReportSavedTitle = "Report Saved";
    public const string Completion_SaveCsvDescription = "Choose where to save the list of converted, failed and skipped files.";
    public const string Completion_SaveCsvTitle = "Save CSV";
    public const string Completion_SaveReportDescription = "Choose where to save the PDF report of this conversion.";
    public const string Completion_SavingCsv = "Saving the CSV file…";
    public const string Completion_SavingReport = "Creating the PDF report…";
    // {0} = Plus add-on price
    public const string Completion_StandardActivePlusFormat = "Your licence is active. Add Plus for {0} to search everything you convert in the Conversion Library.";
    // {0} = files remaining, {1} = trial file limit, {2} = licence price, {3} = Plus bundle price
    public const string Completion_TrialRemainingFormat = "Trial: {0} of {1} files remaining. Buy a licence for {2}, or licence and Plus together for {3}.";
    // {0} = skipped files, {1} = licence price, {2} = Plus bundle price
    public const string Completion_TrialSkippedManyFormat = "{0} files were skipped because the trial limit was reached. Buy a licence for {1}, or licence and Plus together for {2}, to convert them all.";
    // {0} = licence price, {1} = Plus bundle price
    public const string Completion_TrialSkippedOneFormat = "1 file was skipped because the trial limit was reached. Buy a licence for {0}, or licence and Plus together for {1}, to convert it.";

    // {0} = the source files' name, e.g. "Works"
    public const string Folder_NoSourceInFolderFormat = "No {0} files found in this folder.";
    public const string Input_PresetName = "Preset name:";

    public const string Main_Charts = "Charts ▴";
    public const string Main_ChartsCollapsed = "Charts ▾";
    public const string Main_ConvertAll = "Convert All";
    public const string Main_DragAndDrop = "Drag and drop files or a folder here";
    public const string Main_EnterKey = "Enter License Key";
    public const string Main_EnterPlusKey = "Enter Plus Key";
    public const string Main_ExtractMetadataButton = "Extract Metadata";
    public const string Main_FormatOneSelected = "Format (1 selected)";
    public const string Main_NoFilesFound = "No files found";
    public const string Main_Ready = "Ready";
    public const string Main_ScanningSubfolders = "Scanning the folder and its subfolders…";
    public const string Main_StandardLicensedBanner = "✔ Licensed. Add Plus to search and browse your conversions in the Conversion Library.";
    public const string Main_ThemeDark = "Theme: Dark";
    public const string Main_ThemeLight = "Theme: Light";
    public const string Main_TotalConversionsZero = "No file conversions yet";

    public const string Msg_ConfirmDeleteTitle = "Replace Original Files?";
    // {0} = the error message
    public const string Msg_ConversionErrorFormat = "The conversion stopped with an error.\n\n{0}";
    public const string Msg_DeletePresetTitle = "Delete Preset";
    public const string Msg_EngineMissing = "LibreOffice was not found — install it to convert files.";
    public const string Msg_EngineMissingTitle = "LibreOffice Not Found";
    public const string Msg_MetadataExportedTitle = "Metadata Exported";
    public const string Msg_NoFilesSelected = "Select at least one file to convert.";
    public const string Msg_NoFilesTitle = "No Files Selected";
    public const string Msg_NoFormat = "Select at least one output format.";
    public const string Msg_NoFormatTitle = "No Format Selected";
    public const string Msg_NoValidDropTitle = "No Files Found";
    public const string Msg_OpenBrowserTitle = "Open Browser";
    public const string Msg_OutputRequired = "Choose an output folder for the converted files.";
    public const string Msg_OutputRequiredTitle = "Output Folder Required";
    public const string Msg_TrialExpired = "Your trial has ended. Buy a licence or enter your licence key to keep converting.";
    public const string Msg_TrialExpiredTitle = "Trial Ended";
    // {0} = files selected, {1} = trial files remaining
    public const string Msg_TrialLimitFormat = "You selected {0} files, but your trial has {1} conversions left.\n\nConvert the first {1} files now and skip the rest?";
    public const string Msg_TrialLimitTitle = "Trial Limit";

    // {0} = current step, {1} = number of steps
    public const string Onboarding_StepFormat = "Step {0} of {1}";
    public const string SaveFile_Heading = "Save PDF Report";

    public const string Status_AddingItems = "Adding items…";
    public const string Status_DropToAdd = "Drop to add";
    public const string Status_DroppedItems = "Dropped items";
    public const string Status_ExtractingMetadata = "Extracting metadata…";
    public const string Status_FileNotFound = "File not found";
    public const string Status_HideCharts = "Hide the charts";
    public const string Status_LoadingDropped = "Loading dropped items…";
    public const string Status_LoadingFile = "Loading file…";
    public const string Status_LoadingFiles = "Loading files…";
    public const string Status_NoMatching = "No matching files";
    public const string Status_PreviewPrefix = "Preview:";
    public const string Status_ReadyNoNew = "Ready — no new files to add";
    public const string Status_ScanStopped = "Scan stopped";
    public const string Status_ScanningDropped = "Scanning dropped folders…";
    public const string Status_ScanningFolder = "Scanning the folder…";
    public const string Status_ScanningForFiles = "Scanning for files…";
    public const string Status_SelectedFiles = "Selected files";
    public const string Status_ShowCharts = "Show the charts";
    public const string Status_Stopping = "Stopping…";
    public const string Status_TrialLimitReached = "Trial limit reached";

    public const string Tour_ConvertBody = "When everything is set, click Convert. Progress and charts appear here while it runs.";
    public const string Tour_ConvertTitle = "Convert";
    public const string Tour_DestinationBody = "Choose where the converted files go: next to the originals, replacing them, or into an export folder that mirrors your folders.";
    public const string Tour_DestinationTitle = "Destination";
    public const string Tour_DropBody = "Browse for a folder or files, or drop them here. Zip archives are searched too.";
    public const string Tour_DropTitle = "Add your files";
    public const string Tour_FilesBody = "Every Works file found is listed here. Untick the ones you want to leave out.";
    public const string Tour_FilesTitle = "Files";
    public const string Tour_FormatsBody = "Pick one or more output formats. Smart picks a modern format for each kind of Works file.";
    public const string Tour_FormatsTitle = "Formats";
    public const string Tour_GraphicKeepBoth = "Keep both";
    public const string Tour_GraphicKeepFolders = "Keep folders";
    public const string Tour_GraphicReplace = "Replace";
    public const string Tour_WelcomeBody = "This quick tour shows how to turn Microsoft Works documents, spreadsheets and databases into modern files.";
    public const string Tour_WelcomeTitle = "Welcome";
}
