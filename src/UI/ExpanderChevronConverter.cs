using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace TelephoneSip.UI;

/// <summary>
/// Chevron d'un bloc dépliable, présenté comme contenu : vers le haut s'il est déplié, vers le
/// bas sinon — la géométrie que donne aussi <see cref="ConversationGroup.ChevronIcon"/>.
/// </summary>
public sealed class ExpanderChevronConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        GeometryWrapConverter.Wrap(Chevron(value is true));

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    /// <summary>Chevron vers le haut pour un bloc déplié, vers le bas sinon.</summary>
    internal static Geometry Chevron(bool expanded) => (Geometry)Application.Current.FindResource(
        expanded ? "Icon.ChevronUp" : "Icon.ChevronDown");
}
