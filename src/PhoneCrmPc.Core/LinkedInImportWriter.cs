using PhoneCrmPc.Core.Data;

namespace PhoneCrmPc.Core;

/// <summary>
/// Writes what a LinkedIn profile (analysed page or connections export) tells about a contact into
/// its card, filling only what the card lacks: nothing it already holds is overwritten.
/// </summary>
public static class LinkedInImportWriter
{
    /// <summary>
    /// Fills the job title, company and email when empty, adds the phone number, the LinkedIn and
    /// website links and a location fact (under <paramref name="locationLabel"/>) when the contact
    /// has none, and writes the summary as bio when the bio is empty. Returns how many things were
    /// written and whether the summary became the bio.
    /// </summary>
    public static (int Count, bool BioWritten) Complete(Repository repo, string contactId, ContactDetail detail,
        string? position, string? company, string? email, string? phone, string? linkedinUrl,
        string? location, string locationLabel, string? summary = null, string? website = null)
    {
        var count = 0;
        var bioWritten = false;
        void Field(string key, string current, string? value)
        {
            if (current.Trim().Length > 0 || string.IsNullOrWhiteSpace(value)) return;
            repo.SetContactField(contactId, key, value.Trim());
            count++;
        }
        void Link(string kind, string? url)
        {
            if (string.IsNullOrWhiteSpace(url) || detail.Links.Any(l => l.Kind == kind)) return;
            repo.AddLink(contactId, kind, url.Trim());
            count++;
        }

        Field("job_title", detail.JobTitle, position);
        Field("company", detail.Company, company);
        Field("email", detail.Email, email);
        if (!string.IsNullOrWhiteSpace(phone) && repo.ContactIdByNumber(phone) != contactId)
        {
            repo.AddNumber(contactId, phone.Trim());
            count++;
        }
        Link("linkedin", linkedinUrl);
        Link("website", website);
        if (!string.IsNullOrWhiteSpace(location) && !detail.Facts.Any(f => f.Label == locationLabel))
        {
            repo.AddFact(contactId, locationLabel, location.Trim());
            count++;
        }
        if (detail.Bio.Trim().Length == 0 && !string.IsNullOrWhiteSpace(summary))
        {
            repo.SetContactField(contactId, "bio", summary.Trim());
            count++;
            bioWritten = true;
        }
        return (count, bioWritten);
    }
}
