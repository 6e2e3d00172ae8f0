using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PhoneCrmPc.Core.Sync;

namespace PhoneCrmPc.ViewModels;

/// <summary>Un contact à enrichir : son affichage et ce qu'on envoie au serveur.</summary>
public sealed record BatchContact(string Id, string Display, EnrichInput Input);

public enum ReviewDecision { Pending, Accepted, Rejected }

/// <summary>Une suggestion d'enrichissement à valider dans la Revue.</summary>
public sealed partial class SuggestionVm : ObservableObject
{
    public string Label { get; }
    public string Value { get; }
    public double Confidence { get; }
    public string ConfidenceText => $"{Math.Round(Confidence * 100)} %";
    public string Source { get; }
    /// <summary>"job_title", "address", "link" or anything else (stored as a fact).</summary>
    public string Target { get; }

    [ObservableProperty] private ReviewDecision _decision;

    public SuggestionVm(EnrichSuggestion s)
    {
        Label = s.Label;
        Value = s.Value;
        Confidence = s.Confidence;
        Source = s.Source;
        Target = s.Target;
    }

    // The queue is told so the cockpit's pending count follows.
    [RelayCommand]
    private void Accept() { Decision = ReviewDecision.Accepted; ReviewQueue.Instance.RaiseChanged(); }

    [RelayCommand]
    private void Reject() { Decision = ReviewDecision.Rejected; ReviewQueue.Instance.RaiseChanged(); }
}
