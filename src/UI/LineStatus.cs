namespace TelephoneSip.UI;

/// <summary>Statuts d'une ligne (available, dnd, forward, closed, vacation) et leurs libellés.</summary>
public static class LineStatus
{
    /// <summary>
    /// Libellé affiché d'un statut ; « ne pas déranger » prend le libellé choisi dans les réglages
    /// (<paramref name="dndLabel"/>), un statut inconnu vaut « Disponible ».
    /// </summary>
    public static string Label(string status, string dndLabel) => status switch
    {
        "vacation" => "Fermeture exceptionnelle",
        "closed" => "Bureaux fermés",
        "dnd" => dndLabel,
        "forward" => "Renvoi d'appels",
        _ => "Disponible"
    };
}
