namespace Nortatro.Client.Tests;

public class DesktopBlogNavigationTests
{
    [Fact]
    public void KeepsOnlyBlogPagesOnTheSite()
    {
        Assert.True(DesktopBlogNavigation.IsBlogUri(new Uri("https://app.example/blog.html?page=2")));
        Assert.True(DesktopBlogNavigation.IsBlogUri(new Uri("https://APP.example/blog/2026/hardening.html#top")));
        Assert.False(DesktopBlogNavigation.IsBlogUri(new Uri("http://app.example/blog.html")));
        Assert.False(DesktopBlogNavigation.IsBlogUri(new Uri("https://other.example/blog.html")));
        Assert.False(DesktopBlogNavigation.IsBlogUri(new Uri("https://app.example:8443/blog.html")));
        Assert.False(DesktopBlogNavigation.IsBlogUri(new Uri("https://user@app.example/blog.html")));
        Assert.False(DesktopBlogNavigation.IsBlogUri(new Uri("https://app.example/blog/feed.xml")));
        Assert.False(DesktopBlogNavigation.IsBlogUri(new Uri("https://app.example/blog.html.evil")));
        Assert.False(DesktopBlogNavigation.IsBlogUri(new Uri("/blog.html", UriKind.Relative)));
    }

    [Fact]
    public void ClientModeReplacesAnyClientParameter()
    {
        Assert.Equal("https://app.example/blog/a.html?page=2&client=windows",
            DesktopBlogNavigation.WithClientMode(new Uri("https://app.example/blog/a.html?Client=web&page=2&client=x")).AbsoluteUri);
        Assert.Equal("https://app.example/blog.html?client=windows",
            DesktopBlogNavigation.WithClientMode(new Uri("https://app.example/blog.html")).AbsoluteUri);
    }

    [Fact]
    public void ExternalBrowserDropsClientOnlyFromBlogPages()
    {
        Assert.Equal("https://app.example/blog/a.html?page=2",
            DesktopBlogNavigation.ForExternalBrowser(new Uri("https://app.example/blog/a.html?client=windows&page=2")).AbsoluteUri);
        Assert.Equal("https://other.example/a?client=windows",
            DesktopBlogNavigation.ForExternalBrowser(new Uri("https://other.example/a?client=windows")).AbsoluteUri);
    }

    [Fact]
    public void OpensOnlyWebAndMailAddressesExternally()
    {
        Assert.True(DesktopBlogNavigation.CanOpenExternally(new Uri("http://other.example/")));
        Assert.True(DesktopBlogNavigation.CanOpenExternally(new Uri("mailto:support@app.example")));
        Assert.False(DesktopBlogNavigation.CanOpenExternally(new Uri("https://user:secret@other.example/")));
        Assert.False(DesktopBlogNavigation.CanOpenExternally(new Uri("file:///C:/Windows/notepad.exe")));
        Assert.False(DesktopBlogNavigation.CanOpenExternally(new Uri("other.example/", UriKind.Relative)));
    }
}
