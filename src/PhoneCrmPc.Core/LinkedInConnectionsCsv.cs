/*
 * Parses a LinkedIn connections export into connection records. Parse finds the header row by its
 * first two column names, passes the text from that row on to ParseCsv, and then reads each cell
 * by looking up its header name. ParseCsv is a character-by-character state machine that tracks
 * whether it is inside quotes, so separators and newlines inside quoted fields stay part of the
 * field.
 */
namespace PhoneCrmPc.Core;

/// <summary>
/// Parses LinkedIn's personal data export: Connections.csv (in the
/// "linkedin-data-export-*.zip" the member downloads — settings → "Données et
/// export"; LinkedIn sends it by e-mail, so the member extracts the CSV).
/// LinkedIn prepends a "Notes:" preamble, so the header row is located by its
/// first two column names rather than assumed to be line one.
/// </summary>
public static class LinkedInConnectionsCsv
{
    public static List<LinkedInConnection>? Parse(string content)
    {
        // Removes a leading byte-order mark, so the first header cell can still start with "First
        // Name".
        content = content.TrimStart('\uFEFF');
        var lines = content.Split('\n');
        var headerAt = -1;
        for (var i = 0; i < lines.Length; i++)
        {
            // Header cells may be quoted and lines may end in CRLF, so a line like "\"First
            // Name\",..." still matches.
            var line = lines[i].TrimEnd('\r').TrimStart('"');
            if (line.StartsWith("First Name", StringComparison.OrdinalIgnoreCase) &&
                line.Contains("Last Name", StringComparison.OrdinalIgnoreCase))
            {
                headerAt = i;
                break;
            }
        }
        // Returns null when no header row is found; a header with no named rows gives an empty
        // list instead.
        if (headerAt < 0) return null;
        // The lines are rejoined with '\n', which restores the text exactly, including newlines
        // inside quoted fields that the earlier split cut apart.
        var rows = ParseCsv(string.Join('\n', lines.Skip(headerAt)));
        if (rows.Count == 0) return null;
        var header = rows[0];
        // Returns the index of the header cell that matches the name after trimming, ignoring
        // case, or -1 when no cell matches.
        int Col(string name)
        {
            for (var i = 0; i < header.Count; i++)
                if (string.Equals(header[i].Trim(), name, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }
        var first = Col("First Name"); var last = Col("Last Name");
        if (first < 0 || last < 0) return null;
        var url = Col("URL"); var email = Col("Email Address");
        var company = Col("Company"); var position = Col("Position"); var on = Col("Connected On");
        // A missing column (-1) or a row shorter than the header gives "" rather than throwing, so
        // the optional columns can be absent.
        string Cell(List<string> row, int idx) => idx < 0 || idx >= row.Count ? "" : row[idx].Trim();
        var list = new List<LinkedInConnection>();
        foreach (var row in rows.Skip(1))
        {
            var c = new LinkedInConnection(
                Cell(row, first), Cell(row, last), Cell(row, url), Cell(row, email),
                Cell(row, company), Cell(row, position), Cell(row, on));
            // A row with both names empty, for example one holding only a URL, is dropped.
            if (c.FullName.Length > 0) list.Add(c);
        }
        return list;
    }

    /// <summary>RFC-4180 subset: quoted fields with "" escapes, commas (or the given separator), \r\n.</summary>
    internal static List<List<string>> ParseCsv(string text, char separator = ',')
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var field = new System.Text.StringBuilder();
        var quoted = false;
        void EndField() { row.Add(field.ToString()); field.Clear(); }
        void EndRow()
        {
            EndField();
            // Blank lines are not kept: a row whose only field is empty or whitespace is
            // discarded, so "\n\n" yields no rows.
            if (row.Count > 1 || row[0].Trim().Length > 0) rows.Add(row);
            row = new List<string>();
        }
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (quoted)
            {
                if (ch == '"')
                {
                    // Inside quotes, a doubled quote becomes one literal quote and the second one
                    // is skipped, so "a""b" reads as a"b.
                    if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else quoted = false;
                }
                else field.Append(ch);
                continue;
            }
            // This check runs only outside quotes, so commas inside quoted fields stay in the
            // field.
            if (ch == separator) { EndField(); continue; }
            switch (ch)
            {
                // A quote opens quoting even in the middle of a field, so ab"c,d" gives the single
                // field abc,d.
                case '"': quoted = true; break;
                case '\r': break;
                case '\n': EndRow(); break;
                default: field.Append(ch); break;
            }
        }
        // Saves the last row when the text does not end in a newline, including a row that ends in
        // a separator.
        if (field.Length > 0 || row.Count > 0) EndRow();
        return rows;
    }
}
