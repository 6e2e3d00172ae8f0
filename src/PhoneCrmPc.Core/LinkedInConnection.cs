namespace PhoneCrmPc.Core;

/// <summary>
/// A row of the user's own LinkedIn network export (a consented CSV she downloads
/// from linkedin.com/mypreferences/d/download-my-data — settings → "Données et
/// export" → "Télécharger mes données" → "Vos contacts"). The same person query
/// pages (linkedin.com/in/*) give her basic info for free: it's her data, she holds
/// the file, she uploads it — nothing is scraped.
///
/// LinkedIn's CSV gives firstname / lastname / profile URL / email / company /
/// position / date connected — no phone. So it enriches an EXISTING contact's URL,
/// employer, job title and email; it never creates a contact, and the URL is the
/// join key (the same path as the extension's paste-import).
/// </summary>
public sealed record LinkedInConnection(
    string FirstName, string LastName, string Url,
    string Email, string Company, string Position, string ConnectedOn)
{
    /// "First Last", falling back to whichever part LinkedIn gave.
    public string FullName => $"{FirstName} {LastName}".Trim();
}
