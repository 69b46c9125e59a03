/*
 * Maps true to Collapsed and false, null or any other value to Visible, the opposite of the stock
 * converter.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TelephoneSip.UI;

/// <summary>L'inverse de BooleanToVisibilityConverter : vrai masque, faux affiche.</summary>
public sealed class InverseBooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Anything but Visible, Hidden included, converts back to true.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is not Visibility.Visible;
}
