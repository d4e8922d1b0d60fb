using OpenMcdf;

namespace WpdConverter.Core.Conversion;

/// <summary>Recognises Works files by their content, whatever their extension.</summary>
public static class WorksFileDetector
{
    private static readonly byte[] OleSignature = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };

    /// <summary>The family of a Works file, or Unknown when the file is not one (or cannot be read).</summary>
    public static OutputFamily DetectFamily(string path)
    {
        try
        {
            var head = new byte[8];
            int read;
            using (var fs = File.OpenRead(path))
                read = fs.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
            if (read < 2) return OutputFamily.Unknown;
            if (read == 8 && head.AsSpan().SequenceEqual(OleSignature))
            {
                using var root = RootStorage.OpenRead(path, StorageModeFlags.None);
                return root.ContainsEntry("MN0") || root.ContainsEntry("CONTENTS") ? OutputFamily.Word : OutputFamily.Unknown;
            }
            if (head[0] < 6 && head[1] == 0xFE) return OutputFamily.Word;
            // Lotus-style BOF record: type 0x0000, length 2, version 0x0404-0x0406.
            if (read >= 6 && head[0] == 0 && head[1] == 0 && head[2] == 2 && head[3] == 0 && head[5] == 0x04 && head[4] is >= 0x04 and <= 0x06)
                return OutputFamily.Spreadsheet;
        }
        catch (Exception) { } // unreadable, short or damaged: not a Works file
        return OutputFamily.Unknown;
    }
}
