/*
 * Produces scaled PNG previews, basic size and date facts, and full EXIF tag lists for common
 * raster images, running each job on the thread pool. Previews are cached by full path, size limit
 * and last write time, so a changed file or a different size gets a new entry. The cache keeps
 * growing until ClearCache is called.
 */
using System.Collections.Concurrent;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using SkiaSharp;

namespace WpdConverter.Core.Preview;

public sealed class ImageBasicMetadata
{
    public string FileName { get; init; } = "";
    public long FileSize { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    /// <summary>EXIF DateTimeOriginal as "yyyy-MM-dd HH:mm:ss", or null.</summary>
    public string? DateTaken { get; init; }
}

/// <summary>Preview images (PNG, scaled down to fit) and their EXIF facts for the preview dialog.</summary>
public sealed class ImagePreviewService
{
    private static readonly string[] Extensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp" };

    private readonly ConcurrentDictionary<(string Path, int MaxSize, DateTime Written), byte[]> _cache = new();

    /// <summary>
    /// The check looks at the extension only, ignoring case; the file's content is not examined.
    /// </summary>
    public static bool IsPreviewable(string path) =>
        Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>The image as PNG bytes, scaled to fit maxSize × maxSize (never enlarged); empty when it cannot be decoded.</summary>
    public Task<byte[]> GeneratePreviewAsync(string path, int maxSize) => Task.Run(() =>
    {
        var key = (Path.GetFullPath(path), maxSize, File.GetLastWriteTimeUtc(path));
        if (_cache.TryGetValue(key, out var cached)) return cached;

        using var bitmap = SKBitmap.Decode(path);
        if (bitmap is null) return Array.Empty<byte>();
        // This is a fit-inside scale capped at 1: a 4000×3000 image with maxSize 800 gives 0.2 and
        // 800×600, while a 500×400 image keeps its size.
        var scale = Math.Min(1.0, Math.Min((double)maxSize / bitmap.Width, (double)maxSize / bitmap.Height));
        // Rounding can reach 0 for very thin images, so each side is kept at least 1 pixel.
        var width = Math.Max(1, (int)Math.Round(bitmap.Width * scale));
        var height = Math.Max(1, (int)Math.Round(bitmap.Height * scale));
        using var resized = scale < 1
            ? bitmap.Resize(new SKImageInfo(width, height), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear))
            : bitmap.Copy();
        using var data = resized.Encode(SKEncodedImageFormat.Png, 100);
        // The bytes are stored and returned together; two concurrent calls for the same key may
        // both decode, and the last store wins.
        return _cache[key] = data.ToArray();
    });

    public Task<ImageBasicMetadata> GetBasicMetadataAsync(string path) => Task.Run(() =>
    {
        using var codec = SKCodec.Create(path);
        string? taken = null;
        try
        {
            // Only the first EXIF SubIFD directory is used; a missing tag or unreadable metadata
            // leaves DateTaken null.
            var exif = ImageMetadataReader.ReadMetadata(path).OfType<ExifSubIfdDirectory>().FirstOrDefault();
            if (exif is not null && exif.TryGetDateTime(ExifDirectoryBase.TagDateTimeOriginal, out var date))
                taken = date.ToString("yyyy-MM-dd HH:mm:ss");
        }
        catch (ImageProcessingException)
        {
        }
        return new ImageBasicMetadata
        {
            FileName = Path.GetFileName(path),
            FileSize = new FileInfo(path).Length,
            Width = codec?.Info.Width ?? 0,
            Height = codec?.Info.Height ?? 0,
            DateTaken = taken,
        };
    });

    /// <summary>Every EXIF tag (name -> description); empty when the file has none.</summary>
    public Task<Dictionary<string, string>> GetFullExifAsync(string path) => Task.Run(() =>
    {
        var tags = new Dictionary<string, string>();
        try
        {
            foreach (var directory in ImageMetadataReader.ReadMetadata(path).OfType<ExifDirectoryBase>())
                foreach (var tag in directory.Tags)
                    tags.TryAdd(tag.Name, tag.Description ?? "");
        }
        catch (ImageProcessingException)
        {
        }
        return tags;
    });

    public void ClearCache() => _cache.Clear();
}
