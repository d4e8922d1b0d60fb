using System.IO;
using System.Windows;
using PmdConverter.Preview;
using PmdConverter.Preview.Views;
using WorksConverter.App.Views;

namespace WorksConverter.App;

/// <summary>The Conversion Library's entry points: opening it, and feeding its index from conversions.</summary>
public partial class App
{
    /// <summary>Plus is held when the activated licence key includes it.</summary>
    public static bool HasPlusEntitlement => LicenseManager.GetStatus().HasPlus;

    public static void EnsurePreviewConfigured()
    {
        if (!PreviewBootstrap.IsConfigured)
            PreviewBootstrap.Configure(Product);
    }

    /// <summary>Opens the library on the folder given, or on the most recent one.</summary>
    public static void OpenConversionLibrary(Window owner, string? folder = null)
    {
        folder ??= ConversionLibraryHost.GetRecentLibraries(1).FirstOrDefault()?.FolderPath;
        if (folder == null || !Directory.Exists(folder))
        {
            LibraryMessageDialog.ShowInfo(owner, "Conversion Library", folder == null
                ? "Your Conversion Library is empty: convert some files first."
                : "This library folder no longer exists:\n" + folder);
            return;
        }
        ConversionLibraryHost.Library.Remember(folder);
        CompletionDialog.RefreshMainWindowLibraryRecents(owner);
        new ConversionLibraryWindow(folder) { Owner = owner }.Show();
    }

    /// <summary>The library a run feeds: its export folder, or the source folder its outputs sit beside.</summary>
    public static string? ResolveLibraryIndexRoot(string? outputDir, string? sourceRoot) =>
        string.IsNullOrWhiteSpace(outputDir) ? sourceRoot : outputDir;

    /// <summary>Queues a converted file for the index (a relative path is taken under root).</summary>
    public static bool TryEnqueueLibraryIndex(string path, string? root)
    {
        try
        {
            ConversionLibraryHost.Library.Enqueue(Path.IsPathRooted(path) || string.IsNullOrEmpty(root) ? path : Path.Combine(root, path));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Indexes every queued file off the UI thread, whatever library it belongs to.</summary>
    public static bool TryFlushLibraryIndexInBackground(Window? owner, string? root)
    {
        try
        {
            var library = ConversionLibraryHost.Library;
            _ = Task.Run(() =>
            {
                try { library.Flush(); } catch { }
            });
            return true;
        }
        catch
        {
            return false;
        }
    }
}
