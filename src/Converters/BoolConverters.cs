using System.Globalization;
using System.Windows.Data;

namespace WorksConverter.App.Converters;

/// <summary>True when the bound enum value equals the enum member named by the parameter; unknown names give false.</summary>
public sealed class EnumToBoolConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is Enum e && parameter is string name && Enum.TryParse(e.GetType(), name, out var member) && e.Equals(member);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var enumType = Nullable.GetUnderlyingType(targetType) ?? targetType;
        return value is true && parameter is string name && enumType.IsEnum && Enum.TryParse(enumType, name, out var member)
            ? member
            : Binding.DoNothing;
    }
}

/// <summary>Negates a bool both ways.</summary>
public sealed class InverseBoolConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is bool b ? !b : Binding.DoNothing;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is bool b ? !b : Binding.DoNothing;
}
