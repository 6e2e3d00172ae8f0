/*
 * Gives the page its own ReviewViewModel as data context, calling Attach each time the page loads
 * and Detach each time it unloads.
 */
using System.Windows.Controls;
using PhoneCrmPc.ViewModels;

namespace PhoneCrmPc.Views;

/// <summary>La Revue des suggestions d'enrichissement (ReviewQueue).</summary>
public partial class ReviewPage : Page
{
    public ReviewPage()
    {
        InitializeComponent();
        var vm = new ReviewViewModel();
        DataContext = vm;
        Loaded += (_, _) => vm.Attach();
        Unloaded += (_, _) => vm.Detach();
    }
}
