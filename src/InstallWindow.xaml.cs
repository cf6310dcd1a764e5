/*
 * Setup dialog showing the themed wordmark. Clicking install closes it with DialogResult true,
 * which lets App.OfferInstall continue.
 */
namespace Jalviren.Connector;

public partial class InstallWindow : System.Windows.Window
{
    public InstallWindow()
    {
        InitializeComponent();
        Wordmark.Source = Brand.Wordmark();
        Art.State = ArtState.Printing;
    }

    private void Install_Click(object sender, System.Windows.RoutedEventArgs e) => DialogResult = true;
}
