namespace TelephoneSip.UI;

/// <summary>Guide de configuration d'une ligne SIP chez un opérateur : présentation, étapes, valeurs à saisir, remarques et page en ligne.</summary>
public sealed record ProviderGuide(
    string Name,
    string Intro,
    List<string> Steps,
    List<GuideField> Fields,
    List<string> Tips,
    string Url);
