/*
 * Checks the static helpers behind date typing and storage, name matching and sorting, postal-code
 * lookup, the LinkedIn connections export and booking hours. Each test feeds literal input and
 * compares the output. SortKey is handed its order explicitly, so the process-wide
 * NameSort.CurrentOrder does not affect these results.
 */
using PhoneCrmPc.Core.Sync;

namespace PhoneCrmPc.Core.Tests;

public sealed class CoreHelpersTests
{
    [Fact]
    public void TypedDatesAreStoredAsIsoAndShownInFrench()
    {
        // Typing: digits get their slashes, a paste keeps its day/month/year order.
        Assert.Equal("08/03/2015", DateInput.FormatDigits(DateInput.Digits("08032015")));
        // An ISO paste is reordered to day, month, year and padded, so 2015-3-8 gives 08032015.
        Assert.Equal("08032015", DateInput.DigitsFromPaste("2015-3-8"));
        // A month-day value with no year gives day then month: 1502.
        Assert.Equal("1502", DateInput.DigitsFromPaste("--02-15"));
        // The two-digit year 87 comes out as 1987.
        Assert.Equal("08031987", DateInput.DigitsFromPaste("8/3/87"));
        // After 4 typed digits (0,1,0,7) the caret sits at index 5, just past "01/07".
        Assert.Equal(5, DateInput.CaretAfterDigits("01/07/1987", 4));
        // Storage and display.
        Assert.Equal("2015-03-08", DateField.Normalize("8/3/2015"));
        Assert.Equal("2015-03-08", DateField.Normalize("2015-3-8"));
        // A day and month with no year are stored as --MM-DD.
        Assert.Equal("--04-15", DateField.Normalize("15/04"));
        Assert.Equal("11 mars 2018", DateField.Format("2018-03-11"));
        // A date without a year shows only day and month, and 29 February is accepted with no
        // year.
        Assert.Equal("29 février", DateField.Format("--02-29"));
    }

    [Fact]
    public void DateEntryKeepsWhatItCannotRead()
    {
        // Blank input is stored as null, while text that cannot be read is kept, trimmed or as
        // typed.
        Assert.Null(DateField.Normalize("  "));
        Assert.Equal("vers 1990", DateField.Normalize(" vers 1990 "));
        Assert.Equal("1/2/3/4", DateField.Normalize("1/2/3/4"));
        Assert.Equal("n/a", DateField.Format("n/a"));
        // Masking only applies to digits and slashes; a letter turns it off.
        Assert.False(DateInput.IsMaskable("12a"));
        Assert.True(DateInput.IsMaskable("12/03"));
    }

    [Fact]
    public void NamesNormalizeAndSortInTheChosenOrder()
    {
        // The hyphen becomes a space, the accent is dropped and everything is lowercased.
        Assert.Equal("dupont lefevre jean", NameNormalizer.Normalize("Dupont-Lefèvre Jean"));
        // œ expands to oe, the apostrophe splits words, and the double space collapses.
        Assert.Equal("coeur o neil", NameNormalizer.Normalize("Cœur  O'Neil"));
        // Matching ignores case, accents and word order.
        Assert.True(NameNormalizer.Matches("Étiennette Zanatta", "ZANATTA Etiennette"));
        Assert.False(NameNormalizer.Matches("", " "));
        // The first word is the given name and the rest is joined with single spaces.
        Assert.Equal(("Jean", "Marie Dupont"), NameSort.SplitDisplayName("Jean  Marie Dupont"));
        // Input with no letters gives two empty parts.
        Assert.Equal(("", ""), NameSort.SplitDisplayName("+33 (0)6 12.34"));
        Assert.Equal("jean de la fontaine", NameSort.SortKey("Jean de La Fontaine", null, null, NameSort.OrderFirst));
        // OrderLast puts the family part first and drops the particle "de", while "la" stays with
        // the surname.
        Assert.Equal("la fontaine jean", NameSort.SortKey("Jean de La Fontaine", null, null, NameSort.OrderLast));
        Assert.Equal("dupont", NameSort.SortKey("Dupont", null, null, NameSort.OrderLast));
    }

    [Fact]
    public void PostalCodesNameTheirCommunes()
    {
        Assert.Contains(PostalCodes.CitiesFor("75001"), c => c.StartsWith("Paris", StringComparison.Ordinal));
        // The code is trimmed, and both communes come back in this order.
        Assert.Equal(["Bourg-en-Bresse", "Saint-Denis-lès-Bourg"], PostalCodes.CitiesFor(" 01000 "));
        // Four digits, an inner space or an unknown code all give an empty list.
        Assert.Empty(PostalCodes.CitiesFor("7500"));
        Assert.Empty(PostalCodes.CitiesFor("75 001"));
        Assert.Empty(PostalCodes.CitiesFor("00000"));
    }

    [Fact]
    public void LinkedInConnectionsExportIsReadPastItsNotes()
    {
        // A BOM and a notes preamble come before the header, and the preamble holds a quoted line
        // with commas. The second row has no names, and the third has a doubled quote and stops
        // after URL.
        var csv = "\uFEFFNotes:\r\n\"When exporting, some, fields may be missing\"\r\n\r\n" +
                  "First Name,Last Name,URL,Email Address,Company,Position,Connected On\r\n" +
                  "Anne,Martin,https://www.linkedin.com/in/amartin,,\"Acme, Inc\",CEO,01 Jan 2024\r\n" +
                  ",,https://www.linkedin.com/in/nobody,,,,\r\n" +
                  "Paul,\"O\"\"Brien\",https://www.linkedin.com/in/pob\r\n";
        var rows = LinkedInConnectionsCsv.Parse(csv)!;
        // The row with no first or last name is dropped.
        Assert.Equal(2, rows.Count);
        Assert.Equal(("Anne Martin", "Acme, Inc", "CEO"), (rows[0].FullName, rows[0].Company, rows[0].Position));
        // "" inside quotes is one quote, and columns missing from a short row read as empty.
        Assert.Equal(("Paul O\"Brien", ""), (rows[1].FullName, rows[1].Company));
        // Without a First Name column the result is null; a header with no rows gives an empty
        // list.
        Assert.Null(LinkedInConnectionsCsv.Parse("Name,Phone\nAnne,0600"));
        Assert.Empty(LinkedInConnectionsCsv.Parse("First Name,Last Name\n")!);
    }

    [Fact]
    public void BookingHoursReadFreeTextAndRefuseWhatIsNotARange()
    {
        // 1000 reads as 10:00, 1130 as 11:30, 800 as 08:00 and 10h as 10:00. ';' separates ranges,
        // an en dash counts as a dash, and the typed order is kept.
        Assert.Equal(["10:00-11:30", "08:00-10:00"],
            BookingHours.Parse("1000-1130; 800 – 10h")!.Select(w => $"{w[0]}-{w[1]}"));
        // "10" reads as 10:00, 14h as 14:00 and 15.30 as 15:30. Format joins the ranges with ", ".
        Assert.Equal("10:00-11:30, 14:00-15:30", BookingHours.Format(BookingHours.Parse("10-11:30,14h-15.30")!));
        // Blank input is an empty list, not null.
        Assert.Empty(BookingHours.Parse("  ")!);
        // A lone time, an end before the start, an end at 24 and five ranges each make the whole
        // input null.
        Assert.Null(BookingHours.Parse("10"));
        Assert.Null(BookingHours.Parse("11-10"));
        Assert.Null(BookingHours.Parse("23-24"));
        Assert.Null(BookingHours.Parse("8-9,9-10,10-11,11-12,12-13"));
    }
}
