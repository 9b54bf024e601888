using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Privalix.App.Converters;

/// <summary>Shows the element for true and collapses it otherwise.</summary>
/// <remarks>Pass "invert" as the parameter to reverse this.</remarks>
public sealed class BoolToVisibility : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only a boxed true counts as true; null and non-bool values give Collapsed.
        var flag = value is true;
        // A string parameter must equal "invert" exactly; any other parameter is ignored.
        if (parameter is "invert")
        {
            flag = !flag;
        }
        return flag ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// ConvertBack does not undo "invert"; it always maps Visible to true.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is Visibility v && v == Visibility.Visible;
}

/// <summary>Shows the element for non-blank text, a positive number or any other non-null value.</summary>
/// <remarks>Pass "invert" as the parameter to reverse this.</remarks>
public sealed class NotEmptyToVisibility : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only int is tested for positiveness; other numeric types such as long or double,
        // including zero, count as non-null and so are shown.
        var flag = value switch
        {
            string text => !string.IsNullOrWhiteSpace(text),
            int number => number > 0,
            null => false,
            _ => true,
        };
        if (parameter is "invert")
        {
            flag = !flag;
        }
        return flag ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// One-way only: visibility cannot be turned back into the original value.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
