using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using App.Login;
using MahApps.Metro.Controls.Dialogs;
using Paddle;

/// <summary>
/// The purchase and licence flow: checks the product, and while it is not licensed shows the
/// purchase window (GetProVersionWindow) over the shell, from which the user continues the trial,
/// buys (ProductBrowserWindow) or activates a licence (LoginWindow).
/// </summary>
internal sealed class ProgressController
{
    private readonly Product product;
    private readonly Window owner;
    private ResourceDictionary resources;
    private CancelEventHandler closing;
    private GetProVersionWindow window;

    public ProgressController(Product product, Window owner)
    {
        this.product = product;
        this.owner = owner;
    }

    public void SetResources(ResourceDictionary value)
    {
        resources = value;
    }

    public void AddClosing(CancelEventHandler handler)
    {
        closing += handler;
    }

    public Product GetSettings()
    {
        return product;
    }

    /// <summary>
    /// Checks the product and validates a stored licence; the purchase window shows, busy, while
    /// this runs for a product without a licence.
    /// </summary>
    public async Task Load()
    {
        if (!product.IsLicensed())
        {
            ShowWindow().SetBusy(true);
        }
        await product.CheckAsync();
        if (product.IsLicensed())
        {
            await product.ValidateAsync();
        }
        Update();
    }

    public async void Refresh()
    {
        await product.CheckAsync();
        Update();
    }

    private void Update()
    {
        if (product.IsLicensed())
        {
            CloseWindow();
            return;
        }
        GetProVersionWindow shown = ShowWindow();
        shown.ShowItem(product);
        if (!string.IsNullOrEmpty(product.GetTitle()))
        {
            shown.Title = product.GetTitle();
        }
        shown.SetBusy(false);
    }

    private GetProVersionWindow ShowWindow()
    {
        if (window == null)
        {
            window = new GetProVersionWindow { Owner = owner };
            if (resources != null)
            {
                window.Resources.MergedDictionaries.Add(resources);
            }
            window.AddCancelled(OnBuy);
            window.AddRetry(OnContinue);
            window.AddSkip(OnLicence);
            window.AddDismiss(OnContinue);
            window.Closing += OnWindowClosing;
            window.ShowItem(product);
        }
        window.Show();
        return window;
    }

    private void OnWindowClosing(object sender, CancelEventArgs e)
    {
        if (closing != null)
        {
            closing(sender, e);
        }
    }

    /// <summary>
    /// Closes the purchase window without asking the closing handlers: the product is licensed.
    /// </summary>
    private void CloseWindow()
    {
        if (window != null)
        {
            window.Closing -= OnWindowClosing;
            window.Close();
            window = null;
        }
    }

    /// <summary>
    /// Continue and dismiss: hide the window while the trial lasts; after it, closing the window
    /// is left to the closing handlers.
    /// </summary>
    private void OnContinue(object sender, EventArgs e)
    {
        if (product.IsAccessible())
        {
            window.Hide();
        }
        else
        {
            window.Close();
        }
    }

    /// <summary>
    /// Buy: the checkout page; the licence key it hands back is activated.
    /// </summary>
    private void OnBuy(object sender, EventArgs e)
    {
        var browser = new ProductBrowserWindow { Owner = window };
        browser.SetProject(product);
        browser.AddNavigateHandler(async (s, licenseKey, userName, order) =>
        {
            if (!string.IsNullOrEmpty(licenseKey) && await product.ActivateAsync(userName, licenseKey) == null)
            {
                browser.Close();
                CloseWindow();
            }
        });
        browser.ShowDialog();
    }

    /// <summary>
    /// Licence: the user's name and key are activated, the window busy meanwhile; an error is shown
    /// and the window kept, success closes both windows.
    /// </summary>
    private void OnLicence(object sender, EventArgs e)
    {
        var login = new LoginWindow { Owner = window };
        login.LoadUser(product);
        login.AddCredentialsSubmitted(async (s, userName, password) =>
        {
            login.SetBusy(true);
            Error error = await product.ActivateAsync(userName, password);
            login.SetBusy(false);
            if (error != null)
            {
                await login.ShowMessageAsync(product.Name, error.Message);
                return;
            }
            login.Close();
            CloseWindow();
        });
        login.AddBackRequested((s, args) => login.Close());
        login.AddHelpRequested((s, args) =>
        {
            if (!string.IsNullOrEmpty(product.GetSupportUrl()))
            {
                Process.Start(product.GetSupportUrl());
            }
        });
        login.ShowDialog();
    }
}
