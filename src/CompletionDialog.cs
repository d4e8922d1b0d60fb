/*
 * Shows the end-of-batch completion modal and records the batch in the conversion library. Show
 * copies a ConversionResult into a summary and wires callbacks for opening the output folder or
 * log, saving a PDF report or CSV, and the purchase and licence flows. Purchase callbacks are set
 * to null when the matching entitlement is already held. The batch is remembered, and the main
 * window's recents refreshed, before the modal opens. Both save actions follow the same path: a
 * save dialog, then work run through RunSaveOffUiAsync with a busy dialog and a disabled owner,
 * then an offer to open the saved file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PmdConverter.Preview;
using PmdConverter.Preview.Views;
using PmdConverter.Purchasing;
using WorksConverter.App.Localization;
using WorksConverter.App.Purchasing;
using WorksConverter.App.Services;
using WpdConverter.Core.Conversion;

namespace WorksConverter.App.Views;

/// <summary>
/// Thin host wrapper around the shared completion modal. Builds Works-specific
/// actions (PDF report, CSV, open folder, log) and defers presentation to
/// <see cref="ConversionLibraryHost"/>.
/// </summary>
public static class CompletionDialog
{
    /// <summary>
    /// Returns whatever ConversionLibraryHost.ShowCompletion returns. The callbacks capture owner,
    /// result and outputFolder, so they act on this batch even when run later from inside the
    /// modal.
    /// </summary>
    public static bool? Show(Window owner, ConversionResult result, TimeSpan elapsed,
                             string outputFolder, OutputFormat format = OutputFormat.DocX,
                             int trialSkippedCount = 0,
                             string? sessionLogPath = null)
    {
        App.EnsurePreviewConfigured();

        // An explicit session log takes priority over the service's per-product log path.
        var logFilePath = sessionLogPath ?? ConversionService.GetLogFilePath(App.Product);
        // If the chosen path is blank or the file is absent, a fixed path under local application
        // data is used instead. That path may not exist either, which is why ViewLog checks again
        // below.
        if (string.IsNullOrWhiteSpace(logFilePath) || !File.Exists(logFilePath))
        {
            logFilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WorksConverter",
                "conversion_log.txt");
        }

        // The same fields are copied in RememberResultAndRefreshRecents, so the two initialisers
        // must be kept in step.
        var summary = new ConversionCompleteSummary
        {
            TotalCount = result.TotalCount,
            SuccessCount = result.SuccessCount,
            FailureCount = result.FailureCount,
            SkippedCount = result.SkippedCount,
            Elapsed = elapsed,
            InputBytes = result.SuccessfulInputSize,
            OutputBytes = result.TotalOutputSize,
            OutputFolder = outputFolder,
            SuccessfulOutputPaths = result.SuccessfulFiles.Select(f => f.OutputPath).ToList()
        };

        var actions = new ConversionCompleteHostActions
        {
            LeaveReview = () => new ReviewWindow { Owner = owner }.ShowDialog(),
            ViewOutputFolder = () =>
            {
                // An empty or missing folder makes this action do nothing rather than open
                // Explorer at a default location.
                if (!string.IsNullOrEmpty(outputFolder) && Directory.Exists(outputFolder))
                {
                    try { Process.Start("explorer.exe", outputFolder); } catch { }
                }
            },
            SavePdfReport = () => SavePdfReport(owner, result, elapsed, outputFolder, format),
            SaveCsv = () => SaveCsv(owner, result),
            ViewLog = File.Exists(logFilePath)
                ? () =>
                {
                    try { Process.Start(new ProcessStartInfo { FileName = logFilePath, UseShellExecute = true }); }
                    catch { }
                }
                : null,
            PlusMarketingUrl = PlusUpsellWindow.MarketingUrl,
            PlusPromoVideoPath = ResolvePlusPromoVideoPath(),
            PlusPriceDisplay = PurchaseFlow.PlusPriceDisplayForEntitlement(App.HasStandardEntitlement),
            BuyPlusAsync = App.HasPlusEntitlement ? null : async dialogOwner =>
            {
                // ConfigureAwait(true) keeps the continuation on the UI thread, so the entitlement
                // is read there after checkout returns.
                await MainWindow.OpenPlusCheckoutAsync(dialogOwner).ConfigureAwait(true);
                // Entitlement is read again after checkout rather than taken from the checkout
                // call, so the result reflects whatever state the purchase left behind.
                return App.HasPlusEntitlement;
            },
            EnterPlusKey = App.HasPlusEntitlement ? null : dialogOwner =>
            {
                var licenseWindow = new LicenseWindow { Owner = dialogOwner };
                licenseWindow.ShowDialog();
                // The licence window's own dialog result is ignored; success means Plus
                // entitlement is held once it closes.
                return App.HasPlusEntitlement;
            },
            TrialBannerText = BuildTrialBannerText(trialSkippedCount),
            StandardBuyButtonText = PurchaseFlow.UpgradeButtonTextWithPrice,
            BuyStandardLicenseAsync = App.HasStandardEntitlement ? null : async dialogOwner =>
            {
                await PurchaseFlow.StartUpgradeAsync(dialogOwner, AppPurchaseSetup.RunStorePurchaseAsync, true).ConfigureAwait(true);
                // Like the Plus flow, the outcome reported back is the entitlement state after the
                // upgrade flow finishes.
                return App.HasStandardEntitlement;
            },
            GetPurchaseCtas = () => BuildPurchaseCtas(trialSkippedCount),
            HideUnentitledLibraryMarketing = () => PurchaseChromeSettings.ShouldHideUnentitledMarketing,
            ShowHideOffersButton = () => PurchaseChromeSettings.CanCollapse && !PurchaseChromeSettings.ShouldHideUnentitledMarketing,
            HideOffers = () =>
            {
                // The same condition guards ShowHideOffersButton, so this action is a no-op
                // whenever the button would not be offered.
                if (!PurchaseChromeSettings.CanCollapse)
                    return;
                PurchaseChromeSettings.IsCollapsed = true;
                // The trial banner is refreshed only when the modal's owner is the main window
                // itself.
                if (owner is MainWindow mainWindow)
                    mainWindow.UpdateTrialBanner();
            },
            EnterStandardLicenseKey = dialogOwner =>
            {
                var licenseWindow = new LicenseWindow { Owner = owner };
                licenseWindow.ShowDialog();
            }
        };

        // Recording happens before the modal opens, so the recents list is already updated while
        // the modal is on screen.
        RememberBatchAndRefreshRecents(owner, summary);
        return ConversionLibraryHost.ShowCompletion(owner, summary, actions);
    }

    /// <summary>
    /// Persist a Conversion Library entry and refresh the main window's Recents
    /// section.
    /// </summary>
    public static void RememberBatchAndRefreshRecents(Window? owner, ConversionCompleteSummary summary)
    {
        // Preview configuration is ensured here as well, because this method is public and can be
        // called without going through Show.
        App.EnsurePreviewConfigured();
        ConversionLibraryHost.RememberConversionBatch(summary);
        RefreshMainWindowLibraryRecents(owner);
    }

    /// <summary>
    /// Accepts the engine's <see cref="ConversionResult"/> directly. Internally
    /// builds a summary then delegates.
    /// </summary>
    public static void RememberResultAndRefreshRecents(Window? owner, ConversionResult result,
                                                       TimeSpan elapsed, string outputFolder)
    {
        // Builds the same summary as Show for callers that hold only the engine result and show no
        // modal.
        RememberBatchAndRefreshRecents(owner, new ConversionCompleteSummary
        {
            TotalCount = result.TotalCount,
            SuccessCount = result.SuccessCount,
            FailureCount = result.FailureCount,
            SkippedCount = result.SkippedCount,
            Elapsed = elapsed,
            InputBytes = result.SuccessfulInputSize,
            OutputBytes = result.TotalOutputSize,
            OutputFolder = outputFolder,
            SuccessfulOutputPaths = result.SuccessfulFiles.Select(f => f.OutputPath).ToList()
        });
    }

    /// <summary>
    /// Looks for the main window in three places, in order, and refreshes only the first one found.
    /// </summary>
    public static void RefreshMainWindowLibraryRecents(Window? owner = null)
    {
        // The owner is itself the main window.
        if (owner is MainWindow mainWindow)
        {
            mainWindow.RefreshLibraryRecents();
            return;
        }

        // The owner is a child window whose own owner is the main window.
        if (owner?.Owner is MainWindow ownerMain)
        {
            ownerMain.RefreshLibraryRecents();
            return;
        }

        // Otherwise the application's main window is used. Nothing is refreshed if that is not a
        // MainWindow or there is no current application.
        if (Application.Current?.MainWindow is MainWindow appMain)
            appMain.RefreshLibraryRecents();
    }

    /// <summary>
    /// Each price falls back to a built-in string when bootstrap options are missing or the
    /// configured value is blank.
    /// </summary>
    private static string StandardPriceDisplay =>
        string.IsNullOrWhiteSpace(PurchaseBootstrap.Options?.LicensePriceDisplay)
            ? "$39.95"
            : PurchaseBootstrap.Options!.LicensePriceDisplay!;

    private static string PlusAddonPriceDisplay =>
        string.IsNullOrWhiteSpace(PurchaseBootstrap.Options?.PlusAddonPriceDisplay)
            ? "$29.95"
            : PurchaseBootstrap.Options!.PlusAddonPriceDisplay!;

    /// <summary>
    /// The bundle price passes through RemotePricing normalisation, with the same literal supplied
    /// as its second argument.
    /// </summary>
    private static string PlusBundlePriceDisplay =>
        RemotePricing.NormalizePlusBundleDisplayPrice(
            string.IsNullOrWhiteSpace(PurchaseBootstrap.Options?.PlusBundlePriceDisplay)
                ? "$69.90"
                : PurchaseBootstrap.Options!.PlusBundlePriceDisplay!,
            "$69.90");

    /// <summary>
    /// Recomputed each time the modal calls GetPurchaseCtas, so buttons follow entitlement changes
    /// made while the modal is open.
    /// </summary>
    private static PurchaseCtaState BuildPurchaseCtas(int trialSkippedCount)
    {
        var standardEntitled = App.HasStandardEntitlement;
        var plusEntitled = App.HasPlusEntitlement;
        return new PurchaseCtaState
        {
            ShowStandard = !standardEntitled,
            ShowPlus = !plusEntitled,
            StandardButtonText = PurchaseFlow.UpgradeButtonTextWithPrice,
            PlusButtonText = PurchaseFlow.PlusUpgradeButtonTextForEntitlement(standardEntitled),
            PlusPriceDisplay = PurchaseFlow.PlusPriceDisplayForEntitlement(standardEntitled),
            TrialBannerText = BuildTrialBannerText(trialSkippedCount),
            EnterKeyButtonText = standardEntitled && !plusEntitled
                ? Strings.Main_EnterPlusKey
                : Strings.Main_EnterKey
        };
    }

    /// <summary>
    /// Returns null only for an activated licence that already has Plus.
    /// </summary>
    private static string? BuildTrialBannerText(int trialSkippedCount)
    {
        var status = App.LicenseManager.GetStatus();
        var standardPrice = StandardPriceDisplay;
        var plusPrice = PlusAddonPriceDisplay;
        var plusBundlePrice = PlusBundlePriceDisplay;

        // An activated licence without Plus is offered the Plus add-on price. The trial branches
        // below quote the Standard price and the bundle price instead.
        if (status.State == WpdConverter.Core.Licensing.LicenseState.Activated)
        {
            return App.HasPlusEntitlement
                ? null
                : string.Format(Strings.Completion_StandardActivePlusFormat, plusPrice);
        }

        // Files skipped by the trial limit take priority over the remaining-files message.
        if (trialSkippedCount > 0)
        {
            // A count of 1 uses the singular format without the count. A count of 3 uses the
            // plural format with 3 as its first argument.
            return trialSkippedCount == 1
                ? string.Format(Strings.Completion_TrialSkippedOneFormat, standardPrice, plusBundlePrice)
                : string.Format(Strings.Completion_TrialSkippedManyFormat, trialSkippedCount, standardPrice, plusBundlePrice);
        }

        // With no skips, the text shows the files remaining out of the trial limit, taken from the
        // licence status and the manager.
        return string.Format(
            Strings.Completion_TrialRemainingFormat,
            status.TrialFilesRemaining,
            App.LicenseManager.TrialFileLimit,
            standardPrice,
            plusBundlePrice);
    }

    /// <summary>
    /// Candidates are checked in order and the first file that exists wins. If none exist the
    /// result is null.
    /// </summary>
    private static string? ResolvePlusPromoVideoPath() =>
        new[]
        {
            Path.Combine(AppContext.BaseDirectory, "Assets", "ConversionLibraryPromo.mp4"),
            Path.Combine(AppContext.BaseDirectory, "Assets", "Conversion-Library-Slideshow.mp4"),
            Path.Combine(AppContext.BaseDirectory, "Assets", "plus-experience.mp4")
        }.FirstOrDefault(File.Exists);

    /// <summary>
    /// The default file name uses local time to the second, for example
    /// ConversionReport_2024-01-05_134210.pdf.
    /// </summary>
    private static async void SavePdfReport(Window owner, ConversionResult result, TimeSpan elapsed,
                                            string outputFolder, OutputFormat format)
    {
        var saveDialog = new SaveFileWindow(
            Strings.SaveFile_Heading,
            Strings.Completion_SaveReportDescription,
            $"ConversionReport_{DateTime.Now:yyyy-MM-dd_HHmmss}.pdf",
            ".pdf",
            "PDF Files (*.pdf)|*.pdf") { Owner = owner };

        // Cancelling the dialog, or getting no selected path, leaves nothing written.
        if (saveDialog.ShowDialog() != true || saveDialog.SelectedFilePath is null)
            return;

        var path = saveDialog.SelectedFilePath;
        // Report generation gets the busy dialog's token, so the user can cancel it part way.
        await RunSaveOffUiAsync(owner, Strings.Completion_SavingReport,
            token => ReportService.GenerateConversionReportAsync(path, result, elapsed, outputFolder, format, token),
            () => PromptOpenSavedFile(owner, path, Strings.Completion_ReportSavedPrompt, Strings.Completion_ReportSavedTitle),
            Strings.Error, Strings.Completion_ReportFailedFormat).ConfigureAwait(true);
    }

    private static async void SaveCsv(Window owner, ConversionResult result)
    {
        var saveDialog = new SaveFileWindow(
            Strings.Completion_SaveCsvTitle,
            Strings.Completion_SaveCsvDescription,
            $"ConversionLog_{DateTime.Now:yyyy-MM-dd_HHmmss}.csv",
            ".csv",
            "CSV Files (*.csv)|*.csv") { Owner = owner };

        if (saveDialog.ShowDialog() != true || saveDialog.SelectedFilePath is null)
            return;

        var path = saveDialog.SelectedFilePath;
        await RunSaveOffUiAsync(owner, Strings.Completion_SavingCsv,
            token => Task.Run(() =>
            {
                // Cancellation is checked once before writing starts. WriteCsv itself runs to
                // completion once begun.
                token.ThrowIfCancellationRequested();
                WriteCsv(path, result);
            }, token),
            () => PromptOpenSavedFile(owner, path, Strings.Completion_CsvSavedPrompt, Strings.Completion_CsvSavedTitle),
            Strings.Error, Strings.Completion_CsvFailedFormat).ConfigureAwait(true);
    }

    private static void WriteCsv(string path, ConversionResult result)
    {
        var sb = new StringBuilder();
        // Every row has eight fields. Columns that do not apply to a status are left empty, and
        // numeric sizes are written without escaping.
        sb.AppendLine("Status,Source Path,Source File,Source Size (bytes),Output Path,Output File,Output Size (bytes),Error");

        foreach (var file in result.SuccessfulFiles)
            sb.AppendLine(string.Join(",",
                "Success",
                CsvEsc(file.SourceFile.FullPath),
                CsvEsc(file.SourceFile.FileName),
                file.SourceFile.FileSize,
                CsvEsc(file.OutputPath),
                CsvEsc(file.OutputFileName),
                file.OutputFileSize,
                ""));

        // Failed rows have no output size. The output file name is derived from the intended
        // output path.
        foreach (var (info, outputPath, error) in result.FailedFiles)
            sb.AppendLine(string.Join(",",
                "Failed",
                CsvEsc(info.FullPath),
                CsvEsc(info.FileName),
                info.FileSize,
                CsvEsc(outputPath),
                CsvEsc(Path.GetFileName(outputPath)),
                "",
                CsvEsc(error)));

        // Skipped rows leave all three output columns empty and put the skip reason in the Error
        // column.
        foreach (var (info, reason) in result.SkippedFiles)
            sb.AppendLine(string.Join(",",
                "Skipped",
                CsvEsc(info.FullPath),
                CsvEsc(info.FileName),
                info.FileSize,
                "",
                "",
                "",
                CsvEsc(reason)));

        // File.WriteAllText with Encoding.UTF8 writes a byte-order mark at the start of the file.
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
    }

    /// <summary>
    /// Runs work while a busy dialog is shown and the owner is disabled. It reports errors unless
    /// the user cancelled, and calls onSuccess only for an uncancelled completion.
    /// </summary>
    private static async Task RunSaveOffUiAsync(Window owner, string busyMessage,
                                                Func<CancellationToken, Task> work,
                                                Action onSuccess, string errorTitle, string errorFormat)
    {
        App.EnsurePreviewConfigured();
        // The busy dialog supplies the cancellation token. busyMessage is used as both its title
        // and its text.
        var busy = LibraryProgressDialog.Show(owner, busyMessage, busyMessage);
        // The prior enabled state is kept, so the finally block restores it rather than forcing
        // the owner to enabled.
        var wasEnabled = owner.IsEnabled;
        owner.IsEnabled = false;
        try
        {
            await work(busy.CancellationToken).ConfigureAwait(true);
            // Work that finishes after the user pressed cancel does not trigger the open-file
            // prompt.
            if (!busy.CancellationToken.IsCancellationRequested)
                onSuccess();
        }
        catch (OperationCanceledException) when (busy.CancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Failures that occur after the user cancelled are not reported.
            if (!busy.CancellationToken.IsCancellationRequested)
                LibraryMessageDialog.ShowInfo(owner, errorTitle, string.Format(errorFormat, ex.Message));
        }
        finally
        {
            // A failure to close the busy dialog is ignored, so the owner is still re-enabled.
            try { busy.Close(); } catch { }
            owner.IsEnabled = wasEnabled;
        }
    }

    /// <summary>
    /// The file opens through the shell only when the user chooses Open. Launch failures are
    /// ignored.
    /// </summary>
    private static void PromptOpenSavedFile(Window owner, string path, string message, string title)
    {
        if (!LibraryMessageDialog.Confirm(owner, title, message, Strings.Open, Strings.Close))
            return;
        try { Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true }); }
        catch { }
    }

    /// <summary>
    /// Null and empty values both become an empty field.
    /// </summary>
    private static string CsvEsc(string value)
    {
        if (string.IsNullOrEmpty(value))
            return "";
        // A value holding a comma, quote or newline is quoted with inner quotes doubled. For
        // example, a,"b" becomes "a,""b""".
        if (value.Contains(',') || value.Contains('"') || value.Contains('\n'))
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        return value;
    }
}
