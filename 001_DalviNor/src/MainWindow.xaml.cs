using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

namespace DalviNor;

// The app's window: the Pro plan from the Store, and a button to buy each plan.
public partial class MainWindow : Window
{
    private readonly StoreBridge _store;

    public MainWindow()
    {
        InitializeComponent();
        // The Store's dialogs need this window as their owner, so its handle is made up front.
        _store = new StoreBridge(new WindowInteropHelper(this).EnsureHandle());
        Loaded += async (_, _) => await ShowPlanAsync();
    }

    private async Task ShowPlanAsync()
    {
        var plan = await _store.CheckAsync();
        if (!plan.packaged) PlanText.Text = "Pro: not available, AgentDock was not installed from the Microsoft Store.";
        else if (!plan.active) PlanText.Text = "Pro: no active plan.";
        else PlanText.Text = "Pro: active (" + plan.sku + ")" + (plan.expires.Length > 0 ? ", expires " + plan.expires : "") + ".";
    }

    private async void Buy_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        var (ok, error) = await _store.BuyAsync((string)((FrameworkElement)sender).Tag);
        // A cancel comes back as (false, "") and shows nothing.
        ErrorText.Text = error;
        if (ok) await ShowPlanAsync();
    }
}
