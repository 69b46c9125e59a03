/*
 * Shows one help section at a time, picked from a topic list, and offers a live search over all
 * help text. The section panels sit in an array in the same order as the topic list items, so one
 * index drives both visibility and topic titles. The first search of two or more characters builds
 * an index once. It gathers text from each panel's logical tree plus every provider guide. Hits
 * must contain every query word after case and accent folding, and they replace the sections in a
 * results panel. Clicking a hit returns to its topic and first selects the matching guide if the
 * hit came from one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using ReleaseNotes = TelephoneSip.Core.ReleaseNotes;

namespace TelephoneSip.UI;

/// <summary>
/// Documentation interne : navigation par rubriques + recherche en direct sur tous
/// les textes (y compris les guides par opérateur).
/// </summary>
public partial class HelpWindow : Window
{
    /// <summary>
    /// The order must match TopicList items: ConfigTopic 0 is SectionConfig and ReleaseNotesTopic
    /// 11 is Section7, the last entry.
    /// </summary>
    private readonly FrameworkElement[] _sections;

    /// <summary>Section « Nouveautés » — dernier élément de la liste des rubriques.</summary>
    public const int ReleaseNotesTopic = 11;

    /// <summary>Rubrique « Mon opérateur » — s'ouvre directement depuis les paramètres.</summary>
    public const int ConfigTopic = 0;

    /// <summary>
    /// Stays null until the first search of at least two characters, then is reused for every later
    /// search.
    /// </summary>
    private List<SearchHit> _index;

    /// <summary>Un passage trouvé : où il se trouve et de quoi il traite.</summary>
    public sealed record SearchHit(string Topic, string Snippet, int Index, ProviderGuide Guide);

    /// <summary>Une étape numérotée d'un guide opérateur.</summary>
    public sealed record GuideStep(int Number, string Text);

    public HelpWindow()
    {
        InitializeComponent();
        // OnTopicChanged checks for null so that a selection change raised before this assignment
        // does nothing.
        _sections = new FrameworkElement[]
        {
            SectionConfig, Section0, Section1, Section2, Section3, Section4, Section5,
            SectionTodo, SectionNotifications, Section6, SectionPro, Section7,
        };

        // Nouveautés : alimentées par ReleaseNotes.Load().
        var releases = ReleaseNotes.Load();
        ReleaseList.ItemsSource = releases;
        // An empty release list shows the placeholder text instead.
        NoReleaseText.Visibility = releases.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Fiches opérateurs : alimentées par ProviderGuides.All.
        ProviderBox.ItemsSource = ProviderGuides.All;
        ProviderBox.SelectedIndex = 0;

        // If the list starts with no selection (-1), every section stays collapsed.
        ShowSection(TopicList.SelectedIndex);
    }

    /// <summary>Ouvre la fenêtre sur une rubrique donnée (utilisé depuis les paramètres).</summary>
    public void ShowTopic(int index)
    {
        // Clearing the query takes the results panel down. The section is then shown directly,
        // because setting SelectedIndex to its current value raises no selection change.
        SearchBox.Text = "";
        TopicList.SelectedIndex = index;
        ShowSection(index);
    }

    private void OnTopicChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_sections is null || TopicList.SelectedIndex < 0) return;
        // Picking a topic abandons any search in progress.
        if (SearchBox.Text.Length > 0) SearchBox.Text = "";
        ShowSection(TopicList.SelectedIndex);
    }

    private void ShowSection(int index)
    {
        SectionSearch.Visibility = Visibility.Collapsed;
        // Only the matching index becomes visible, so an out-of-range index such as -1 hides them
        // all.
        for (var i = 0; i < _sections.Length; i++)
            _sections[i].Visibility = i == index ? Visibility.Visible : Visibility.Collapsed;
    }

    // --- Fiches pas à pas par opérateur ---

    private void OnProviderChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ProviderBox.SelectedItem is not ProviderGuide guide) return;
        ProviderIntro.Text = guide.Intro;
        // Steps are numbered from 1: ["a","b"] becomes (1,"a"),(2,"b").
        ProviderSteps.ItemsSource = guide.Steps.Select((s, i) => new GuideStep(i + 1, s)).ToList();
        ProviderFields.ItemsSource = guide.Fields;
        ProviderTips.ItemsSource = guide.Tips;
    }

    private void OnGuideClick(object sender, RoutedEventArgs e)
    {
        if (ProviderBox.SelectedItem is ProviderGuide guide)
            try
            {
                // Shell execution hands the URL to the system's default handler. Any failure to
                // launch is silently ignored.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(guide.Url)
                {
                    UseShellExecute = true,
                });
            }
            catch { }
    }

    // --- Recherche en direct sur tous les textes de l'aide ---

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        var query = Normalize(SearchBox.Text.Trim());
        if (query.Length < 2)
        {
            // A query shorter than two characters restores the selected topic, or topic 0 when
            // nothing is selected (Max(0,-1)).
            if (SectionSearch.Visibility == Visibility.Visible)
                ShowSection(System.Math.Max(0, TopicList.SelectedIndex));
            return;
        }

        _index ??= BuildIndex();
        // Words split on spaces only. Each word must appear somewhere in the folded topic plus
        // snippet, in any order: "operateur sip" matches a topic with "Opérateur" and a snippet
        // with "SIP". At most 30 hits are kept, in index order, with sections before guides.
        var words = query.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        var hits = _index
            .Where(h => words.All(w => Normalize(h.Topic + " " + h.Snippet).Contains(w)))
            .Take(30)
            .ToList();

        SearchResults.ItemsSource = hits;
        // "1 résultat" for one hit, "3 résultats" for three.
        SearchTitle.Text = hits.Count > 0
            ? $"{hits.Count} résultat{(hits.Count > 1 ? "s" : "")} pour « {SearchBox.Text.Trim()} »"
            : $"Aucun résultat pour « {SearchBox.Text.Trim()} »";
        NoSearchResult.Visibility = hits.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        foreach (var panel in _sections) panel.Visibility = Visibility.Collapsed;
        SectionSearch.Visibility = Visibility.Visible;
    }

    private void OnSearchResultClick(object sender, RoutedEventArgs e)
    {
        // Each result element carries its SearchHit in Tag.
        if (sender is FrameworkElement { Tag: SearchHit hit })
        {
            if (hit.Guide is not null)
            {
                // Le résultat vient d'un guide opérateur : on l'y ramène directement
                ProviderBox.SelectedItem = hit.Guide;
            }
            // Guide hits carry ConfigTopic, so this opens "Mon opérateur" with that guide already
            // selected.
            ShowTopic(hit.Index);
        }
    }

    /// <summary>
    /// Indexe le texte de chaque section, guides opérateurs compris :
    /// la recherche devient ainsi exhaustive sans rien dupliquer.
    /// </summary>
    private List<SearchHit> BuildIndex()
    {
        var hits = new List<SearchHit>();
        for (var i = 0; i < _sections.Length; i++)
        {
            // The config panel's guide text is indexed from ProviderGuides.All below, so each hit
            // carries its guide reference.
            if (_sections[i] == SectionConfig) continue; // guides intégrés ci-dessous
            var topic = TopicName(i);
            // Texts of one or two characters and the topic's own heading are dropped as noise.
            foreach (var text in Texts(_sections[i]).Where(t => t.Length > 2 && t != topic))
                hits.Add(new SearchHit(topic, text, i, null));
        }
        foreach (var guide in ProviderGuides.All)
        {
            var topic = "Configurer ma ligne · " + guide.Name;
            hits.Add(new SearchHit(topic, guide.Intro, ConfigTopic, guide));
            foreach (var s in guide.Steps) hits.Add(new SearchHit(topic, s, ConfigTopic, guide));
            foreach (var f in guide.Fields) hits.Add(new SearchHit(topic, f.Label + " : " + f.Value, ConfigTopic, guide));
            foreach (var t in guide.Tips) hits.Add(new SearchHit(topic, t, ConfigTopic, guide));
        }
        return hits;
    }

    private string TopicName(int index)
    {
        // The title is the first TextBlock inside the list item's panel. Any other item shape
        // gives an empty title.
        if (TopicList.Items[index] is not ListBoxItem { Content: Panel stack }) return "";
        return stack.Children.OfType<TextBlock>().FirstOrDefault()?.Text ?? "";
    }

    private static IEnumerable<string> Texts(DependencyObject root)
    {
        // Walks the logical tree recursively. Children that are not DependencyObjects, such as
        // plain strings, are skipped.
        foreach (var child in LogicalTreeHelper.GetChildren(root))
        {
            if (child is TextBlock tb)
            {
                var text = tb.Text;
                if (string.IsNullOrWhiteSpace(text))
                    text = string.Concat(tb.Inlines.OfType<System.Windows.Documents.Run>().Select(r => r.Text));
                if (!string.IsNullOrWhiteSpace(text)) yield return text.Trim();
            }
            else if (child is DependencyObject d)
                foreach (var t in Texts(d)) yield return t;
        }
    }

    /// <summary>Minuscules + sans accents : « opérateur » tombe aussi sur « operateur ».</summary>
    private static string Normalize(string text)
    {
        var sb = new StringBuilder(text.Length);
        // FormD splits an accented letter into its base letter plus a combining mark, and dropping
        // NonSpacingMark removes the mark: "é" becomes "e". The typographic apostrophe maps to '
        // so typed quotes match.
        foreach (var c in text.ToLowerInvariant().Normalize(NormalizationForm.FormD))
        {
            var cat = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
            if (cat != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(c == '’' ? '\'' : c);
        }
        return sb.ToString();
    }
}
