/*
 * Sets up the test run's isolated storage: a unique temp root whose data and config folders
 * replace XDG_DATA_HOME and XDG_CONFIG_HOME before any test runs. It also provides helpers that
 * make unique subfolders and write the Works sample files the tests scan.
 */
using System.Runtime.CompilerServices;
using System.Text;

namespace WorksConverter.Tests;

/// <summary>Gives the test run its own per-user data folder, as a new user of this machine would have.</summary>
internal static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "wc-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// A module initializer runs once when the test assembly loads, ahead of any test, so no test
    /// sees the real per-user folders.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Path.Combine(Root, "data"));
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
    }

    public static string NewDir(string name)
    {
        // Eight hex characters of a new GUID keep repeated names such as "preview" apart.
        var dir = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }
}

/// <summary>Works files the tests make: a word-processor body LibreOffice reads, and a Lotus-style spreadsheet.</summary>
internal static class WorksSamples
{
    public static string WriteWps(string path, string text = "Hello Works")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0 Arial;}}\\f0\\fs24 " + text + "\\par}");
        return path;
    }

    public static string WriteWks(string path, string label = "Total", double number = 42)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var w = new BinaryWriter(File.Create(path));
        // Each record is a 2-byte type and a 2-byte body length, both written little-endian by
        // BinaryWriter, followed by the body. The empty 0x0001 record comes last.
        void Record(ushort type, byte[] body) { w.Write(type); w.Write((ushort)body.Length); w.Write(body); }
        Record(0x0000, BitConverter.GetBytes((ushort)0x0404));
        var labelBody = new List<byte> { 0xFF, 0, 0, 0, 0 };
        labelBody.AddRange(Encoding.ASCII.GetBytes("'" + label));
        labelBody.Add(0);
        Record(0x000F, labelBody.ToArray());
        var numberBody = new List<byte> { 0xFF, 1, 0, 0, 0 };
        numberBody.AddRange(BitConverter.GetBytes(number));
        Record(0x000E, numberBody.ToArray());
        Record(0x0001, Array.Empty<byte>());
        return path;
    }
}
