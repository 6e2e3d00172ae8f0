using CommunityToolkit.Mvvm.ComponentModel;

namespace PhoneCrmPc;

/// <summary>The call in progress (or last finished), globally — set by CallWatcher
/// from the WebSocket feed and shown by the call header on every screen
/// (ringing → active → ended). Null = no call.</summary>
public sealed partial class CallState : ObservableObject
{
    public static CallState Instance { get; } = new();
    private CallState() { }

    /// <summary>
    /// The generated Current setter raises HasCall and NoCall too, so the header's two visibility
    /// bindings stay in step.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCall), nameof(NoCall))]
    private ViewModels.CallPopupViewModel? _current;

    public bool HasCall => Current != null;
    public bool NoCall => Current == null;
}
