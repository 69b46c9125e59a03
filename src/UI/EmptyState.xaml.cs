using System.Windows;
using System.Windows.Controls;

namespace TelephoneSip.UI;

/// <summary>Affichage d'un etat vide.</summary>
public partial class EmptyState : UserControl
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(EmptyState), new PropertyMetadata(""));

    /// <summary>Intitule affiche dans l'etat vide.</summary>
    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public EmptyState()
    {
        InitializeComponent();
    }
}
