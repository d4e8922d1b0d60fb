/*
 * Holds the search-trial text, whose two placeholders are the searches left and the limit, and
 * formats such texts with the current culture.
 */
using System.Globalization;

namespace PmdConverter.Preview.Localization;

public static class LibraryStrings
{
    public const string SearchTrial_Remaining = "{0} of {1} free library searches left";

    public static string Format(string format, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, format, args);
}
