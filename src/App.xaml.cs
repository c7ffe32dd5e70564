/*
 * WPF application class; its constructor adds no setup of its own.
 */
namespace InvoiceReconciliation
{
    public partial class App : System.Windows.Application
    {
        public App()
        {

        }
    }
}
