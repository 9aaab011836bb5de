/*
 * Lists each installed product's name, version, publisher and product code in ProductList and
 * uninstalls the selected one, running the installer calls on a worker thread through Task.Run.
 * BusyIndicator is collapsed only at the end of ListProducts, so an uninstall relies on the
 * relisting that follows it to hide the indicator again.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using MsiCleaner.Model;

namespace MsiCleaner
{
    /// <summary>
    /// Lists the installed products and uninstalls the selected one; the installer calls run off
    /// the UI thread while the Indicator spins.
    /// </summary>
    public partial class MainWindow
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private async void HandleLoaded(object sender, RoutedEventArgs e)
        {
            await ListProducts();
        }

        private async Task ListProducts()
        {
            BusyIndicator.Visibility = Visibility.Visible;
            // ToList runs the whole query inside Task.Run; left lazy, WPF would make the three
            // lookups per product on the UI thread when it enumerates ItemsSource.
            ProductList.ItemsSource = await Task.Run(() => MsiService.GetInstalledProducts().Select(productCode => new
            {
                Name = MsiService.GetInstalledMsiInfo(productCode, INSTALLPROPERTY.INSTALLPROPERTY_INSTALLEDPRODUCTNAME).Value,
                Version = MsiService.GetInstalledMsiInfo(productCode, INSTALLPROPERTY.INSTALLPROPERTY_VERSIONSTRING).Value,
                Publisher = MsiService.GetInstalledMsiInfo(productCode, INSTALLPROPERTY.INSTALLPROPERTY_PUBLISHER).Value,
                ProductCode = productCode
            }).ToList());
            BusyIndicator.Visibility = Visibility.Collapsed;
        }

        private async void HandleUninstallClick(object sender, RoutedEventArgs e)
        {
            var productCode = ProductList.SelectedValue as string;
            if (productCode == null)
            {
                return;
            }

            BusyIndicator.Visibility = Visibility.Visible;
            var result = await Task.Run(() => MsiService.MsiUninstall(productCode));
            if (result.MsiError != MsiError.None)
            {
                // Shows the category and the raw code, for example "Undefined (1605)".
                MessageBox.Show(this, $"{result.MsiError} ({result.Win32Error})", Title);
            }

            // Runs even after a failure.
            await ListProducts();
        }
    }
}
