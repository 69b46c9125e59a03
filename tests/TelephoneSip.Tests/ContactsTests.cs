/*
 * Exercises the contact, company, relation-type and blocked-number repositories and the static
 * lookups built from them. ContactDirectory and BlockList are loaded from GetAll results and then
 * queried by number, so a lookup sees only what was last loaded. The assertions expect a number to
 * match however it is written: national, +33, 0033, or with spaces and dots. The class belongs to
 * the AppData collection, so xUnit does not run it in parallel with other classes of that
 * collection.
 */
using TelephoneSip.Core;
using TelephoneSip.Data;
using Xunit;

namespace TelephoneSip.Tests;

/// <summary>Contacts, companies and blocked numbers: saved, then found by number however it is written.</summary>
[Collection("AppData")]
public sealed class ContactsTests
{
    [Fact]
    public void ContactsAndCompaniesAreFoundByAnyFormOfTheirNumbers()
    {
        var database = CallHistoryTests.NewDatabase();
        var contacts = new ContactRepository(database);
        var companies = new CompanyRepository(database);
        contacts.Save(new Contact
        {
            FirstName = "Jeanne", LastName = "Martin", CompanyNames = ["Acme"],
            Numbers = [new ContactNumber { Number = "06 12 34 56 78" }, new ContactNumber { Label = "direct", Number = "01.40.00.00.01" }],
        });
        companies.Save(new Company { Name = "Durand SA", Numbers = [new ContactNumber { Label = "standard", Number = "0145454545" }] });

        // Both loads are needed. Contact lookups search what Load was given, and company lookups
        // search what LoadCompanies was given.
        ContactDirectory.Load(contacts.GetAll());
        ContactDirectory.LoadCompanies(companies.GetAll());

        // The +33 form finds the stored 06 form. The direct line stored with dots is found from
        // plain digits on the next line.
        Assert.Equal("Jeanne Martin", ContactDirectory.FindContact("+33 6 12 34 56 78")?.Name);
        Assert.Equal("Jeanne Martin", ContactDirectory.FindName("0140000001"));
        Assert.Equal("Acme", ContactDirectory.FindContact("0612345678")!.CompaniesText);
        // FindName also searches company numbers, not only contacts.
        Assert.Equal("Durand SA", ContactDirectory.FindName("+33145454545"));
        // The company search by name ignores the surrounding spaces and letter case.
        Assert.NotNull(companies.FindByName(" acme "));
        Assert.Null(ContactDirectory.FindName("0699999999"));
    }

    /// <summary>Two relation types that swap their names in one save keep their contacts apart.</summary>
    [Fact]
    public void RenamedRelationTypesTakeTheirContactsAlong()
    {
        var database = CallHistoryTests.NewDatabase();
        var contacts = new ContactRepository(database);
        var types = new RelationTypeRepository(database);
        contacts.Save(new Contact { FirstName = "Jeanne", RelationType = "Client", Number = "0611111111" });
        contacts.Save(new Contact { FirstName = "Luc", RelationType = "Prospect", Number = "0622222222" });

        // The two types come from the contacts' saves. After their names are swapped in one
        // SaveAll, each contact must follow its own type rather than both ending up on the same
        // name.
        var all = types.GetAll();
        (all[0].Name, all[1].Name) = (all[1].Name, all[0].Name);
        types.SaveAll(all);

        Assert.Equal(["Jeanne Prospect", "Luc Client"], contacts.GetAll().Select(c => c.FirstName + " " + c.RelationType).Order());
    }

    [Fact]
    public void BlockedNumbersAreRefusedOnceAndMatchedByKey()
    {
        var blocked = new BlockedNumberRepository(CallHistoryTests.NewDatabase());
        Assert.True(blocked.Add("06 12 34 56 78", "Démarchage"));
        // +33612345678 has the same key as the number already added, so it is refused. "abc" holds
        // no digits and is refused too.
        Assert.False(blocked.Add("+33612345678", null));
        Assert.False(blocked.Add("abc", null));

        BlockList.Load(blocked.GetAll());
        // The 0033 form matches the stored national number. An empty string is never reported as
        // blocked.
        Assert.True(BlockList.IsBlocked("0033612345678"));
        Assert.False(BlockList.IsBlocked(""));

        blocked.Remove(Assert.Single(blocked.GetAll()).Id);
        // BlockList is reloaded after the removal, because its answers come from what it was last
        // given.
        BlockList.Load(blocked.GetAll());
        Assert.False(BlockList.IsBlocked("0612345678"));
    }

    [Theory]
    [InlineData("https://www.acme.fr/contact", "jean@acme.fr", "acme.fr")]
    [InlineData("acme.fr", "Jean <jean@Acme.FR>", "acme.fr")]
    [InlineData("pas une adresse", "jean@gmail.com", null)]
    public void CompanyDomainsComeFromTheWebsiteOrAProfessionalEmail(string website, string email, string? domain)
    {
        Assert.Equal(domain, CompanyLogos.DomainOfWebsite(website));
        Assert.Equal(domain, CompanyLogos.DomainOfEmail(email.TrimEnd('>')));
    }
}
