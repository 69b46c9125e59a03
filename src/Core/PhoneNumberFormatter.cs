using System.Globalization;
using System.Text;
using PhoneNumbers;

namespace TelephoneSip.Core;

/// <summary>
/// Analyse, normalisation et mise en forme des numéros de téléphone (France par défaut),
/// et liste des pays avec leur indicatif.
/// </summary>
public static class PhoneNumberFormatter
{
    private static List<PhoneCountry>? _countries;

    /// <summary>Pays connus avec leur indicatif : la France en tête, puis par ordre alphabétique.</summary>
    public static IReadOnlyList<PhoneCountry> Countries
    {
        get
        {
            // The lazy build is not locked. Concurrent first reads may each build a list, and the
            // last one assigned wins.
            if (_countries == null)
            {
                var util = PhoneNumberUtil.GetInstance();
                var list = new List<PhoneCountry>();
                foreach (var region in util.GetSupportedRegions())
                {
                    string name;
                    // RegionInfo rejects some library region codes, such as non-ISO ones. Those
                    // keep the raw code as their name.
                    try { name = new RegionInfo(region).DisplayName; }
                    catch (ArgumentException) { name = region; }
                    list.Add(new PhoneCountry { Region = region, Name = name, DialCode = util.GetCountryCodeForRegion(region) });
                }
                // DefaultRegion always sorts first. The others are compared by French display
                // name, ignoring case.
                list.Sort((a, b) => a.Region == DefaultRegion ? -1
                    : b.Region == DefaultRegion ? 1
                    : string.Compare(a.Name, b.Name, CultureInfo.GetCultureInfo("fr-FR"), CompareOptions.IgnoreCase));
                _countries = list;
            }
            return _countries;
        }
    }

    /// <summary>Code région du numéro ; null s'il n'est pas reconnu.</summary>
    public static string? RegionOf(string? raw)
    {
        var n = TryParse(raw, DefaultRegion);
        return n != null ? PhoneNumberUtil.GetInstance().GetRegionCodeForNumber(n) : null;
    }

    /// <summary>Normalisation du numéro en E.164. null si le numéro est invalide.</summary>
    public static string? Normalize(string? raw, string? region = null)
    {
        // Without a leading +, the number is read as national to the given region or to FR.
        var n = TryParse(raw, region ?? DefaultRegion);
        if (n == null) return null;
        var util = PhoneNumberUtil.GetInstance();
        return util.IsValidNumber(n) ? util.Format(n, PhoneNumberFormat.E164) : null;
    }

    /// <summary>La partie nationale sans le préfixe national ("+33 6 99 99 99 99" →
    /// "6 99 99 99 99") ; le numéro tel quel s'il n'est pas reconnu.</summary>
    public static string NationalPart(string e164)
    {
        var n = TryParse(e164, DefaultRegion);
        if (n == null) return e164;
        var util = PhoneNumberUtil.GetInstance();
        var s = util.Format(n, PhoneNumberFormat.NATIONAL);
        var region = util.GetRegionCodeForNumber(n);
        // For FR the prefix is "0", so "06 99 99 99 99" becomes "6 99 99 99 99". Regions without a
        // prefix keep the national form unchanged.
        var prefix = region != null ? util.GetNddPrefixForRegion(region, true) ?? "" : "";
        if (prefix.Length > 0 && s.StartsWith(prefix, StringComparison.Ordinal))
            s = s[prefix.Length..].TrimStart([' ', '-', '(', ')']);
        return s;
    }

    private static PhoneNumber? TryParse(string? raw, string region)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try { return PhoneNumberUtil.GetInstance().Parse(raw.Trim(), region); }
        catch (NumberParseException) { return null; }
    }

    /// <summary>Ce qui a été composé : chiffres, * et #, un + initial devenant 00.
    /// null + message si la saisie est inexploitable.</summary>
    public static string? ToDialString(string? input, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(input))
        {
            error = "Saisissez un numéro, par exemple +33699999999.";
            return null;
        }

        var digits = new StringBuilder();
        bool plus = false;

        foreach (var c in input.Trim())
        {
            // '*' and '#' are kept so service codes can be dialled.
            if (c is >= '0' and <= '9' or '*' or '#')
            {
                digits.Append(c);
            }
            else if (c == '+' && digits.Length == 0 && !plus)
            {
                plus = true;
            }
            else if (c is ' ' or '.' or '-' or '(' or ')' or '\u00a0')
            {
                // Séparateurs de mise en forme (espacement des blocs), ignorés.
            }
            else
            {
                error = "Numéro invalide : seuls les chiffres, * et #, et un + initial sont acceptés.";
                return null;
            }
        }

        // The 2 to 20 limit counts digits, '*' and '#' together.
        if (digits.Length < 2 || digits.Length > 20)
        {
            error = "Numéro invalide. Exemple de format attendu : +33699999999.";
            return null;
        }

        // "+33 6 99 99 99 99" gives "0033699999999".
        return plus ? "00" + digits : digits.ToString();
    }

    public const string Hidden = "Numéro masqué";
    public const string DefaultRegion = "FR";

    public static string DigitsOnly(string? text)
    {
        var sb = new StringBuilder();
        foreach (var c in text ?? "")
            if (c is >= '0' and <= '9') sb.Append(c);
        return sb.ToString();
    }

    /// <summary>Clé canonique d'un numéro : "+33699999999" et "0699999999"
    /// donnent la même clé ("0699999999"), pour rattacher une fiche à un numéro
    /// quelle que soit la façon dont il est saisi.</summary>
    public static string ToKey(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var t = raw.Trim();
        bool plus = t.StartsWith("+", StringComparison.Ordinal);
        var d = DigitsOnly(t);
        // Input with no digit gives "", the same key as empty input.
        if (d.Length == 0) return "";
        if (plus) d = "00" + d;                                   // forme internationale normalisée
        // "0033" plus nine national digits is 13 characters. "+33699999999" → "0033699999999" →
        // "0699999999". Other countries keep the 00 form.
        if (d.StartsWith("0033", StringComparison.Ordinal) && d.Length == 13)
            return "0" + d[4..];                                  // FR → forme nationale
        return d;
    }

    /// <summary>Numéro affiché : format national pour un numéro français
    /// ("06 99 99 99 99"), international sinon. Les numéros masqués deviennent "Numéro masqué".</summary>
    public static string Format(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return Hidden;

        var trimmed = raw.Trim();
        var lower = trimmed.ToLowerInvariant();
        // Signalling placeholders for withheld caller IDs are shown as hidden, compared without
        // case.
        if (lower is "anonymous" or "unknown" or "unavailable" or "restricted")
            return Hidden;

        var digits = new StringBuilder();
        bool plus = trimmed.StartsWith("+", StringComparison.Ordinal);
        foreach (var c in trimmed)
            if (c is >= '0' and <= '9') digits.Append(c);
        // Text with no digit at all, such as a SIP user name, is shown as it stands.
        if (digits.Length == 0) return trimmed;

        // 1) numéro reconnu : format national s'il est français, international sinon.
        var n = TryParse(trimmed, DefaultRegion);
        if (n != null)
        {
            var util = PhoneNumberUtil.GetInstance();
            if (util.IsValidNumber(n))
            {
                bool french = util.GetRegionCodeForNumber(n) == DefaultRegion;
                return util.Format(n, french ? PhoneNumberFormat.NATIONAL : PhoneNumberFormat.INTERNATIONAL);
            }
        }

        // 2) formats non reconnus par libphonenumber (numéro court, etc.) :
        //    repli sur le formatage simple.
        var d = digits.ToString();
        // This fallback repeats the FR rule from ToKey for numbers the library rejects. "0033"
        // plus 9 digits, or "+33" plus 9 digits, become national.
        if (!plus && d.StartsWith("0033", StringComparison.Ordinal) && d.Length == 13)
            d = "0" + d[4..];
        else if (plus && d.StartsWith("33", StringComparison.Ordinal) && d.Length == 11)
            d = "0" + d[2..];
        else if (!plus && d.StartsWith("00", StringComparison.Ordinal))
            return "+" + d[2..];
        else if (plus)
            return "+" + d;

        // Only 10-digit numbers starting with 0 are grouped in pairs. Anything else returns bare
        // digits.
        if (d.Length == 10 && d[0] == '0')
            return string.Join(" ", d[..2], d[2..4], d[4..6], d[6..8], d[8..10]);

        return d;
    }
}
