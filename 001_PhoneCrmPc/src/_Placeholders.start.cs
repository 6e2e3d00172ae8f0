// Throwaway placeholders for the classes the "screens" task writes, so this branch builds on its
// own. Deleted at the merge.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using PhoneCrmPc.Core.Data;
using PhoneCrmPc.ViewModels;

namespace PhoneCrmPc.Views
{
    public partial class DashboardPage { private void InitializeComponent() { } }
    public partial class DataPage
    {
        private void InitializeComponent() { }
        private Popup ColumnsPopup = new();
        private Popup FiltersPopup = new();
    }
    public class ContactsPage : Page { }
    public class ReviewPage : Page { }
    public class VeillePage : Page { }
    public class DuplicatesWindow : Window
    {
        public DuplicatesWindow(Repository repo) { ViewModel = new DuplicatesViewModel(repo); }
        public DuplicatesViewModel ViewModel { get; }
    }
    public class BatchEnrichmentWindow : Window
    {
        public BatchEnrichmentWindow(Repository repo, List<BatchContact> batch, string serverUrl, string secret) { }
        public BatchEnrichmentPlaceholderVm ViewModel { get; } = new();
    }
    public class BatchEnrichmentPlaceholderVm { public bool Applied { get; } }
}

namespace PhoneCrmPc.ViewModels
{
    public class DataViewModel
    {
        public DataViewModel(Repository? repo) { }
        public bool IsEditing { get; set; }
        public void Reload() { }
        public void SaveField(GridRowVm row, string field, string value) { }
        public List<BatchContact> SelectedForEnrichment() => new();
    }
    public class TagVm { public TagVm(TagDef def) { Key = def.Key; } public string Key { get; } }
    public sealed record BatchContact(string Id, string Display, PhoneCrmPc.Core.Sync.EnrichInput Input);
    public class SuggestionVm { public ReviewDecision Decision { get; set; } }
    public enum ReviewDecision { Pending, Accepted, Rejected }
    public class DupeMemberVm
    {
        public DupeMemberVm(DuplicateContact c) { Id = c.Id; Name = c.Name; }
        public string Id { get; }
        public string Name { get; }
    }
    public class FieldChoiceVm
    {
        public FieldChoiceVm(string fieldKey, string label, List<string> values, string selected) { FieldKey = fieldKey; Selected = selected; }
        public string FieldKey { get; }
        public string Selected { get; set; }
    }
}

namespace PhoneCrmPc
{
    // Seam: PhoneCrmPc.Views.VeilleAttach. Placed here because VeilleViewModel has no
    // "using PhoneCrmPc.Views;" (the screens side settles that with the real class).
    public static class VeilleAttach
    {
        public static string BuildNote(string title, string source, string date, string url) => "";
        public static string? AddToContacts(Repository repo, string entity, string entityKind, string note, Window? owner) => null;
    }
    public static class EnrichmentRunner
    {
        public static Task RunAsync(List<BatchContact> batch, Repository repo, string serverUrl, string secret) => Task.CompletedTask;
    }
}
