/*
 * Cuts single country flags out of one embedded sprite sheet and hands them out as frozen WPF
 * images, keyed by region code. For looks the code up in Positions, loads the sheet on first use,
 * crops the flag's rectangle and caches the result, a null result included, so each region is
 * decoded at most once. Both the table and the cache ignore letter case. HeightFor reads only the
 * table and gives the flag's single-resolution height for layout, without touching the bitmap.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TelephoneSip.Core;

/// <summary>
/// Drapeau d'un pays, coupé dans la sprite des drapeaux du dialpad
/// (Assets/flags@2x.png). Chaque drapeau y a un emplacement de 20 px de large et d'une
/// hauteur propre (la sprite est en résolution double). On s'en sert aussi pour les pays du
/// répertoire, à la place des drapeaux système.
/// </summary>
public static class FlagSprite
{
    /// <summary>
    /// Results of For per region, including null entries for codes missing from the table or whose
    /// crop failed. It is also the lock object guarding both itself and _sheet.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> Cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The whole sprite sheet, loaded once on the first lookup of a known region and shared by
    /// every later crop.
    /// </summary>
    private static BitmapSource? _sheet;

    // (position horizontale, hauteur utile) de chaque drapeau dans la sprite.
    private static readonly Dictionary<string, (int CropX, int CropH)> Positions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["AC"] = (0, 10), ["AD"] = (22, 14), ["AE"] = (44, 10), ["AF"] = (66, 14), ["AG"] = (88, 14), ["AI"] = (110, 10),
        ["AL"] = (132, 15), ["AM"] = (154, 10), ["AO"] = (176, 14), ["AQ"] = (198, 14), ["AR"] = (220, 13), ["AS"] = (242, 10),
        ["AT"] = (264, 14), ["AU"] = (286, 10), ["AW"] = (308, 14), ["AX"] = (330, 13), ["AZ"] = (352, 10), ["BA"] = (374, 10),
        ["BB"] = (396, 14), ["BD"] = (418, 12), ["BE"] = (440, 15), ["BF"] = (460, 14), ["BG"] = (482, 12), ["BH"] = (504, 12),
        ["BI"] = (526, 12), ["BJ"] = (548, 14), ["BL"] = (570, 14), ["BM"] = (592, 10), ["BN"] = (614, 10), ["BO"] = (636, 14),
        ["BQ"] = (658, 14), ["BR"] = (680, 14), ["BS"] = (702, 10), ["BT"] = (724, 14), ["BV"] = (746, 15), ["BW"] = (768, 14),
        ["BY"] = (790, 10), ["BZ"] = (812, 14), ["CA"] = (834, 10), ["CC"] = (856, 10), ["CD"] = (878, 15), ["CF"] = (900, 14),
        ["CG"] = (922, 14), ["CH"] = (944, 15), ["CI"] = (961, 14), ["CK"] = (983, 10), ["CL"] = (1005, 14), ["CM"] = (1027, 14),
        ["CN"] = (1049, 14), ["CO"] = (1071, 14), ["CP"] = (1093, 14), ["CR"] = (1115, 12), ["CU"] = (1137, 10), ["CV"] = (1159, 12),
        ["CW"] = (1181, 14), ["CX"] = (1203, 10), ["CY"] = (1225, 14), ["CZ"] = (1247, 14), ["DE"] = (1269, 12), ["DG"] = (1291, 10),
        ["DJ"] = (1313, 14), ["DK"] = (1335, 15), ["DM"] = (1357, 10), ["DO"] = (1379, 14), ["DZ"] = (1401, 14), ["EA"] = (1423, 14),
        ["EC"] = (1445, 14), ["EE"] = (1467, 13), ["EG"] = (1489, 14), ["EH"] = (1511, 10), ["ER"] = (1533, 10), ["ES"] = (1555, 14),
        ["ET"] = (1577, 10), ["EU"] = (1599, 14), ["FI"] = (1621, 12), ["FJ"] = (1643, 10), ["FK"] = (1665, 10), ["FM"] = (1687, 11),
        ["FO"] = (1709, 15), ["FR"] = (1731, 14), ["GA"] = (1753, 15), ["GB"] = (1775, 10), ["GD"] = (1797, 12), ["GE"] = (1819, 14),
        ["GF"] = (1841, 14), ["GG"] = (1863, 14), ["GH"] = (1885, 14), ["GI"] = (1907, 10), ["GL"] = (1929, 14), ["GM"] = (1951, 14),
        ["GN"] = (1973, 14), ["GP"] = (1995, 14), ["GQ"] = (2017, 14), ["GR"] = (2039, 14), ["GS"] = (2061, 10), ["GT"] = (2083, 13),
        ["GU"] = (2105, 11), ["GW"] = (2127, 10), ["GY"] = (2149, 12), ["HK"] = (2171, 14), ["HM"] = (2193, 10), ["HN"] = (2215, 10),
        ["HR"] = (2237, 10), ["HT"] = (2259, 12), ["HU"] = (2281, 10), ["IC"] = (2303, 14), ["ID"] = (2325, 14), ["IE"] = (2347, 10),
        ["IL"] = (2369, 15), ["IM"] = (2391, 10), ["IN"] = (2413, 14), ["IO"] = (2435, 10), ["IQ"] = (2457, 14), ["IR"] = (2479, 12),
        ["IS"] = (2501, 15), ["IT"] = (2523, 14), ["JE"] = (2545, 12), ["JM"] = (2567, 10), ["JO"] = (2589, 10), ["JP"] = (2611, 14),
        ["KE"] = (2633, 14), ["KG"] = (2655, 12), ["KH"] = (2677, 13), ["KI"] = (2699, 10), ["KM"] = (2721, 12), ["KN"] = (2743, 14),
        ["KP"] = (2765, 10), ["KR"] = (2787, 14), ["KW"] = (2809, 10), ["KY"] = (2831, 10), ["KZ"] = (2853, 10), ["LA"] = (2875, 14),
        ["LB"] = (2897, 14), ["LC"] = (2919, 10), ["LI"] = (2941, 12), ["LK"] = (2963, 10), ["LR"] = (2985, 11), ["LS"] = (3007, 14),
        ["LT"] = (3029, 12), ["LU"] = (3051, 12), ["LV"] = (3073, 10), ["LY"] = (3095, 10), ["MA"] = (3117, 14), ["MC"] = (3139, 15),
        ["MD"] = (3160, 10), ["ME"] = (3182, 10), ["MF"] = (3204, 14), ["MG"] = (3226, 14), ["MH"] = (3248, 11), ["MK"] = (3270, 10),
        ["ML"] = (3292, 14), ["MM"] = (3314, 14), ["MN"] = (3336, 10), ["MO"] = (3358, 14), ["MP"] = (3380, 10), ["MQ"] = (3402, 14),
        ["MR"] = (3424, 14), ["MS"] = (3446, 10), ["MT"] = (3468, 14), ["MU"] = (3490, 14), ["MV"] = (3512, 14), ["MW"] = (3534, 14),
        ["MX"] = (3556, 12), ["MY"] = (3578, 10), ["MZ"] = (3600, 14), ["NA"] = (3622, 14), ["NC"] = (3644, 10), ["NE"] = (3666, 15),
        ["NF"] = (3686, 10), ["NG"] = (3708, 10), ["NI"] = (3730, 12), ["NL"] = (3752, 14), ["NO"] = (3774, 15), ["NP"] = (3796, 15),
        ["NR"] = (3811, 10), ["NU"] = (3833, 10), ["NZ"] = (3855, 10), ["OM"] = (3877, 10), ["PA"] = (3899, 14), ["PE"] = (3921, 14),
        ["PF"] = (3943, 14), ["PG"] = (3965, 15), ["PH"] = (3987, 10), ["PK"] = (4009, 14), ["PL"] = (4031, 13), ["PM"] = (4053, 14),
        ["PN"] = (4075, 10), ["PR"] = (4097, 14), ["PS"] = (4119, 10), ["PT"] = (4141, 14), ["PW"] = (4163, 13), ["PY"] = (4185, 11),
        ["QA"] = (4207, 8), ["RE"] = (4229, 14), ["RO"] = (4251, 14), ["RS"] = (4273, 14), ["RU"] = (4295, 14), ["RW"] = (4317, 14),
        ["SA"] = (4339, 14), ["SB"] = (4361, 10), ["SC"] = (4383, 10), ["SD"] = (4405, 10), ["SE"] = (4427, 13), ["SG"] = (4449, 14),
        ["SH"] = (4471, 10), ["SI"] = (4493, 10), ["SJ"] = (4515, 15), ["SK"] = (4537, 14), ["SL"] = (4559, 14), ["SM"] = (4581, 15),
        ["SN"] = (4603, 14), ["SO"] = (4625, 14), ["SR"] = (4647, 14), ["SS"] = (4669, 10), ["ST"] = (4691, 10), ["SV"] = (4713, 12),
        ["SX"] = (4735, 14), ["SY"] = (4757, 14), ["SZ"] = (4779, 14), ["TA"] = (4801, 10), ["TC"] = (4823, 10), ["TD"] = (4845, 14),
        ["TF"] = (4867, 14), ["TG"] = (4889, 13), ["TH"] = (4911, 14), ["TJ"] = (4933, 10), ["TK"] = (4955, 10), ["TL"] = (4977, 10),
        ["TM"] = (4999, 14), ["TN"] = (5021, 14), ["TO"] = (5043, 10), ["TR"] = (5065, 14), ["TT"] = (5087, 12), ["TV"] = (5109, 10),
        ["TW"] = (5131, 14), ["TZ"] = (5153, 14), ["UA"] = (5175, 14), ["UG"] = (5197, 14), ["UM"] = (5219, 11), ["UN"] = (5241, 14),
        ["US"] = (5263, 11), ["UY"] = (5285, 14), ["UZ"] = (5307, 10), ["VA"] = (5329, 15), ["VC"] = (5346, 14), ["VE"] = (5368, 14),
        ["VG"] = (5390, 10), ["VI"] = (5412, 14), ["VN"] = (5434, 14), ["VU"] = (5456, 12), ["WF"] = (5478, 14), ["WS"] = (5500, 10),
        ["XK"] = (5522, 15), ["YE"] = (5544, 14), ["YT"] = (5566, 14), ["ZA"] = (5588, 14), ["ZM"] = (5610, 14), ["ZW"] = (5632, 10),
    };

    /// <summary>Drapeau du pays ; null s'il n'est pas dans la sprite.</summary>
    public static ImageSource? For(string? region)
    {
        // Null or empty codes return before taking the lock and are never cached.
        if (string.IsNullOrEmpty(region)) return null;

        // The lock serialises the lazy load of _sheet and the check-then-insert on Cache, so two
        // threads cannot both decode the sheet or race on the dictionary.
        lock (Cache)
        {
            // A cached null counts as a hit too, so unknown regions and earlier failures come back
            // null without another lookup or load attempt.
            if (Cache.TryGetValue(region, out var hit)) return hit;

            ImageSource? image = null;
            // Codes absent from the table skip the bitmap work entirely and fall through with
            // image still null.
            if (Positions.TryGetValue(region, out var pos))
            {
                // Any exception while loading or cropping leaves image null, and that null is then
                // cached like a missing region.
                try
                {
                    // The pack URI names a resource compiled into the application; a problem
                    // loading it surfaces here or in the crop and is caught below.
                    _sheet ??= new BitmapImage(new Uri("pack://application:,,,/Assets/flags@2x.png"));
                    // Table values are in single-resolution pixels, so the offset and height are
                    // doubled and the 20 px slot becomes 40 wide. For "FR" = (1731, 14) this crops
                    // x 3462, y 0, 40 wide, 28 high. Every flag starts at the sheet's top row.
                    var cropped = new CroppedBitmap(_sheet, new Int32Rect(pos.CropX * 2, 0, 40, pos.CropH * 2));
                    // Freezing makes the crop read-only, which lets the cached image be shared
                    // across threads and used in several places.
                    cropped.Freeze();
                    image = cropped;
                }
                catch (Exception) { image = null; }
            }

            // Stored whatever the outcome, so a failed crop is not retried on later calls.
            Cache[region] = image;
            return image;
        }
    }

    /// <summary>Hauteur du drapeau dans la sprite ; 15 si le pays n'y figure pas.</summary>
    public static double HeightFor(string? region) =>
        region != null && Positions.TryGetValue(region, out var p) ? p.CropH : 15;
}
