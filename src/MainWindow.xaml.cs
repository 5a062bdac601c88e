using System.Diagnostics;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Nortatro.Client.Signing;

namespace Nortatro.Client;

public partial class MainWindow : Window
{
    private string keystorePath = string.Empty;

    public MainWindow()
    {
        InitializeComponent();
        BlogView.CoreWebView2InitializationCompleted += (_, args) =>
        {
            if (args.IsSuccess)
            {
                BlogView.CoreWebView2.NewWindowRequested += OnBlogNewWindowRequested;
            }
        };
        BlogView.Source = DesktopBlogNavigation.HomeUri;
    }

    private void OnBrowseKeystore(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = $"{Localization.Keystore} (*.jks;*.keystore;*.p12;*.pfx)|*.jks;*.keystore;*.p12;*.pfx" };
        if (dialog.ShowDialog(this) == true)
        {
            keystorePath = dialog.FileName;
            KeystorePath.Text = keystorePath;
        }
    }

    // A SigningException goes on to the error box in App.
    private void OnLoadIdentity(object sender, RoutedEventArgs e)
    {
        var identity = SigningIdentityLoader.Load(keystorePath, StorePassword.Password, KeyAlias.Text, KeyPassword.Password);
        IdentityDetails.Text = string.Join(Environment.NewLine, identity.Alias, identity.Subject, identity.FingerprintSha256);
    }

    // Blog pages stay in the view, always in client mode; every other address goes to the default browser.
    private void OnBlogNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        var uri = new Uri(e.Uri);
        e.Cancel = !DesktopBlogNavigation.IsBlogUri(uri) || DesktopBlogNavigation.WithClientMode(uri).AbsoluteUri != uri.AbsoluteUri;
        if (e.Cancel)
        {
            Open(uri);
        }
    }

    private void OnBlogNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        e.Handled = true;
        Open(new Uri(e.Uri));
    }

    private void OnOpenBlogInBrowser(object sender, RoutedEventArgs e) => OpenInBrowser(BlogView.Source);

    private void Open(Uri uri)
    {
        if (DesktopBlogNavigation.IsBlogUri(uri))
        {
            BlogView.CoreWebView2.Navigate(DesktopBlogNavigation.WithClientMode(uri).AbsoluteUri);
        }
        else if (DesktopBlogNavigation.CanOpenExternally(uri))
        {
            OpenInBrowser(uri);
        }
    }

    private static void OpenInBrowser(Uri uri) =>
        Process.Start(new ProcessStartInfo(DesktopBlogNavigation.ForExternalBrowser(uri).AbsoluteUri) { UseShellExecute = true });
}
