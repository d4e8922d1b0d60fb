/*
 * Checks that every language in the main window's language menu has a text file with the same
 * names as the English file. Each text must also have the same format placeholders and line-break
 * escapes as its English one.
 */
using System.Text.RegularExpressions;

namespace WorksConverter.Tests;

/// <summary>The language menu's texts: src/Localization/Strings*.restext, which the App embeds.</summary>
public class LocalizationTests
{
    /// <summary>
    /// Found by walking up from the test output folder to the folder that holds the solution file.
    /// </summary>
    private static readonly string Src = Path.Combine(FindRoot(AppContext.BaseDirectory), "src");

    private static string FindRoot(string dir) =>
        File.Exists(Path.Combine(dir, "WorksConverter.sln")) ? dir : FindRoot(Path.GetDirectoryName(dir)!);

    /// <summary>Each name with what string.Format and the line break escape see in its text.</summary>
    private static Dictionary<string, string> Shapes(string file) => File.ReadAllLines(file)
        .Select(line => line.Split('=', 2))
        .ToDictionary(p => p[0], p => string.Join(" ", Regex.Matches(p[1], @"\{\d\}|\\n").Select(m => m.Value).Order()));

    [Fact]
    public void EveryLanguageOfTheMenu_HasEveryTextWithItsPlaceholders()
    {
        var english = Shapes(Path.Combine(Src, "Localization", "Strings.restext"));
        // Language tags come from the menu items wired to Language_Click; English is left out
        // because it is the file being compared against.
        var tags = Regex.Matches(File.ReadAllText(Path.Combine(Src, "MainWindow.xaml")), "Click=\"Language_Click\" Tag=\"([^\"]+)\"")
            .Select(m => m.Groups[1].Value).Where(tag => tag != "en").ToList();

        Assert.Equal(13, tags.Count);
        // Comparing whole dictionaries checks both that the same names are present and that each
        // text has the same shape.
        foreach (var tag in tags)
            Assert.Equal(english, Shapes(Path.Combine(Src, "Localization", $"Strings.{tag}.restext")));
    }
}
