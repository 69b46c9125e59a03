namespace TelephoneSip.UI;

/// <summary>Un champ du formulaire de compte SIP et la valeur que l'opérateur y attend.</summary>
public sealed record GuideField(string Label, string Value);
