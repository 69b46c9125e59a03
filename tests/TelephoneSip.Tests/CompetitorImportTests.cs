/*
 * Checks CompetitorImport.TryRead, which takes the path of another softphone's settings or
 * contacts file and returns a source naming the software, with its accounts and contacts, or null
 * when the file is not recognised. Each test writes its fixture files into a new folder. The
 * settings file and its Contacts.xml sit side by side there, and TryRead is given only the
 * settings path. The assertions pin down the reader's rules: ports derived from the transport,
 * upper-case transport names, accounts dropped when they lack data, and unnamed contacts named by
 * their number.
 */
using TelephoneSip.Configuration;
using Xunit;

namespace TelephoneSip.Tests;

/// <summary>Accounts and contacts read from another softphone's own files.</summary>
public sealed class CompetitorImportTests
{
    [Fact]
    public void MicroSipAccountsAndContactsAreRead()
    {
        // A new folder keeps this test's Contacts.xml apart from other tests, since the reader is
        // given only the settings path and the contacts come from the same folder.
        var folder = TestEnvironment.NewFolder();
        var ini = Path.Combine(folder, "microsip.ini");
        // The file is written as UTF-16 (Encoding.Unicode), so the reader must handle that
        // encoding. Account3 has no username and is not among the two accounts read back. Account2
        // has an empty server, so its domain is expected to act as the server.
        File.WriteAllText(ini, """
            [Settings]
            accountId=1
            [Account1]
            label=Bureau
            server=sip.example.net:5070
            proxy=
            domain=sip.example.net
            username=100
            password=secret
            authID=auth100
            displayName=Accueil
            transport=tcp
            SRTP=mandatory
            [Account2]
            label=
            server=
            domain=voip.example.org
            username=0033972000000
            transport=tls
            SRTP=
            [Account3]
            label=Sans identifiant
            server=sip.example.net
            """, System.Text.Encoding.Unicode);
        // The second contact has an empty name and is expected back named by its own number, 201.
        File.WriteAllText(Path.Combine(folder, "Contacts.xml"), """
            <?xml version="1.0"?>
            <contacts>
            <contact number="0612345678" name="Marie Dupont" firstname="" lastname="" email="" presence="0" starred="0"/>
            <contact number="201" name="" presence="0"/>
            </contacts>
            """);

        // The null-forgiving operator only silences the compiler; a null result would fail on the
        // next line with a NullReferenceException.
        var source = CompetitorImport.TryRead(ini)!;

        Assert.Equal("MicroSIP", source.Software);
        Assert.Equal(2, source.Accounts.Count);
        var first = source.Accounts[0];
        // Port 5070 is taken from the server's host:port. Transport "tcp" comes back as "TCP", the
        // empty proxy becomes null, and SRTP=mandatory maps to true.
        Assert.Equal(("Bureau", "100", "sip.example.net", 5070, "TCP", "auth100", null, true, "Accueil"),
            (first.Label, first.User, first.Server, first.Port, first.Transport, first.AuthUser, first.OutboundProxy, first.Srtp, first.DisplayName));
        var second = source.Accounts[1];
        // No port is written, so TLS gives the expected 5061. An empty SRTP value reads as false.
        Assert.Equal(("voip.example.org", 5061, "TLS", false), (second.Server, second.Port, second.Transport, second.Srtp));
        Assert.Equal([("Marie Dupont", "0612345678"), ("201", "201")], source.Contacts);
    }

    [Fact]
    public void ZoiperSipAccountsAndContactsAreRead()
    {
        var folder = TestEnvironment.NewFolder();
        var config = Path.Combine(folder, "Config.xml");
        // The second account uses protocol iax and is left out, so only the SIP account remains.
        // An auth username is present but its use flag is false, so AuthUser is expected to be
        // null. The outbound proxy is kept as written, port included.
        File.WriteAllText(config, """
            <?xml version="1.0" encoding="UTF-8"?>
            <options>
              <accounts>
                <account>
                  <name>Ligne directe</name>
                  <username>200</username>
                  <password>secret</password>
                  <protocol>sip</protocol>
                  <SIP_domain>pbx.example.com</SIP_domain>
                  <SIP_use_outbound_proxy>true</SIP_use_outbound_proxy>
                  <SIP_outbound_proxy>proxy.example.com:5080</SIP_outbound_proxy>
                  <SIP_use_auth_username>false</SIP_use_auth_username>
                  <SIP_auth_username>ignore</SIP_auth_username>
                  <SIP_caller_id>Service client</SIP_caller_id>
                  <SIP_transport_type>tls</SIP_transport_type>
                  <SIP_use_srtp>true</SIP_use_srtp>
                </account>
                <account>
                  <name>IAX</name>
                  <username>300</username>
                  <protocol>iax</protocol>
                  <IAX_host>iax.example.com</IAX_host>
                </account>
              </accounts>
            </options>
            """);
        // A contact's name comes from its first and last names, or else from its company. The
        // number is read either from the nested phone/phone element or from phone_number. The
        // third contact has no number and is dropped.
        File.WriteAllText(Path.Combine(folder, "Contacts.xml"), """
            <contacts>
              <contact><first_name>Paul</first_name><last_name>Martin</last_name><phone><type>work</type><phone>+33 1 23 45 67 89</phone></phone></contact>
              <contact><company>Garage</company><phone_number>0240000000</phone_number></contact>
              <contact><first_name>Sans numéro</first_name></contact>
            </contacts>
            """);

        var source = CompetitorImport.TryRead(config)!;

        Assert.Equal("Zoiper", source.Software);
        var account = Assert.Single(source.Accounts);
        // The domain carries no port, so 5061 is derived from the TLS transport. SIP_caller_id
        // becomes DisplayName.
        Assert.Equal(("Ligne directe", "200", "pbx.example.com", 5061, "TLS", null, "proxy.example.com:5080", true, "Service client"),
            (account.Label, account.User, account.Server, account.Port, account.Transport, account.AuthUser, account.OutboundProxy, account.Srtp, account.DisplayName));
        Assert.Equal([("Paul Martin", "+33 1 23 45 67 89"), ("Garage", "0240000000")], source.Contacts);
    }

    /// <summary>
    /// Each row writes one file, or none when content is null, and checks which software TryRead
    /// reports. A contacts file on its own is still recognised by its shape: attributes for one
    /// format, child elements for the other. An unknown root element, truncated XML and a missing
    /// file all give null rather than an exception.
    /// </summary>
    [Theory]
    [InlineData("Contacts.xml", "<contacts><contact number=\"101\" name=\"Standard\"/></contacts>", "MicroSIP")]
    [InlineData("Contacts.xml", "<contacts><contact><display_as>Standard</display_as><phone>101</phone></contact></contacts>", "Zoiper")]
    [InlineData("autre.xml", "<settings><value>1</value></settings>", null)]
    [InlineData("Config.xml", "<options><accounts>", null)]
    [InlineData("absent.ini", null, null)]
    public void AContactsFileAloneIsReadAndAnythingElseIsNot(string name, string? content, string? software)
    {
        var path = Path.Combine(TestEnvironment.NewFolder(), name);
        if (content != null) File.WriteAllText(path, content);
        var source = CompetitorImport.TryRead(path);
        Assert.Equal(software, source?.Software);
        // This check runs only when a format was recognised. display_as in the second row supplies
        // the name in the same way as the name attribute does in the first row.
        if (source != null) Assert.Equal(("Standard", "101"), Assert.Single(source.Contacts));
    }
}
