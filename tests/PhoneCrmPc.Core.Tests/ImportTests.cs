/*
 * Checks contact import from CSV and vCard, and completion of a contact from a LinkedIn profile,
 * each on a fresh repository from RepositoryTests.NewRepo. Parsing turns text into rows;
 * GenericContactImport.Write then either completes a matching contact or creates a new one, and
 * returns two counts. LinkedInImportWriter.Complete writes only into fields, links and facts the
 * contact lacks, and returns how many it wrote plus a flag.
 */
namespace PhoneCrmPc.Core.Tests;

public sealed class ImportTests
{
    [Fact]
    public void CsvWithASemicolonHeaderCompletesOneContactAndCreatesAnother()
    {
        var repo = RepositoryTests.NewRepo();
        var anne = RepositoryTests.AddContact(repo, "Anne Martin", "Acme", "06 12 34 56 78");
        // This file has a BOM, ';' separators, a quoted company containing ';', a column to
        // ignore, and a row with only a company.
        var csv = "\uFEFFPrénom;Nom;Société;Téléphone mobile;E-mail;Date de naissance;Fonction;Colonne X\r\n" +
                  "Anne;Martin;Autre SA;+33 6 12 34 56 78;anne@acme.fr;08/03/1987;;\r\n" +
                  "Paul;Durand;\"Beta; Fils\";07 00 00 00 01;;;CTO;x\r\n" +
                  ";;Sans Nom;;;;;\r\n";
        var table = GenericContactImport.ParseCsvTable(csv)!;
        // The header names guess the fields: "Téléphone mobile" maps to phone and "Colonne X" to
        // ignore.
        var mapping = table[0].Select(GenericContactImport.GuessField).ToList();
        Assert.Equal(["first_name", "last_name", "company", "phone", "email", "birthday", "job_title", "ignore"], mapping);
        var rows = GenericContactImport.MapCsv(table, mapping);
        // The row with only a company has no name and no number, so it is dropped.
        Assert.Equal(2, rows.Count);

        // One row completes the existing contact and the other creates a contact.
        Assert.Equal((1, 1), GenericContactImport.Write(repo, rows));
        var a = repo.GetContactDetail(anne)!;
        // The existing contact keeps its own company, gains the email and a birthday stored as
        // ISO, and gets no second number, since the file's number is the same one in international
        // form.
        Assert.Equal(("Acme", "anne@acme.fr", "1987-03-08", 1), (a.Company, a.Email, a.Birthday, a.Numbers.Count));
        var paul = repo.GetContactDetail(repo.ContactIdByNumber("0700000001")!)!;
        Assert.Equal(("Paul Durand", "Beta; Fils", "CTO"), (paul.Name, paul.Company, paul.JobTitle));
        // Writing the same rows again completes and creates nothing.
        Assert.Equal((0, 0), GenericContactImport.Write(repo, rows));
    }

    [Fact]
    public void VCardFileCreatesAndCompletesContacts()
    {
        var repo = RepositoryTests.NewRepo();
        var anne = RepositoryTests.AddContact(repo, "Anne Martin");
        // These cards use a group prefix (item1.), escaped ',' and '\n' in NOTE, a folded TITLE
        // line, a tel: URI, a name prefix, a two-part ORG, an ADR and a yearless BDAY. The third
        // card has only a note.
        var vcf = "BEGIN:VCARD\r\nVERSION:3.0\r\nN:Martin;Anne;;;\r\nFN:Anne Martin\r\nTEL;TYPE=CELL:06 12 34 56 78\r\n" +
                  "item1.EMAIL;TYPE=INTERNET:anne@acme.fr\r\nNOTE:Rencontrée au salon\\, Lyon\\nà rappeler\r\nEND:VCARD\r\n" +
                  "BEGIN:VCARD\r\nVERSION:4.0\r\nN:Durand;Paul;;M.;\r\nORG:Beta SA;Ventes\r\nTITLE:Directeur\r\n" +
                  "  commercial\r\nTEL;VALUE=uri:tel:+33700000001\r\nADR;TYPE=work:;;12 rue de la Paix;Paris;;75002;France\r\n" +
                  "BDAY:--0415\r\nEND:VCARD\r\nBEGIN:VCARD\r\nNOTE:nobody\r\nEND:VCARD\r\n";
        var rows = GenericContactImport.ParseVcf(vcf);
        // The card with only a NOTE is dropped.
        Assert.Equal(2, rows.Count);
        // The name comes from N with its prefix. ORG keeps its first part. The folded line loses
        // one leading space and is joined to TITLE. ADR is rebuilt as street, postcode and city,
        // then country. --0415 becomes --04-15.
        Assert.Equal(("M. Paul Durand", "Beta SA", "Directeur commercial", "12 rue de la Paix, 75002 Paris, France", "--04-15"),
            (rows[1].Name, rows[1].Company, rows[1].JobTitle, rows[1].Address, rows[1].Birthday));

        Assert.Equal((1, 1), GenericContactImport.Write(repo, rows));
        var a = repo.GetContactDetail(anne)!;
        // The vCard escapes \, and \n are decoded in the bio.
        Assert.Equal(("anne@acme.fr", "Rencontrée au salon, Lyon\nà rappeler"), (a.Email, a.Bio));
        // The card's number was added to the existing contact, which had none.
        Assert.Equal(anne, repo.ContactIdByNumber("+33 6 12 34 56 78"));
        Assert.Equal("--04-15", repo.GetContactDetail(repo.ContactIdByNumber("07 00 00 00 01")!)!.Birthday);
    }

    [Fact]
    public void ImportRefusesWhatIsNotATableAndGuessesOnlyKnownFields()
    {
        Assert.Null(GenericContactImport.ParseCsvTable(""));
        Assert.Null(GenericContactImport.ParseCsvTable("just a line of text\nand another"));
        // ';' is picked as the separator here, so "c,d" stays one cell.
        Assert.Equal(["a", "b", "c,d"], GenericContactImport.ParseCsvTable("a;b;c,d\n1;2")![0]);
        foreach (var header in new[] { "", "Phone 2", "E-mail Address", "Adresse (domicile)", "Title", "Whatever", "Notes" })
            Assert.Contains(GenericContactImport.GuessField(header), GenericContactImport.Fields);
        // Only known headers map to a field; "Hotel" is ignored.
        Assert.Equal(["phone", "email", "address", "ignore"],
            new[] { "Phone 2", "E-mail Address", "Adresse (domicile)", "Hotel" }.Select(GenericContactImport.GuessField));
        // Lines outside a BEGIN:VCARD produce no rows.
        Assert.Empty(GenericContactImport.ParseVcf("FN:outside any card\nEND:VCARD"));
    }

    [Fact]
    public void LinkedInProfileFillsOnlyWhatTheContactLacks()
    {
        var repo = RepositoryTests.NewRepo();
        var id = RepositoryTests.AddContact(repo, "Anne Martin", number: "0612345678");
        repo.SetContactField(id, "job_title", "Directrice");
        repo.AddLink(id, "website", "https://old.example");

        // The arguments are title, company, email, phone, profile URL, location value and its fact
        // label, bio and website.
        var r = LinkedInImportWriter.Complete(repo, id, repo.GetContactDetail(id)!, "CEO", "Acme", "anne@acme.fr",
            "+33 6 12 34 56 78", "https://www.linkedin.com/in/amartin", "Lyon", "Localisation", "Dirige Acme.", "https://acme.fr");
        // Five writes are made: company, email, LinkedIn link, location fact and bio. The title
        // was already set, the phone already exists in national form, and the contact already had
        // a website.
        Assert.Equal((5, true), r);
        var d = repo.GetContactDetail(id)!;
        Assert.Equal(("Directrice", "Acme", "anne@acme.fr", "Dirige Acme.", 1), (d.JobTitle, d.Company, d.Email, d.Bio, d.Numbers.Count));
        Assert.Equal(["website:https://old.example", "linkedin:https://www.linkedin.com/in/amartin"], d.Links.Select(l => $"{l.Kind}:{l.Value}"));
        Assert.Equal("Localisation:Lyon", d.Facts.Select(f => $"{f.Label}:{f.Value}").Single());

        // A second profile finds everything filled: nothing is written and the bio stays.
        Assert.Equal((0, false), LinkedInImportWriter.Complete(repo, id, repo.GetContactDetail(id)!, "X", "Y", "z@y.fr", null,
            "https://www.linkedin.com/in/other", "Paris", "Localisation", "Autre résumé"));
        Assert.Equal("Dirige Acme.", repo.GetContactDetail(id)!.Bio);
    }
}
