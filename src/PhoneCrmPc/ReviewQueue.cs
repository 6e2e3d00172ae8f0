/*
 * Keeps, in one shared instance, the reviews waiting for the user, at most one entry per contact,
 * plus a separate set of contact ids still being processed. Adding or removing an entry raises
 * Changed; marking a contact in flight does not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PhoneCrmPc.ViewModels;

namespace PhoneCrmPc;

/// <summary>
/// One contact's suggestions to validate.
/// </summary>
public sealed class ReviewEntry
{
    public ReviewEntry(string contactId, string display, List<SuggestionVm> suggestions)
    {
        ContactId = contactId;
        Display = display;
        Suggestions = suggestions;
    }

    /// <summary>Id of the contact.</summary>
    public string ContactId { get; }

    public string Display { get; }

    public List<SuggestionVm> Suggestions { get; }

    /// <summary>
    /// Counts suggestions whose decision is still Pending; ReviewQueue.PendingCount sums this over
    /// every entry.
    /// </summary>
    public int PendingCount => Suggestions.Count(s => s.Decision == ReviewDecision.Pending);

    /// <summary>The suggestions kept by the user.</summary>
    public IEnumerable<SuggestionVm> Accepted => Suggestions.Where(s => s.Decision == ReviewDecision.Accepted);
}

/// <summary>
/// Pending reviews, one entry per contact, kept in memory.
/// </summary>
public sealed class ReviewQueue
{
    private readonly List<ReviewEntry> _entries = new();

    /// <summary>Contact ids being processed right now.</summary>
    private readonly HashSet<string> _inFlight = new();

    private ReviewQueue()
    {
    }

    public static ReviewQueue Instance { get; } = new();

    public event EventHandler? Changed;

    public IReadOnlyList<ReviewEntry> Entries => _entries;

    public int PendingCount => _entries.Sum(e => e.PendingCount);

    public int EntryCount => _entries.Count;

    /// <summary>Contacts still being processed in the background.</summary>
    public int InFlightCount => _inFlight.Count;

    public bool IsInFlight(string contactId) => _inFlight.Contains(contactId);

    public bool HasEntry(string contactId) => _entries.Any(e => e.ContactId == contactId);

    /// <summary>
    /// Set semantics: adding an id twice or removing an absent one changes nothing.
    /// </summary>
    public void MarkInFlight(string contactId, bool on)
    {
        if (on) _inFlight.Add(contactId);
        else _inFlight.Remove(contactId);
    }

    public void AddEntry(ReviewEntry entry)
    {
        // Dropping any entry with the same contact id first keeps one entry per contact, and the
        // replacement moves to the end.
        _entries.RemoveAll(e => e.ContactId == entry.ContactId);
        _entries.Add(entry);
        RaiseChanged();
    }

    public void RemoveEntry(ReviewEntry entry)
    {
        // Removal matches by reference, and Changed fires even when the entry was not in the list.
        _entries.Remove(entry);
        RaiseChanged();
    }

    public void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);
}
