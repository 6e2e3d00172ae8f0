/*
 * Holds one selectable lookup result for binding. Picked starts true and notifies only on an
 * actual change, while the derived flags decide whether the label and source show.
 */
namespace PhoneCrmPc.Views;

/// One bound row; Picked raises a change notification.
public sealed class LookupRow : System.ComponentModel.INotifyPropertyChanged
{
    public required string Kind { get; init; }
    public required string Value { get; init; }
    public string Label { get; init; } = "";
    public string Source { get; init; } = "";
    bool _picked = true;
    public bool Picked
    {
        get => _picked;
        set { if (_picked != value) { _picked = value; PropertyChanged?.Invoke(this, new(nameof(Picked))); } }
    }
    public bool HasLabel => Label.Length > 0;
    public bool HasSource => Source.StartsWith("http", StringComparison.OrdinalIgnoreCase);
    public string SourceHost
    {
        get
        {
            // A Source that does not parse as an absolute URI is shown unchanged; otherwise only
            // its host is shown.
            if (!Uri.TryCreate(Source, UriKind.Absolute, out var uri)) return Source;
            return uri.Host;
        }
    }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}
