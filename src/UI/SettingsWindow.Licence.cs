using System.Windows;
using TelephoneSip.Licensing;

namespace TelephoneSip.UI;

/// <summary>
/// La rubrique Licence : son état, l'activation par code reçu par e-mail ou par clé, et la
/// libération de ce poste. Chaque étape passe par LicenseManager, qui tient les contrôles.
/// </summary>
public partial class SettingsWindow
{
    /// <summary>Affiche l'état de la licence et l'étape d'activation en cours.</summary>
    private void RefreshLicence()
    {
        LicencePlanText.Text = _license.PlanLabel;
        LicenceStatusText.Text = _license.StatusText;
        var token = _license.HasKey ? _license.Token : null;
        LicenceDetailText.Text = token == null ? "" : string.Join(" · ",
            new[] { token.CustomerName, token.Email ?? token.AccountEmail, token.Seats > 1 ? token.Seats + " postes" : null }
                .Where(s => !string.IsNullOrEmpty(s)));
        LicenceDetailText.Visibility = LicenceDetailText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        LicenceServerText.Text = _license.LastServerMessage ?? "";
        LicenceServerText.Visibility = string.IsNullOrEmpty(_license.LastServerMessage) ? Visibility.Collapsed : Visibility.Visible;
        // An installed key is released or managed online; without one, the activation steps show.
        ActivatePanel.Visibility = _license.HasKey ? Visibility.Collapsed : Visibility.Visible;
        EmailStep.Visibility = _codeEmail == null ? Visibility.Visible : Visibility.Collapsed;
        CodeStep.Visibility = _codeEmail == null ? Visibility.Collapsed : Visibility.Visible;
        CodeSentText.Text = _codeEmail == null ? "" : "Saisissez le code à 6 chiffres envoyé à " + _codeEmail + ".";
        // The trial is offered, as in the Pro window, only to a computer that never used it.
        TrialPanel.Visibility = _license.Status == LicenseStatus.Free && !_license.TrialUsed ? Visibility.Visible : Visibility.Collapsed;
        ReleasePanel.Visibility = _license.HasKey ? Visibility.Visible : Visibility.Collapsed;
        ProInfoPanel.Visibility = _license.IsPro ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// La réponse s'affiche sous les étapes d'activation tant qu'elles sont visibles ; une fois
    /// une clé installée, elles sont masquées et la réponse vient en message.
    /// </summary>
    private void ShowLicenceMessage(string message, bool ok)
    {
        RefreshLicence();
        if (ActivatePanel.Visibility == Visibility.Visible)
        {
            LicenceMessageText.Text = message;
            LicenceMessageText.Foreground = ok ? Palette.Green : Palette.Red;
            LicenceMessageText.Visibility = Visibility.Visible;
        }
        else
        {
            LicenceMessageText.Visibility = Visibility.Collapsed;
            MessageWindow.Info(this, "Licence", message, warning: !ok);
        }
    }

    /// <summary>Aucune autre demande ne part tant qu'une réponse du serveur de licence est attendue.</summary>
    private void SetLicenceBusy(bool busy)
    {
        ActivatePanel.IsEnabled = !busy;
        ReleaseButton.IsEnabled = !busy;
    }

    /// <summary>Étape 1 : un code est envoyé à l'adresse d'achat (le bouton Renvoyer repart à la même adresse).</summary>
    private async void OnSendCodeClick(object sender, RoutedEventArgs e)
    {
        var email = (_codeEmail ?? LicenceEmailBox.Text).Trim();
        SetLicenceBusy(true);
        var result = await _license.RequestCodeAsync(email);
        SetLicenceBusy(false);
        if (result.Ok)
        {
            _codeEmail = email;
            LicenceCodeBox.Text = "";
        }
        ShowLicenceMessage(result.Message, result.Ok);
        if (result.Ok) LicenceCodeBox.Focus();
    }

    /// <summary>Étape 2 : le code reçu active ce poste ; si tous les postes sont pris, l'utilisateur en libère un.</summary>
    private async void OnVerifyCodeClick(object sender, RoutedEventArgs e)
    {
        if (_codeEmail == null) return;
        SetLicenceBusy(true);
        var outcome = await _license.VerifyCodeAsync(_codeEmail, LicenceCodeBox.Text);
        if (outcome.DeviceLimitReached && DeviceLimitWindow.Choose(this, outcome) is { } deviceId)
            outcome = await _license.ReleaseAndActivateAsync(outcome.Session!, deviceId);
        SetLicenceBusy(false);
        if (outcome.Ok)
        {
            _codeEmail = null;
            LicenceCodeBox.Text = "";
        }
        ShowLicenceMessage(outcome.Message, outcome.Ok);
    }

    private void OnChangeEmailClick(object sender, RoutedEventArgs e)
    {
        _codeEmail = null;
        LicenceCodeBox.Text = "";
        LicenceMessageText.Visibility = Visibility.Collapsed;
        RefreshLicence();
        LicenceEmailBox.Focus();
    }

    private async void OnActivateLicenceClick(object sender, RoutedEventArgs e)
    {
        SetLicenceBusy(true);
        var result = await _license.ActivateAsync(LicenceKeyBox.Text);
        SetLicenceBusy(false);
        if (result.Ok) LicenceKeyBox.Text = "";
        ShowLicenceMessage(result.Message, result.Ok);
    }

    /// <summary>Libère ce poste sur le serveur : la licence peut alors servir sur un autre ordinateur.</summary>
    private async void OnReleaseClick(object sender, RoutedEventArgs e)
    {
        if (!MessageWindow.Confirm(this, "Libérer ce poste ?",
                "Cet ordinateur repasse en version gratuite, et la licence peut être activée sur un autre poste.",
                "Libérer", "Annuler", danger: true))
            return;
        SetLicenceBusy(true);
        var result = await _license.DeactivateAsync();
        SetLicenceBusy(false);
        ShowLicenceMessage(result.Message, result.Ok);
    }

    private void OnManageOnlineClick(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ProWindow.BuyUrl) { UseShellExecute = true });
        }
        catch { }
    }
}
