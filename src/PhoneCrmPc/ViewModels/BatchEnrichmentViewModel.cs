using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PhoneCrmPc.Core.Data;
using PhoneCrmPc.Localization;

namespace PhoneCrmPc.ViewModels;

/// <summary>
/// Enrichissement de la sélection du tableau, contact par contact, avec sa progression : les
/// suggestions sûres sont posées, les autres vont en Revue (EnrichmentRunner).
/// </summary>
public sealed partial class BatchEnrichmentViewModel : ObservableObject
{
    private readonly Repository _repo;
    private readonly List<BatchContact> _batch;
    private readonly string _serverUrl;
    private readonly string _secret;
    private readonly CancellationTokenSource _cts = new();

    [ObservableProperty] private string _current = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ProgressText))] private int _done;
    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private string _status = "";

    public int Total => _batch.Count;
    public string ProgressText => $"{Done} / {Total}";

    /// <summary>True once a suggestion was written to a contact, so the caller reloads.</summary>
    public bool Applied { get; private set; }

    public BatchEnrichmentViewModel(Repository repo, List<BatchContact> batch, string serverUrl, string secret)
    {
        _repo = repo;
        _batch = batch;
        _serverUrl = serverUrl;
        _secret = secret;
    }

    public async Task RunAsync()
    {
        if (IsRunning) return;
        IsRunning = true;
        int applied = 0, queued = 0, failed = 0;
        foreach (var c in _batch)
        {
            if (_cts.IsCancellationRequested) break;
            Current = Loc.Instance.T("pcBatchCurrent", new Dictionary<string, object?> { ["name"] = c.Display });
            try
            {
                var r = await EnrichmentRunner.EnrichOneAsync(c, _repo, _serverUrl, _secret, _cts.Token);
                applied += r.Applied;
                queued += r.Queued > 0 ? 1 : 0;
                if (r.Applied > 0) Applied = true;
            }
            catch (OperationCanceledException) { break; }
            // A failure for one contact is counted and the next one is tried.
            catch { failed++; }
            Done++;
        }
        Current = "";
        IsRunning = false;
        Status = Loc.Instance.T(_cts.IsCancellationRequested ? "pcBatchStopped" : "pcBatchDone", new Dictionary<string, object?>
        {
            ["applied"] = applied, ["review"] = queued, ["failed"] = failed,
        });
    }

    [RelayCommand]
    public void Cancel() => _cts.Cancel();
}
