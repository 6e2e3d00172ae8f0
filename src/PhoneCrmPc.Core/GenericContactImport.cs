using System.Text;
using PhoneCrmPc.Core.Data;

namespace PhoneCrmPc.Core;

/// <summary>
/// Import of a contacts file: a CSV whose columns the user maps to fields (with a first guess from
/// each header), or a vCard file. A row whose number or name matches a contact completes that
/// contact's empty fields; any other row creates a contact.
/// </summary>
public static class GenericContactImport
{
    /// <summary>The fields a CSV column can map to; each has the label pcImportField_&lt;key&gt;.</summary>
    public static readonly List<string> Fields =
        ["ignore", "name", "first_name", "last_name", "company", "job_title", "phone", "email", "address", "birthday", "bio"];

    /// <summary>One contact read from the file.</summary>
    public sealed class ImportRow
    {
        public string Name { get; set; } = "";
        public string Company { get; set; } = "";
        public string JobTitle { get; set; } = "";
        public List<string> Phones { get; } = [];
        public string Email { get; set; } = "";
        public string Address { get; set; } = "";
        /// <summary>As typed, or ISO from a vCard; stored through <see cref="DateField.Normalize"/>.</summary>
        public string Birthday { get; set; } = "";
        public string Bio { get; set; } = "";
    }

    /// <summary>Headers that name a field exactly, after <see cref="NameNormalizer.Normalize"/>.</summary>
    private static readonly Dictionary<string, string[]> ExactHeaders = new()
    {
        ["name"] = ["name", "full name", "nom complet", "display name", "nom et prenom", "contact"],
        ["first_name"] = ["prenom", "first name", "firstname", "given name"],
        ["last_name"] = ["nom", "last name", "lastname", "surname", "family name", "nom de famille"],
        ["company"] = ["company", "societe", "entreprise", "organisation", "organization", "company name", "raison sociale"],
        ["job_title"] = ["job title", "title", "fonction", "poste", "titre", "position"],
        ["birthday"] = ["birthday", "anniversaire", "date de naissance", "birth date", "naissance"],
        ["bio"] = ["note", "notes", "bio", "commentaire", "commentaires", "comments", "description"],
    };

    /// <summary>Words that name a field anywhere in a header, tried in this order.</summary>
    private static readonly (string Key, string[] Words)[] HeaderWords =
    [
        ("email", ["mail", "courriel"]),
        ("phone", ["phone", "telephone", "tel", "mobile", "portable", "gsm", "cell"]),
        ("address", ["adresse", "address", "street", "rue"]),
    ];

    /// <summary>
    /// The rows of a CSV separated by commas or semicolons, header row first; null when the text is
    /// not a table of at least two columns.
    /// </summary>
    public static List<List<string>>? ParseCsvTable(string content)
    {
        var text = (content ?? "").TrimStart('\uFEFF');
        var firstLine = text.Split('\n')[0];
        var separator = firstLine.Count(c => c == ';') > firstLine.Count(c => c == ',') ? ';' : ',';
        var rows = LinkedInConnectionsCsv.ParseCsv(text, separator);
        return rows.Count == 0 || rows[0].Count < 2 ? null : rows;
    }

    /// <summary>The field a column header most likely names; "ignore" when none.</summary>
    public static string GuessField(string header)
    {
        var h = NameNormalizer.Normalize(header);
        if (h.Length == 0) return "ignore";
        foreach (var (key, names) in ExactHeaders)
            if (names.Contains(h)) return key;
        var words = h.Split(' ');
        foreach (var (key, hints) in HeaderWords)
            if (hints.Any(hint => words.Contains(hint) || (hint.Length > 3 && h.Contains(hint)))) return key;
        return "ignore";
    }

    /// <summary>
    /// The data rows under the header, each column read as the field the mapping gives it; rows
    /// with neither a name nor a number are skipped.
    /// </summary>
    public static List<ImportRow> MapCsv(List<List<string>> table, List<string> mapping)
    {
        var rows = new List<ImportRow>();
        foreach (var cells in table.Skip(1))
        {
            var row = new ImportRow();
            string first = "", last = "";
            for (var i = 0; i < cells.Count && i < mapping.Count; i++)
            {
                var v = cells[i].Trim();
                if (v.Length == 0) continue;
                switch (mapping[i])
                {
                    case "name": row.Name = v; break;
                    case "first_name": first = v; break;
                    case "last_name": last = v; break;
                    case "company": row.Company = v; break;
                    case "job_title": row.JobTitle = v; break;
                    case "phone": row.Phones.Add(v); break;
                    case "email": row.Email = v; break;
                    case "address": row.Address = row.Address.Length == 0 ? v : row.Address + ", " + v; break;
                    case "birthday": row.Birthday = v; break;
                    case "bio": row.Bio = v; break;
                }
            }
            if (row.Name.Length == 0) row.Name = (first + " " + last).Trim();
            if (row.Name.Length > 0 || row.Phones.Count > 0) rows.Add(row);
        }
        return rows;
    }

    /// <summary>The contacts of a vCard 3 or 4 file (FN or N, ORG, TITLE, TEL, EMAIL, ADR, BDAY, NOTE).</summary>
    public static List<ImportRow> ParseVcf(string content)
    {
        var rows = new List<ImportRow>();
        ImportRow? row = null;
        string structuredName = "";
        // A line that starts with a space or a tab continues the one before it.
        var unfolded = (content ?? "").Replace("\r\n", "\n").Replace("\n ", "").Replace("\n\t", "");
        foreach (var line in unfolded.Split('\n'))
        {
            var colon = line.IndexOf(':');
            if (colon <= 0) continue;
            var name = line[..colon].Split(';')[0];
            name = name[(name.LastIndexOf('.') + 1)..].Trim().ToUpperInvariant();
            var value = line[(colon + 1)..].Trim();
            if (name == "BEGIN" && value.Equals("VCARD", StringComparison.OrdinalIgnoreCase)) { row = new ImportRow(); structuredName = ""; continue; }
            if (row is null) continue;
            switch (name)
            {
                case "END":
                    if (row.Name.Length == 0) row.Name = structuredName;
                    if (row.Name.Length > 0 || row.Phones.Count > 0) rows.Add(row);
                    row = null;
                    break;
                case "FN": row.Name = Unescape(value); break;
                case "N":
                    var n = Components(value);
                    structuredName = string.Join(' ', new[] { At(n, 3), At(n, 1), At(n, 2), At(n, 0), At(n, 4) }.Where(s => s.Length > 0));
                    break;
                case "ORG": row.Company = At(Components(value), 0); break;
                case "TITLE": row.JobTitle = Unescape(value); break;
                case "TEL":
                    var tel = value.StartsWith("tel:", StringComparison.OrdinalIgnoreCase) ? value[4..] : value;
                    if (tel.Length > 0) row.Phones.Add(tel);
                    break;
                case "EMAIL": if (row.Email.Length == 0) row.Email = Unescape(value); break;
                case "ADR":
                    if (row.Address.Length > 0) break;
                    var a = Components(value);
                    var city = (At(a, 5) + " " + At(a, 3)).Trim();
                    row.Address = string.Join(", ", new[] { At(a, 0), At(a, 1), At(a, 2), city, At(a, 4), At(a, 6) }.Where(s => s.Length > 0));
                    break;
                case "BDAY": row.Birthday = VcfDate(value); break;
                case "NOTE": row.Bio = Unescape(value); break;
            }
        }
        return rows;
    }

    /// <summary>
    /// Writes the rows: a row whose number or name matches a contact fills that contact's empty
    /// fields and adds its missing numbers, and never overwrites a field; any other row creates a
    /// contact. Returns how many were created and how many completed.
    /// </summary>
    public static (int Created, int Completed) Write(Repository repo, List<ImportRow> rows)
    {
        int created = 0, completed = 0;
        var contacts = repo.GetContacts();
        foreach (var row in rows)
        {
            var id = row.Phones.Select(repo.ContactIdByNumber).FirstOrDefault(x => x != null)
                     ?? contacts.FirstOrDefault(c => NameNormalizer.Matches(c.Name, row.Name))?.Id;
            var isNew = id is null;
            if (id is null)
            {
                var uuid = repo.InsertContactLocal(row.Name, row.Company);
                id = repo.ContactIdByUuid(uuid)!;
                contacts.Add(new ContactListItem(id, uuid, row.Name, row.Company, 0));
            }
            var detail = repo.GetContactDetail(id)!;
            var changed = false;
            void Fill(string key, string current, string value)
            {
                if (current.Trim().Length > 0 || value.Trim().Length == 0) return;
                repo.SetContactField(id, key, value);
                changed = true;
            }
            Fill("name", detail.Name, row.Name);
            Fill("company", detail.Company, row.Company);
            Fill("job_title", detail.JobTitle, row.JobTitle);
            Fill("email", detail.Email, row.Email);
            Fill("address", detail.Address, row.Address);
            Fill("birthday", detail.Birthday ?? "", row.Birthday);
            Fill("bio", detail.Bio, row.Bio);
            foreach (var phone in row.Phones)
            {
                if (repo.ContactIdByNumber(phone) == id) continue;
                repo.AddNumber(id, phone);
                changed = true;
            }
            if (isNew) created++;
            else if (changed) completed++;
        }
        return (created, completed);
    }

    /// <summary>"19870308", "1987-03-08", "--0308" or "--03-08" (a time part dropped) → ISO.</summary>
    private static string VcfDate(string value)
    {
        var v = value.Split('T')[0];
        if (v.Length == 8 && v.All(char.IsAsciiDigit)) return $"{v[..4]}-{v[4..6]}-{v[6..]}";
        if (v.Length == 6 && v.StartsWith("--", StringComparison.Ordinal)) return $"--{v[2..4]}-{v[4..]}";
        return v;
    }

    /// <summary>The ';'-separated parts of a structured value, each unescaped.</summary>
    private static string[] Components(string value)
    {
        var parts = new List<string>();
        var current = new StringBuilder();
        for (var i = 0; i < value.Length; i++)
        {
            if (value[i] == '\\' && i + 1 < value.Length) { current.Append(value[i]).Append(value[++i]); continue; }
            if (value[i] == ';') { parts.Add(Unescape(current.ToString())); current.Clear(); continue; }
            current.Append(value[i]);
        }
        parts.Add(Unescape(current.ToString()));
        return parts.ToArray();
    }

    private static string At(string[] parts, int i) => i < parts.Length ? parts[i].Trim() : "";

    private static string Unescape(string v)
    {
        var b = new StringBuilder(v.Length);
        for (var i = 0; i < v.Length; i++)
        {
            if (v[i] == '\\' && i + 1 < v.Length)
            {
                var next = v[++i];
                b.Append(next is 'n' or 'N' ? '\n' : next);
            }
            else b.Append(v[i]);
        }
        return b.ToString().Trim();
    }
}
