using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PhoneCrmPc.Localization;

namespace PhoneCrmPc.ViewModels;

/// <summary>La Revue : les suggestions d'enrichissement en attente, un bloc par contact.</summary>
public sealed partial class ReviewViewModel : ObservableObject
{
    public ObservableCollection<ReviewEntry> Entries { get; } = new();
    [ObservableProperty] private bool _isEmpty;
    [ObservableProperty] private bool _hasInFlight;
    [ObservableProperty] private string _inFlightText = "";

    /// <summary>Follows the queue while the page is shown; the queue is a process-wide
    /// singleton, so Detach lets the page go.</summary>
    public void Attach()
    {
        ReviewQueue.Instance.Changed -= OnQueueChanged;
        ReviewQueue.Instance.Changed += OnQueueChanged;
        Refresh();
    }

    public void Detach() => ReviewQueue.Instance.Changed -= OnQueueChanged;

    private void OnQueueChanged(object? sender, EventArgs e) => Refresh();

    private void Refresh()
    {
        var q = ReviewQueue.Instance;
        // The list is rebuilt only when its entries changed, so a decision inside an entry does
        // not redraw the page.
        if (!Entries.SequenceEqual(q.Entries))
        {
            Entries.Clear();
            foreach (var e in q.Entries) Entries.Add(e);
        }
        IsEmpty = Entries.Count == 0;
        HasInFlight = q.InFlightCount > 0;
        InFlightText = Loc.Instance.T("pcReviewInFlight", new Dictionary<string, object?> { ["count"] = q.InFlightCount });
    }

    [RelayCommand]
    private void AcceptAll(ReviewEntry? entry)
    {
        if (entry is null) return;
        // What the user already rejected stays rejected.
        foreach (var s in entry.Suggestions.Where(s => s.Decision == ReviewDecision.Pending)) s.Decision = ReviewDecision.Accepted;
        ReviewQueue.Instance.RaiseChanged();
    }

    /// <summary>Writes the accepted suggestions onto the contact and drops the entry.</summary>
    [RelayCommand]
    private void Apply(ReviewEntry? entry)
    {
        var repo = SyncCoordinator.Instance.Repository;
        if (entry is null || repo is null) return;
        foreach (var s in entry.Accepted) EnrichmentRunner.Apply(repo, entry.ContactId, s);
        ReviewQueue.Instance.RemoveEntry(entry);
    }
}
