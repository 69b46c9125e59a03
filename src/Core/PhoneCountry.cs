using System.Windows.Media;

namespace TelephoneSip.Core;

/// <summary>Pays proposé au choix de l'indicatif : code région, nom affiché et indicatif.</summary>
public sealed class PhoneCountry
{
    public string Region { get; init; } = "";
    public string Name { get; init; } = "";
    public int DialCode { get; init; }

    public string DialCodeText => "+" + DialCode;

    /// <summary>
    /// Each read goes through FlagSprite, whose cache avoids cropping the same flag again.
    /// </summary>
    public ImageSource? Flag => FlagSprite.For(Region);

    public override string ToString() => Name + " (+" + DialCode + ")";
}
