using TelephoneSip.Configuration;
using TelephoneSip.Contacts;
using TelephoneSip.Data;
using TelephoneSip.Logging;
using Xunit;

namespace TelephoneSip.Tests;

/// <summary>
/// Contact sync: what a source's SyncResult does to the contacts table, and the service's own
/// paths that run without Google or Microsoft (no account connected, disconnection).
/// </summary>
public sealed class ContactSyncTests
{
    private readonly ContactRepository _contacts = new(CallHistoryTests.NewDatabase());

    private static SyncResult Result(bool full, string[] deleted, params (string Person, string Name, string Number)[] people)
    {
        var result = new SyncResult { Full = full, Cursor = "curseur" };
        foreach (var (person, name, number) in people)
        {
            if (!result.TouchedPersons.Contains(person)) result.TouchedPersons.Add(person);
            result.Upserts.Add(new ExternalContact { PersonId = person, Name = name, Number = number });
        }
        result.DeletedPersons.AddRange(deleted);
        return result;
    }

    private List<string> Imported() => _contacts.GetAll().Where(c => c.Source == "google")
        .Select(c => c.Name + " " + c.Number).Order().ToList();

    /// <summary>
    /// The repository side of ContactSyncService.SyncAsync, which needs a signed-in account: the
    /// writes it makes for a result, ReplaceExternal for a full one and ApplyExternal for changes.
    /// </summary>
    [Fact]
    public void FullThenIncrementalResultsKeepTheTableInStep()
    {
        _contacts.Save(new Contact { FirstName = "Paul", LastName = "Local", Number = "06 77 77 77 77" });
        var full = Result(true, [],
            ("people/1", "Marie Dupont", "06 11 11 11 11"), ("people/1", "Marie Dupont", "01 40 00 00 01"),
            ("people/2", "Luc Bernard", "0622222222"), ("people/3", "Doublon", "+33677777777"));

        // The number a local contact holds is not imported twice.
        Assert.Equal(3, _contacts.ReplaceExternal("google", full.Upserts));
        Assert.Equal(["Luc Bernard 0622222222", "Marie Dupont 01 40 00 00 01", "Marie Dupont 06 11 11 11 11"], Imported());

        // Marie changed her name and dropped her landline, Luc was deleted, Nina is new.
        var changes = Result(false, ["people/2"], ("people/1", "Marie Durand", "06 11 11 11 11"), ("people/4", "Nina Roux", "0644444444"));
        _contacts.ApplyExternal("google", changes.Upserts, changes.TouchedPersons, changes.DeletedPersons);
        Assert.Equal(["Marie Durand 06 11 11 11 11", "Nina Roux 0644444444"], Imported());

        // A full reread without Nina removes her; the local contact is never touched.
        var again = Result(true, [], ("people/1", "Marie Durand", "06 11 11 11 11"));
        _contacts.ReplaceExternal("google", again.Upserts);
        Assert.Equal(["Marie Durand 06 11 11 11 11"], Imported());
        Assert.Contains(_contacts.GetAll(), c => c.Name == "Paul Local" && c.Source is null);
    }

    /// <summary>A company changed or cleared at the provider moves the contact's link with it.</summary>
    [Fact]
    public void AChangedCompanyReplacesTheOldLink()
    {
        ExternalContact Marie(string? company) => new() { PersonId = "people/1", Name = "Marie Dupont", Number = "0611111111", Company = company };
        _contacts.ReplaceExternal("google", [Marie("Alpha")]);
        _contacts.ApplyExternal("google", [Marie("Beta")], ["people/1"], []);
        Assert.Equal(["Beta"], _contacts.GetAll().Single().CompanyRefs.Select(c => c.Name));
        _contacts.ApplyExternal("google", [Marie(null)], ["people/1"], []);
        Assert.Empty(_contacts.GetAll().Single().CompanyRefs);
    }

    [Fact]
    public async Task WithoutAConnectedAccountSyncFailsOnTheAccountAndDisconnectKeepsTheContacts()
    {
        var folder = TestEnvironment.NewFolder();
        var log = new FileLog(folder);
        var store = new SettingsStore(Path.Combine(folder, "settings.json"), log);
        var settings = new AppSettings { ContactsGoogleAccount = "marie@example.com", ContactsGoogleCursor = "curseur" };
        _contacts.ReplaceExternal("google", Result(true, [], ("people/1", "Marie Dupont", "0611111111")).Upserts);
        using var sync = new ContactSyncService(_contacts, settings, store, log, () => true);
        var statuses = new List<string>();
        var changed = 0;
        sync.StatusChanged += statuses.Add;
        sync.ContactsChanged += () => changed++;

        Assert.False(sync.IsConnected("google"));
        var error = await Assert.ThrowsAsync<OAuthRevokedException>(() => sync.SyncAsync("google", CancellationToken.None));
        Assert.Equal(error.Message, sync.LastErrorOf("google"));
        Assert.Equal("curseur", settings.ContactsGoogleCursor);

        sync.Disconnect("google");
        Assert.Null(sync.LastErrorOf("google"));
        Assert.Equal((null, null), (store.Load().ContactsGoogleAccount, store.Load().ContactsGoogleCursor));
        var kept = Assert.Single(_contacts.GetAll());
        Assert.Equal(("Marie Dupont", null), (kept.Name, kept.Source));
        Assert.Equal(["google", "google"], statuses);
        Assert.Equal(1, changed);

        // Reconnected later, the same person takes her row back instead of a copy.
        _contacts.ReplaceExternal("google", Result(true, [], ("people/1", "Marie Dupont", "0611111111")).Upserts);
        Assert.Equal((kept.Id, "google"), (_contacts.GetAll().Single().Id, _contacts.GetAll().Single().Source));
    }
}
