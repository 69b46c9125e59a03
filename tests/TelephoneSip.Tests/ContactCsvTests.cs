/*
 * Round-trips contacts through ContactCsv.Export and ContactCsv.Import, using ContactRepository
 * instances over new databases. Import takes the text, the book's current contacts and the
 * repository to write to. It returns three counts, which these assertions read as added, already
 * present and skipped. Duplicates are detected against the contacts passed in and against earlier
 * rows of the same file.
 */
using TelephoneSip.Core;
using TelephoneSip.Data;
using Xunit;

namespace TelephoneSip.Tests;

/// <summary>The contacts page's CSV export and import, through the contacts repository.</summary>
public sealed class ContactCsvTests
{
    [Fact]
    public void AnExportImportsBackIntoAnotherBookAndASecondImportAddsNothing()
    {
        var source = new ContactRepository(CallHistoryTests.NewDatabase());
        var id = source.Save(new Contact
        {
            FirstName = "Jeanne", LastName = "Martin", Name = "Jeanne Martin", Number = "06 12 34 56 78", JobTitle = "Notaire",
            Numbers = [new ContactNumber { Number = "06 12 34 56 78" }, new ContactNumber { Label = ContactLabels.Direct, Number = "01 40 00 00 01" }],
            Emails = [new ContactEmail { Email = "jeanne@martin.fr" }],
            Consent = "optin", ConsentAt = new DateTime(2025, 5, 2, 12, 0, 0), Annotation = "=appel \"urgent\"",
        });
        // Favourite status is set apart from Save. The imported copy is expected to be a
        // favourite, so the export must carry this flag.
        source.SetFavorite(id, true);
        source.Save(new Contact { Name = "Durand", Number = "+33145454545" });
        var text = ContactCsv.Export(source.GetAll());

        var target = new ContactRepository(CallHistoryTests.NewDatabase());
        // The first import adds both contacts to the empty book. The second import finds both
        // already present and adds nothing, giving (0, 2, 0).
        Assert.Equal((2, 0, 0), ContactCsv.Import(text, target.GetAll(), target));
        Assert.Equal((0, 2, 0), ContactCsv.Import(text, target.GetAll(), target));

        var jeanne = target.GetAll().Single(c => c.Name == "Jeanne Martin");
        Assert.Equal(("Jeanne", "Martin", "Notaire", true), (jeanne.FirstName, jeanne.LastName, jeanne.JobTitle, jeanne.IsFavorite));
        // Numbers are compared through ToKey, so a change of spacing during the round trip does
        // not fail the test.
        Assert.Equal(["0612345678", "0140000001"], jeanne.Numbers.Select(n => PhoneNumberFormatter.ToKey(n.Number)));
        Assert.Equal("jeanne@martin.fr", Assert.Single(jeanne.Emails).Email);
        Assert.Equal(("optin", new DateTime(2025, 5, 2)), (jeanne.Consent, jeanne.ConsentAt!.Value.Date));
        // A leading formula sign is neutralised in the file and comes back with its apostrophe.
        Assert.Equal("'=appel \"urgent\"", jeanne.Annotation);
        var durand = target.GetAll().Single(c => c.Number == "+33145454545");
        // A contact saved with only Name is expected back with that name as its last name and no
        // first name.
        Assert.Equal((null, "Durand"), (durand.FirstName, durand.LastName));
    }

    [Fact]
    public void AFileOfAnyShapeIsReadByGuessingItsColumns()
    {
        var book = new ContactRepository(CallHistoryTests.NewDatabase());
        book.Save(new Contact { Name = "Déjà là", Number = "0611111111" });
        // The header names differ from the export's own, so the columns are guessed. The quoted
        // field keeps its comma, and the second row has its number in the first column.
        var text = "Société,Téléphone,Favori\r\n"
                 + "\"Dupont, fils\",06 22 22 22 22,oui\n"
                 + "+33 6 11 11 11 11,Doublon du carnet\n"
                 + "Doublon du fichier,0622222222\n"
                 + "Sans numéro,abc\n"
                 + ",0633333333\n"
                 + ",,\n";

        // Only "Dupont, fils" is added. "Doublon du carnet" matches the book's 0611111111, and
        // "Doublon du fichier" matches the first row, giving 2 duplicates. The three rows left are
        // counted as skipped.
        Assert.Equal((1, 2, 3), ContactCsv.Import(text, book.GetAll(), book));
        var added = book.GetAll().Single(c => c.Name == "Dupont, fils");
        Assert.Equal(("06 22 22 22 22", true), (added.Number, added.IsFavorite));
    }
}
