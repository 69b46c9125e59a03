using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace TelephoneSip.UI;

/// <summary>
/// Présente une géométrie (icône) comme contenu : la géométrie est dessinée par une
/// <see cref="IconView"/> qui occupe la place de son hôte et en prend la couleur.
/// </summary>
public sealed class GeometryWrapConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is Geometry geometry ? Wrap(geometry) : null;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    /// <summary>Une icône à la taille de son hôte (pas les 20 × 20 par défaut).</summary>
    internal static IconView Wrap(Geometry geometry) =>
        new() { Data = geometry, Width = double.NaN, Height = double.NaN };
}
