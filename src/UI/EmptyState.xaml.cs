/*
 * A user control that displays an empty state. It exposes three string dependency properties,
 * Text, Title and Subtitle, for its markup to show, and its constructor does nothing beyond
 * loading that markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace TelephoneSip.UI;

/// <summary>Affichage d'un état vide.</summary>
public partial class EmptyState : UserControl
{
    /// <summary>
    /// Registering these values as dependency properties lets them be set, bound or styled from
    /// XAML. Each one defaults to an empty string, so a property that is never set reads as ""
    /// rather than null.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(EmptyState), new PropertyMetadata(""));

    /// <summary>Intitulé affiché dans l'état vide.</summary>
    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(EmptyState), new PropertyMetadata(""));

    public static readonly DependencyProperty SubtitleProperty =
        DependencyProperty.Register(nameof(Subtitle), typeof(string), typeof(EmptyState), new PropertyMetadata(""));

    /// <summary>Titre affiché au-dessus de l'intitulé.</summary>
    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    /// <summary>Précision affichée sous l'intitulé.</summary>
    public string Subtitle
    {
        get => (string)GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    public EmptyState()
    {
        InitializeComponent();
    }
}
