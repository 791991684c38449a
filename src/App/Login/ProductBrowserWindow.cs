/*
 * Hosts a WebBrowser for a product and navigates it to the product's licenseKey value once the
 * window has loaded. OnBrowserNavigating watches each navigation. One host group enlarges and
 * centers the window and lets navigation continue. A custom scheme is cancelled and routed by
 * host, either to the subscribed UriActionHandler with three query values or to a message showing
 * the decoded path. The button wired in Connect opens the product's purchase link and closes the
 * window, and SetProject must run before Loaded for the first navigation to happen.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
namespace App.Login
{
internal sealed class ProductBrowserWindow : BaseWindow, global::System.Windows.Markup.IComponentConnector
{
    /// <summary>
    /// Multicast handler list, changed only through the compare-and-swap loops below.
    /// </summary>
    private UriActionHandler navigateHandler;
    private Product product;
    internal global::System.Windows.Controls.WebBrowser browser;
    private bool contentLoaded;
    public ProductBrowserWindow()
    {
        InitializeComponent();
        ShowCloseButton = true;
        this.Loaded += (sender, e) =>
        {
            if (product != null)
            {
                browser.Navigate(GetProject().licenseKey);
            }
        };
    }

    /// <summary>
    /// Combines the handler with the list read at the start and swaps it in only if the field still
    /// holds that list. If another thread changed it meanwhile, the loop retries with the newer
    /// list, so no handler is lost.
    /// </summary>
    internal void AddNavigateHandler(UriActionHandler handler)
    {
        var current = navigateHandler;
        UriActionHandler previous;
        do
        {
            previous = current;
            var combined = (UriActionHandler)global::System.Delegate.Combine(previous, handler);
            current = System.Threading.Interlocked.CompareExchange(ref navigateHandler, combined, previous);
        }
        while (!ReferenceEquals(current, previous));
    }

    /// <summary>
    /// Same retry loop as AddNavigateHandler; removing a handler that is not in the list leaves it
    /// unchanged.
    /// </summary>
    internal void RemoveNavigateHandler(UriActionHandler handler)
    {
        var current = navigateHandler;
        UriActionHandler previous;
        do
        {
            previous = current;
            var remaining = (UriActionHandler)global::System.Delegate.Remove(previous, handler);
            current = System.Threading.Interlocked.CompareExchange(ref navigateHandler, remaining, previous);
        }
        while (!ReferenceEquals(current, previous));
    }

    internal Product GetProject()
    {
        return product;
    }

    internal void SetProject(Product value)
    {
        product = value;
        if (product != null)
        {
            // The localized format receives the product name as its only argument.
            base.Title = String.Format(SettingsStrings.GetLocalizedText05(), product.Name);
        }
        else
        {
            base.Title = null;
        }
    }

    private NameValueCollection ParseQuery(Uri uri)
    {
        return HttpUtility.ParseQueryString(uri.Query);
    }

    private async void OnBrowserNavigating(object sender, NavigatingCancelEventArgs e)
    {
        if (e.Uri.Host.Contains(StringResolver.Resolve(1282395024)))
        {
            // Grows the window to at least 1024 by 768 and centers it in the work area. With a
            // work area 1920 wide starting at 0 and a width of 1024, Left becomes 448. The
            // navigation itself goes on.
            base.Width = Math.Max(base.Width, 1024);
            base.Height = Math.Max(base.Height, 768);
            var workArea = SystemParameters.WorkArea;
            base.Left = ((workArea.Width - base.Width) / 2) + workArea.Left;
            base.Top = ((workArea.Height - base.Height) / 2) + workArea.Top;
            return;
        }

        if (e.Uri.Scheme != StringResolver.Resolve(1282395011))
        {
            return;
        }

        // Cancelled before any await so the browser never loads the custom-scheme address.
        e.Cancel = true;
        var host = e.Uri.Host;
        if (host == StringResolver.Resolve(1282395006))
        {
            var query = ParseQuery(e.Uri);
            if (query != null && navigateHandler != null)
            {
                // A key missing from the query is passed as null; nothing is called when no
                // handler is subscribed.
                navigateHandler(this, query.Get(StringResolver.Resolve(1282394224)), query.Get(StringResolver.Resolve(1282394970)), query.Get(StringResolver.Resolve(1282394959)));
            }
        }
        else if (host == StringResolver.Resolve(1282394988))
        {
            var path = e.Uri.PathAndQuery;
            if (!String.IsNullOrEmpty(path))
            {
                // Drops the leading slash and any query, then unescapes: "/a%20b?x=1" becomes "a
                // b".
                path = path.Substring(1);
                var queryStart = path.IndexOf('?');
                if (queryStart >= 0)
                {
                    path = path.Substring(0, queryStart);
                }

                path = Uri.UnescapeDataString(path);
            }

            // The WPF WebBrowser draws in its own native window over other content, so it is
            // hidden while the message is awaited and shown again once it finishes.
            browser.Visibility = Visibility.Collapsed;
            await ShowMessage(String.Format(SettingsStrings.GetLocalizedText11(), this.product.Name), path);
            browser.Visibility = Visibility.Visible;
        }
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void InitializeComponent()
    {
        if (contentLoaded)
        {
            return;
        }

        contentLoaded = true;
        var resourceLocator = new Uri(StringResolver.Resolve(1282394941), UriKind.Relative);
        global::System.Windows.Application.LoadComponent(this, resourceLocator);
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal global::System.Delegate CreateEventDelegate(global::System.Type delegateType, string handler)
    {
        return global::System.Delegate.CreateDelegate(delegateType, this, handler);
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    void global::System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
    {
        switch (connectionId)
        {
            case 1:
                ((global::System.Windows.Controls.Button)target).Click += (object sender, RoutedEventArgs e) =>
                {
                    // Opens the purchase link with its default handler; this relies on product
                    // having been set.
                    Process.Start(product.BuildPurchaseLink(null));
                    CloseWindow();
                };
                return;
            case 2:
                this.browser = (global::System.Windows.Controls.WebBrowser)target;
                this.browser.Navigating += OnBrowserNavigating;
                return;
            default:
                this.contentLoaded = true;
                return;
        }
    }

    /// <summary>
    /// Receives the three query values in the order they are read in OnBrowserNavigating.
    /// </summary>
    internal delegate void UriActionHandler(object sender, string value1, string value2, string value3);
}
}
