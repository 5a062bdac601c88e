/*
 * Shows any exception left unhandled on the UI dispatcher after startup in an error message box.
 */
using System.Windows;
using System.Windows.Threading;

namespace Nortatro.Client;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += static (_, args) =>
        {
            MessageBox.Show(args.Exception.Message, Localization.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking it handled keeps the application from shutting down.
            args.Handled = true;
        };
    }
}
