using System.Windows.Controls;
using PhoneCrmPc.ViewModels;

namespace PhoneCrmPc.Views;

/// <summary>Le carnet : liste, fiche du contact et panneau LinkedIn.</summary>
public partial class ContactsPage : Page
{
    public ContactsPage()
    {
        InitializeComponent();
        var vm = new ContactsViewModel(SyncCoordinator.Instance.Repository);
        DataContext = vm;
        // What another screen asked for (a contact to open, LinkedIn text to import) is read
        // once on arrival, then cleared.
        Loaded += (_, _) =>
        {
            if (NavRequest.ContactId is { } id)
            {
                NavRequest.ContactId = null;
                vm.SelectById(id);
            }
            if (NavRequest.LinkedInOnOpen)
            {
                var text = NavRequest.LinkedInText;
                var hint = NavRequest.LinkedInHint;
                NavRequest.LinkedInOnOpen = false;
                NavRequest.LinkedInText = null;
                NavRequest.LinkedInHint = null;
                vm.OpenLinkedIn(text, hint);
            }
        };
    }
}
