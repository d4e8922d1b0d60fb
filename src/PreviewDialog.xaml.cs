/*
 * Shows image files one at a time from a list, with a preview image, basic file details and an
 * EXIF list that is fetched only when its expander is open. The previous and next buttons move
 * _currentIndex and call LoadCurrentFile. That method resets the panels, fetches the preview and
 * the metadata together, and drops any result whose file is no longer the one shown. When a
 * selection set is passed in, a checkbox adds the current path to that same set or removes it. The
 * _updatingCheckBox flag stops the code's own updates to the checkbox from being written back to
 * the set. Closing the window clears the preview service's cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using WpdConverter.Core.Preview;

namespace WorksConverter.App.Views
{
    public partial class PreviewDialog : Window
    {
        private readonly ImagePreviewService _previewService = new();
        private readonly List<string> _filePaths;
        /// <summary>
        /// Null hides the checkbox. Otherwise it is the caller's own set, edited in place, so the
        /// caller sees the choices after the dialog closes.
        /// </summary>
        private readonly HashSet<string>? _selection;
        private int _currentIndex;
        /// <summary>
        /// Reset on each file load, so that EXIF for the new file is fetched again.
        /// </summary>
        private bool _exifLoaded;

        /// <summary>
        /// With one file and no selection, the navigation bar stays collapsed.
        /// </summary>
        public PreviewDialog(string filePath) : this(new List<string> { filePath }, 0, null) { }

        public PreviewDialog(List<string> filePaths, int startIndex, HashSet<string>? selection)
        {
            InitializeComponent();
            App.HookTitleBarTheme(this);

            _filePaths = filePaths;
            _selection = selection;
            // Keeps the start index within range: with 3 files, a start index of 5 becomes 2 and
            // -1 becomes 0.
            _currentIndex = Math.Clamp(startIndex, 0, Math.Max(0, filePaths.Count - 1));

            ExifExpander.Expanded += ExifExpander_Expanded;
            Loaded += (_, _) => LoadCurrentFile();
            UpdateNavigationBar();
        }

        private void UpdateNavigationBar()
        {
            // The bar also shows for a single file when a selection exists, so its checkbox can be
            // reached.
            NavigationBar.Visibility = _filePaths.Count > 1 || _selection != null
                ? Visibility.Visible : Visibility.Collapsed;

            // Shown one-based: index 0 of 3 files reads "1 / 3".
            NavigationText.Text = $"{_currentIndex + 1} / {_filePaths.Count}";
            PrevButton.IsEnabled = _currentIndex > 0;
            NextButton.IsEnabled = _currentIndex < _filePaths.Count - 1;

            SelectFileCheckBox.Visibility = _selection != null ? Visibility.Visible : Visibility.Collapsed;
            SyncCheckBox();
        }

        private void SyncCheckBox()
        {
            if (_selection == null) return;
            // Setting IsChecked can raise SelectFileCheckBox_Changed, which returns early while
            // this flag is set.
            _updatingCheckBox = true;
            SelectFileCheckBox.IsChecked = _selection.Contains(_filePaths[_currentIndex]);
            _updatingCheckBox = false;
        }

        private bool _updatingCheckBox;

        private void SelectFileCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (_updatingCheckBox || _selection == null) return;
            var path = _filePaths[_currentIndex];
            if (SelectFileCheckBox.IsChecked == true)
                _selection.Add(path);
            else
                _selection.Remove(path);
        }

        private void PreviousButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentIndex > 0)
            {
                _currentIndex--;
                LoadCurrentFile();
            }
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentIndex < _filePaths.Count - 1)
            {
                _currentIndex++;
                LoadCurrentFile();
            }
        }

        /// <summary>
        /// Async void, so the catch below must handle every failure. Each await is followed by a
        /// check that the user has not paged away.
        /// </summary>
        private async void LoadCurrentFile()
        {
            var filePath = _filePaths[_currentIndex];
            Title = $"Preview - {System.IO.Path.GetFileName(filePath)}";
            TitleBarText.Text = $"Preview — {System.IO.Path.GetFileName(filePath)}";
            UpdateNavigationBar();
            _exifLoaded = false;
            ExifList.ItemsSource = null;

            LoadingPanel.Visibility = Visibility.Visible;
            ContentPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Collapsed;
            PreviewImage.Source = null;

            try
            {
                if (!File.Exists(filePath))
                {
                    ShowError("File not found.");
                    return;
                }

                if (!ImagePreviewService.IsPreviewable(filePath))
                {
                    ShowError("Preview is only available for image files.");
                    return;
                }

                // Both tasks are started before either is awaited, so the preview and the metadata
                // load at the same time.
                var previewTask = _previewService.GeneratePreviewAsync(filePath, 900);
                var metadataTask = _previewService.GetBasicMetadataAsync(filePath);

                await Task.WhenAll(previewTask, metadataTask);
                // A file paged away from meanwhile leaves the panels to the file now shown.
                if (filePath != _filePaths[_currentIndex]) return;

                // Both tasks have already finished, so these awaits only take their results.
                var previewBytes = await previewTask;
                var metadata = await metadataTask;

                if (previewBytes == null || previewBytes.Length == 0)
                {
                    ShowError("Could not generate a preview for this file.");
                    return;
                }

                PreviewImage.Source = CreateBitmapFromBytes(previewBytes);

                FileNameText.Text = metadata.FileName;
                FileSizeText.Text = FormatFileSize(metadata.FileSize);
                // A width or height of zero or less is shown as a dash.
                DimensionsText.Text = metadata.Width > 0 && metadata.Height > 0 ? $"{metadata.Width} × {metadata.Height}" : "—";
                DateTakenText.Text = metadata.DateTaken ?? "—";

                LoadingPanel.Visibility = Visibility.Collapsed;
                ContentPanel.Visibility = Visibility.Visible;

                // An expander that is already open raises no further Expanded event, so the load
                // is started here.
                if (ExifExpander.IsExpanded) LoadExifData();
            }
            catch (Exception ex)
            {
                // Errors for a file the user has moved away from are ignored.
                if (filePath == _filePaths[_currentIndex]) ShowError($"Error loading preview: {ex.Message}");
            }
        }

        /// <summary>
        /// Both handlers share LoadExifDataAsync, which runs the fetch at most once per loaded
        /// file.
        /// </summary>
        private async void ExifExpander_Expanded(object sender, RoutedEventArgs e) => await LoadExifDataAsync();

        private async void LoadExifData() => await LoadExifDataAsync();

        private async Task LoadExifDataAsync()
        {
            // The flag is set before the await, so a second request during the fetch does not
            // start another one.
            if (_exifLoaded) return;
            _exifLoaded = true;
            // The path is read when the fetch starts. If the user pages on before it finishes,
            // the older result is dropped, and the list is left to the file now shown.
            var filePath = _filePaths[_currentIndex];
            try
            {
                var exif = await _previewService.GetFullExifAsync(filePath);
                if (filePath != _filePaths[_currentIndex]) return;
                if (exif == null || exif.Count == 0)
                {
                    // An anonymous item with Key and Value, the same shape as the real entries, so
                    // the list shows the message as a row.
                    ExifList.ItemsSource = new[] { new { Key = "EXIF", Value = "No EXIF metadata in this file." } };
                    return;
                }
                // Sorted by key, ignoring case, and projected to Key/Value items.
                ExifList.ItemsSource = exif.OrderBy(kvp => kvp.Key, StringComparer.OrdinalIgnoreCase).Select(kvp => new { kvp.Key, kvp.Value }).ToList();
            }
            catch
            {
                if (filePath == _filePaths[_currentIndex])
                    ExifList.ItemsSource = new[] { new { Key = "Error", Value = "Could not load EXIF data." } };
            }
        }

        private static BitmapImage CreateBitmapFromBytes(byte[] bytes)
        {
            var bitmap = new BitmapImage();
            using (var stream = new MemoryStream(bytes))
            {
                bitmap.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the stream can be disposed
                // afterwards. Freeze makes the bitmap immutable.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze();
            }
            return bitmap;
        }

        private void ShowError(string message)
        {
            LoadingPanel.Visibility = Visibility.Collapsed;
            ContentPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Visible;
            ErrorMessageText.Text = message;
        }

        private static string FormatFileSize(long bytes)
        {
            // 1048576 is 1024 × 1024. For example, 1572864 bytes reads "1.5 MB", while 512 bytes
            // falls through to "0.5 KB".
            if (bytes >= 1048576) return $"{bytes / 1048576.0:F1} MB";
            return $"{bytes / 1024.0:F1} KB";
        }

        private void CopyImage_Click(object sender, RoutedEventArgs e)
        {
            // Source is null while loading or after an error, so nothing is copied then.
            if (PreviewImage.Source is not BitmapSource bs) return;
            try { Clipboard.SetImage(bs); }
            catch (Exception ex) { MessageBox.Show($"Could not copy to clipboard: {ex.Message}", "Copy Failed", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The image is dropped before the service cache is cleared and the window closes.
            PreviewImage.Source = null;
            _previewService.ClearCache();
            Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double click toggles between maximized and normal; a single press drags the
            // window.
            if (e.ClickCount == 2)
                WindowState = WindowState == WindowState.Maximized
                    ? WindowState.Normal : WindowState.Maximized;
            else
                DragMove();
        }
    }
}
