namespace TelephoneSip.Core;

/// <summary>
/// Liens tel: / callto: cliqués dans un navigateur ("Appeler avec AlloDesk").
/// </summary>
public static class TelLink
{
    /// <summary>Le numéro de la ligne de commande si AlloDesk a été lancé par
    /// un lien tel: / callto:, null sinon.</summary>
    public static string? ExtractNumber(string[] arguments)
    {
        // The first argument that parses as a link wins. Other arguments are ignored.
        foreach (var a in arguments)
            if (Parse(a) is string n) return n;
        return null;
    }

    /// <summary>Le numéro d'un lien tel: / callto:, sans encodage ni paramètres
    /// ("tel:%2B33699999999;ext=1" → "+33699999999"). null si ce n'en est pas un.</summary>
    public static string? Parse(string? link)
    {
        if (string.IsNullOrWhiteSpace(link)) return null;
        var s = link.Trim().Trim('"');

        string rest;
        if (s.StartsWith("tel:", StringComparison.OrdinalIgnoreCase)) rest = s[4..];
        else if (s.StartsWith("callto:", StringComparison.OrdinalIgnoreCase)) rest = s[7..];
        else return null;

        rest = rest.TrimStart('/');
        // Parameters are cut before unescaping, so an encoded ';' or '?' stays part of the number.
        var semi = rest.IndexOfAny([';', '?']);
        if (semi >= 0) rest = rest[..semi];
        // An invalid escape sequence leaves the text as it was instead of rejecting the link.
        try { rest = Uri.UnescapeDataString(rest); } catch { }
        rest = rest.Trim().TrimEnd('/');
        return rest.Length > 0 ? rest : null;
    }
}
