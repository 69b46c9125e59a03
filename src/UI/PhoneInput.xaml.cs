using System.Windows.Controls;
using TelephoneSip.Core;

namespace TelephoneSip.UI;

/// <summary>Saisie d'un numéro avec son pays : le pays sert à lire un numéro national.</summary>
public partial class PhoneInput : UserControl
{
    public PhoneInput()
    {
        InitializeComponent();
        CountryPicker.Value = PhoneNumberFormatter.DefaultRegion;
    }

    /// <summary>Le numéro tel qu'il est saisi.</summary>
    public string Text => NumberBox.Text;

    /// <summary>Le numéro en E.164, lu dans le pays choisi ; null s'il n'est pas valide.</summary>
    public string? Normalized => PhoneNumberFormatter.Normalize(NumberBox.Text, Region);

    /// <summary>Affiche un numéro ; le pays suit celui du numéro quand il est reconnu.</summary>
    public void SetNumber(string? number)
    {
        NumberBox.Text = number ?? "";
        CountryPicker.Value = PhoneNumberFormatter.RegionOf(number) ?? PhoneNumberFormatter.DefaultRegion;
    }

    public void FocusNumber() => NumberBox.Focus();

    // CountryBox gives back the country's name: its region code comes from the formatter's list.
    private string? Region =>
        PhoneNumberFormatter.Countries.FirstOrDefault(c => c.Name == CountryPicker.Value)?.Region;
}
