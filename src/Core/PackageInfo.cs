using System.Runtime.InteropServices;

namespace TelephoneSip.Core;

/// <summary>
/// Détection du conditionnement : AlloDesk peut être exécuté tel quel ou sous la forme
/// d'un package MSIX (Microsoft Store).
/// </summary>
public static class PackageInfo
{
    public static bool IsPackaged { get; } = Detect();

    /// <summary>Un package MSIX a une identité (nom complet) ; sans package, l'appel
    /// renvoie APPMODEL_ERROR_NO_PACKAGE.</summary>
    private static bool Detect()
    {
        try
        {
            int length = 0;
            // With a zero length and no buffer, a packaged process gets a buffer-size error rather
            // than 15700. So any code other than 15700 counts as packaged.
            return GetCurrentPackageFullName(ref length, null) != AppModelErrorNoPackage;
        }
        catch (Exception) { return false; }
    }

    private const int AppModelErrorNoPackage = 15700;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int GetCurrentPackageFullName(
        ref int packageFullNameLength, [Out] char[]? packageFullName);
}
