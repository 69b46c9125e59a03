/*
 * Holds the fixed, in-code set of SIP line setup guides shown to users. It holds one general guide
 * and operator-specific ones. Each entry is a ProviderGuide built from six positional values: a
 * title, an introductory sentence, ordered steps, GuideField pairs that match a settings label to
 * a hint, extra remarks, and the address of a detailed page. The list is built once, when the
 * static class is first used, and is read through All. No code here changes it.
 */
using System.Collections.Generic;

namespace TelephoneSip.UI;

/// <summary>
/// Guides de configuration des lignes SIP, opérateur par opérateur. Chaque
/// guide renvoie à sa page détaillée en ligne.
/// </summary>
public static class ProviderGuides
{
    /// <summary>
    /// Base address for every guide's online page. Each entry appends a relative slug to it with
    /// plain string concatenation, so this value must keep its trailing slash and each slug must
    /// not start with one. Otherwise the joined address loses or doubles a separator. Slugs end
    /// with a slash in the same way.
    /// </summary>
    private const string Site = "https://softphone-vendor.example/guides/";

    /// <summary>
    /// The collection expression builds a List&lt;ProviderGuide&gt;, and each target-typed new(...)
    /// must follow the six-argument order of the entries around it. GuideField labels reuse the
    /// same strings across guides, such as "Identifiant / numéro", "Mot de passe", "Serveur /
    /// domaine", "Port" and "Transport", and each guide lists only the fields its line needs. For
    /// example, the general guide gives seven fields and the last guide gives six. A new guide
    /// should reuse these exact labels, so that the same setting reads the same way in every guide.
    /// </summary>
    public static readonly List<ProviderGuide> All =
    [
        new(
            "Tout opérateur SIP",
            "Toutes les lignes SIP se configurent avec les mêmes informations : un identifiant, un mot de passe et un serveur, fournis par l'opérateur ou par l'administrateur du standard.",
            [
                "Récupérez les identifiants SIP de la ligne dans l'espace client de l'opérateur, ou demandez-les à l'administrateur du standard.",
                "Dans ValdaRa, ouvrez Paramètres, rubrique Comptes SIP, Ajouter une ligne SIP, puis « Ajouter une ligne OVH » (tout se remplit seul) ou « Ajouter une ligne SIP manuellement » (identifiant, mot de passe, serveur).",
                "Laissez Port et Transport sur 5060 et UDP, sauf indication contraire de l'opérateur, puis Enregistrer : la pastille passe au vert."
            ],
            [
                new GuideField("Identifiant / numéro", "Le nom d'utilisateur SIP : numéro au format international (0033…, 33…), numéro de poste (100, 201…) ou identifiant libre."),
                new GuideField("Mot de passe", "Le mot de passe SIP de la ligne (pas celui de l'espace client)."),
                new GuideField("Serveur / domaine", "Le serveur SIP, par exemple sip.operateur.fr, ou l'adresse IP du standard."),
                new GuideField("Port", "5060 dans la grande majorité des cas, 5061 en TLS."),
                new GuideField("Transport", "UDP le plus souvent ; TCP ou TLS seulement si l'opérateur le demande."),
                new GuideField("Identifiant d'authentification", "Seulement s'il diffère de l'identifiant (3CX, Yeastar…)."),
                new GuideField("Proxy sortant", "Seulement si l'opérateur indique un proxy différent du serveur.")
            ],
            [
                "Les lignes des box grand public (Orange, Free, SFR, Bouygues Telecom) ne fournissent en général pas d'identifiants SIP utilisables dans un softphone.",
                "TLS et SRTP chiffrent la signalisation et le son : ne les activez que si l'opérateur les propose.",
                "ValdaRa utilise le codec G.711 (A-law et µ-law), accepté par la quasi-totalité des opérateurs."
            ],
            Site + "configurer-softphone-sip/"),

        new(
            "OVHcloud",
            "Une ligne SIP OVHcloud sans téléphone OVHcloud s'utilise directement dans ValdaRa. Une ligne livrée avec un téléphone OVHcloud ne peut pas être enregistrée sur un softphone.",
            [
                "Espace client OVHcloud, partie Télécom, puis VoIP & Fax : choisissez le groupe de téléphonie, puis la ligne.",
                "Onglet Gestion, Informations générales : le cadre Informations SIP indique le Login, le Domain et le Proxy sortant.",
                "Toujours dans l'onglet Gestion, cliquez sur Mot de passe SIP pour en définir un, et conservez-le."
            ],
            [
                new GuideField("Identifiant / numéro", "Le Login : le numéro au format international, par exemple 0033912345678."),
                new GuideField("Mot de passe", "Le mot de passe SIP défini dans l'onglet Gestion."),
                new GuideField("Serveur / domaine", "Le Domain affiché dans Informations SIP (recopiez la valeur exacte de votre ligne)."),
                new GuideField("Port", "5060"),
                new GuideField("Transport", "UDP (OVHcloud n'utilise que UDP)."),
                new GuideField("Proxy sortant", "Le Proxy sortant affiché dans Informations SIP, s'il diffère du domaine : sans lui, l'enregistrement échoue."),
                new GuideField("SRTP", "Désactivé.")
            ],
            [
                "Si la restriction SIP par IP est active (onglet Gestion), l'adresse de votre connexion Internet doit y figurer.",
                "Le bouton Mot de passe SIP est grisé quand la ligne est associée à un Plug & Phone."
            ],
            Site + "softphone-ovh/"),

        new(
            "Keyyo",
            "Keyyo fournit des identifiants SIP pour un équipement de votre choix : déclarez ValdaRa comme équipement « Autre » dans le Manager Keyyo.",
            [
                "Connectez-vous au Manager Keyyo et ouvrez la configuration de la ligne.",
                "Choisissez Associer un équipement, puis le type Autre.",
                "Keyyo affiche l'identifiant (33XXXXXXXXX) et le domaine ; cliquez sur Afficher le mot de passe."
            ],
            [
                new GuideField("Identifiant / numéro", "Le numéro au format 33XXXXXXXXX (sans le 0 initial)."),
                new GuideField("Mot de passe", "Le mot de passe affiché par le Manager Keyyo."),
                new GuideField("Serveur / domaine", "keyyo.net"),
                new GuideField("Port", "5060"),
                new GuideField("Transport", "UDP"),
                new GuideField("Proxy sortant", "keyyo.net, ou vide (identique au domaine).")
            ],
            [
                "Keyyo recommande de désactiver le SIP ALG du routeur ; le son utilise les ports UDP 35000 à 64999.",
                "Les identifiants ne valent que pour un seul équipement."
            ],
            Site + "softphone-keyyo/"),

        new(
            "Zadarma",
            "Zadarma propose le compte SIP principal et les postes du standard virtuel (PBX) : les deux fonctionnent dans ValdaRa, avec un serveur différent.",
            [
                "Compte SIP : le login est votre numéro SIP (6 chiffres) ; mot de passe dans Settings, SIP Connection.",
                "Poste du standard : login de la forme 1234-100 ; mot de passe dans MyPBX, Extension numbers."
            ],
            [
                new GuideField("Identifiant / numéro", "Le numéro SIP (compte SIP) ou le login du poste (1234-100)."),
                new GuideField("Mot de passe", "Le mot de passe SIP correspondant."),
                new GuideField("Serveur / domaine", "sip.zadarma.com (compte SIP) ou pbx.zadarma.com (poste du standard)."),
                new GuideField("Port", "5060 (5061 en TLS)."),
                new GuideField("Transport", "UDP, ou TCP si UDP ne fonctionne pas sur votre réseau."),
                new GuideField("Proxy sortant", "Vide.")
            ],
            [
                "En TLS (port 5061), Zadarma demande aussi le chiffrement du son : cochez SRTP dans les options avancées."
            ],
            Site + "softphone-zadarma/"),

        new(
            "3CX",
            "Sur 3CX (v20), ValdaRa se configure comme un téléphone SIP tiers, avec les identifiants du poste affichés par la console d'administration.",
            [
                "Console 3CX : Users, choisissez l'utilisateur, onglet IP Phone, puis Configure a phone.",
                "Cochez I will configure the phone myself : 3CX affiche Extension Number, Authentication ID, Password, 3CX FQDN et Port."
            ],
            [
                new GuideField("Identifiant / numéro", "L'Extension Number (numéro du poste)."),
                new GuideField("Mot de passe", "Le Password affiché par 3CX."),
                new GuideField("Serveur / domaine", "Le 3CX FQDN, par exemple entreprise.3cx.fr."),
                new GuideField("Port", "Le Port affiché par 3CX."),
                new GuideField("Identifiant d'authentification", "L'Authentication ID : il diffère du numéro de poste, c'est l'oubli le plus fréquent.")
            ],
            [
                "Pastille « Erreur SIP » avec le bon mot de passe : vérifiez l'Authentication ID.",
                "Pour un poste hors du bureau, 3CX passe par un SBC ou un router phone, à choisir dans la même boîte de dialogue."
            ],
            Site + "softphone-3cx/"),

        new(
            "Asterisk et FreePBX",
            "Sur Asterisk ou FreePBX, ValdaRa s'enregistre comme n'importe quel poste SIP : numéro de l'extension, mot de passe et adresse du serveur.",
            [
                "FreePBX : créez ou ouvrez l'extension (de préférence en PJSIP) et notez son numéro et son Secret.",
                "Asterisk (pjsip.conf) : endpoint, auth (username, password) et aor avec max_contacts à 1 ou plus."
            ],
            [
                new GuideField("Identifiant / numéro", "Le numéro de l'extension (username de la section auth)."),
                new GuideField("Mot de passe", "Le Secret de l'extension (password sous Asterisk)."),
                new GuideField("Serveur / domaine", "L'adresse IP ou le nom du serveur."),
                new GuideField("Port", "5060 pour PJSIP (5160 pour chan_sip sur FreePBX récent)."),
                new GuideField("Transport", "UDP, sauf transport TCP ou TLS configuré sur le serveur.")
            ],
            [
                "L'extension doit autoriser G.711 (ulaw ou alaw), ce qui est le cas par défaut."
            ],
            Site + "softphone-asterisk-freepbx/"),

        new(
            "Yeastar",
            "Sur un Yeastar P-Series, ValdaRa utilise les identifiants d'enregistrement du poste, distincts du numéro de poste.",
            [
                "Interface Yeastar : Extension and Trunk, Extension, puis modifiez le poste.",
                "Notez le numéro du poste, le Registration Name et le Registration Password ; le port SIP est dans System, Network, Service Ports."
            ],
            [
                new GuideField("Identifiant / numéro", "Le numéro du poste."),
                new GuideField("Mot de passe", "Le Registration Password."),
                new GuideField("Serveur / domaine", "L'adresse IP du Yeastar, ou son nom de domaine pour un poste distant."),
                new GuideField("Port", "Le port SIP indiqué dans Service Ports."),
                new GuideField("Identifiant d'authentification", "Le Registration Name."),
                new GuideField("Transport", "UDP ; TCP et TLS doivent d'abord être activés sur le Yeastar.")
            ],
            [
                "Par défaut, un poste Yeastar n'accepte qu'un appareil connecté : augmentez IP Phone Concurrent Registrations pour garder aussi un téléphone de bureau."
            ],
            Site + "softphone-yeastar/")
    ];
}
