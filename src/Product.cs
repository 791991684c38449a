using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Media;
using Paddle;

/// <summary>
/// Describes one sellable product: identity, trial, prices, features and the stored licence.
/// </summary>
public sealed class Product
{
    private string productId;

    private string sellerId;

    private string secret;

    private string name;

    private string tag;

    private ImageSource image;

    private bool trial;

    private int trialDays;

    private string purchaseUrl;

    private string supportUrl;

    private string title;

    private Measure[] prices;

    internal string licenseKey;

    internal string licenseEmail;

    internal bool offlineMode;

    private List<string> features;

    private readonly UsageCounter usageCounter;

    private readonly LicenseStore licenseStore;

    public string Name
    {
        get
        {
            return name;
        }
        set
        {
            name = value;
        }
    }

    public ImageSource Image
    {
        get
        {
            return image;
        }
        set
        {
            image = value;
        }
    }

    /// <summary>
    /// All three identifiers are required. Empty or null throws before any store is created.
    /// </summary>
    public Product(string productId, string sellerId, string secret)
    {
        if (string.IsNullOrEmpty(productId))
        {
            throw new ArgumentException(StringResolver.Resolve(1282395450));
        }
        if (string.IsNullOrEmpty(sellerId))
        {
            throw new ArgumentException(StringResolver.Resolve(1282395418));
        }
        if (string.IsNullOrEmpty(secret))
        {
            throw new ArgumentException(StringResolver.Resolve(1282395901));
        }
        SetProductId(productId);
        SetSellerId(sellerId);
        SetSecret(secret);
        usageCounter = new UsageCounter(this);
        licenseStore = new LicenseStore(this);
    }

    public string GetProductId()
    {
        return productId;
    }

    private void SetProductId(string value)
    {
        productId = value;
    }

    public string GetSellerId()
    {
        return sellerId;
    }

    private void SetSellerId(string value)
    {
        sellerId = value;
    }

    public string GetSecret()
    {
        return secret;
    }

    private void SetSecret(string value)
    {
        secret = value;
    }

    public string GetTag()
    {
        return tag;
    }

    public void SetTag(string value)
    {
        tag = value;
    }

    public bool IsTrial()
    {
        return trial;
    }

    public void SetTrial(bool value)
    {
        trial = value;
    }

    public int GetTrialDays()
    {
        return trialDays;
    }

    /// <summary>
    /// A positive value turns the trial on. Zero or a negative value never turns it off.
    /// </summary>
    public void SetTrialDays(int value)
    {
        trialDays = value;
        SetTrial(IsTrial() | (value > 0));
    }

    public string GetPurchaseUrl()
    {
        return purchaseUrl;
    }

    public void SetPurchaseUrl(string value)
    {
        purchaseUrl = value;
    }

    /// <summary>
    /// The purchase window's title; its name stands there while none is set.
    /// </summary>
    public string GetTitle()
    {
        return title;
    }

    public void SetTitle(string value)
    {
        title = value;
    }

    public string GetSupportUrl()
    {
        return supportUrl;
    }

    public void SetSupportUrl(string value)
    {
        supportUrl = value;
    }

    public Measure[] GetPrices()
    {
        return prices;
    }

    public void SetPrices(Measure[] value)
    {
        prices = value;
    }

    public void AddFeature(string feature)
    {
        if (features == null)
        {
            features = new List<string>();
        }
        features.Add(feature);
    }

    /// <summary>
    /// In offline mode no request is made, and the check reports success with a null error.
    /// </summary>
    public Task<Error> CheckAsync()
    {
        if (offlineMode)
        {
            return Task.Run<Error>(() => (Error)null);
        }
        return LicenseService.LoadProductAsync(this);
    }

    /// <summary>
    /// The licence is stored only when activation returns no error, and the id from the response is
    /// kept for later validation.
    /// </summary>
    public async Task<Error> ActivateAsync(string productId, string licenseKey)
    {
        Tuple<string, Error> response = await LicenseService.ActivateLicenseAsync(this, licenseKey, productId);
        if (response.Item2 != null)
        {
            return response.Item2;
        }
        licenseStore.Save(productId, licenseKey, response.Item1);
        return null;
    }

    /// <summary>
    /// Returns null without contacting the service when there is no licence or the stored data
    /// cannot be loaded. It marks the licence validated only on success.
    /// </summary>
    public async Task<Error> ValidateAsync()
    {
        if (!IsLicensed())
        {
            return null;
        }
        if (!licenseStore.TryLoad(out var _, out var storedKey, out var activationId))
        {
            return null;
        }
        Error error = await LicenseService.ValidateAsync(this, storedKey, activationId);
        if (error != null)
        {
            return error;
        }
        licenseStore.MarkValidated();
        return null;
    }

    public bool TryGetStoredLicense(out string storedProductId, out string storedKey)
    {
        return licenseStore.TryLoad(out storedProductId, out storedKey, out var _);
    }

    /// <summary>
    /// The email is escaped before being appended as a query value. A null or empty email omits it.
    /// </summary>
    public string BuildPurchaseLink(string email)
    {
        string text = string.Format(StringResolver.Resolve(1282395867), GetSellerId());
        if (!string.IsNullOrEmpty(email))
        {
            text += string.Format(StringResolver.Resolve(1282395829), Uri.EscapeDataString(email));
        }
        return text;
    }

    /// <summary>
    /// The purchase link with the coupon's code added as its "coupon" query value.
    /// </summary>
    public string GetCouponUrl(string code)
    {
        string link = BuildPurchaseLink(null);
        return link + (link.Contains("?") ? "&" : "?") + "coupon=" + Uri.EscapeDataString(code);
    }

    public bool IsOfflineMode()
    {
        return offlineMode;
    }

    public bool IsLicensed()
    {
        return licenseStore.HasLicense();
    }

    /// <summary>
    /// Returns int.MaxValue when no limited trial applies, and never goes below 0 once the trial
    /// days are used up.
    /// </summary>
    public int GetTrialDaysLeft()
    {
        if (!IsTrial() || GetTrialDays() <= 0)
        {
            return int.MaxValue;
        }
        return Math.Max(0, GetTrialDays() - usageCounter.GetDaysUsed());
    }

    public bool IsAccessible()
    {
        if (!IsLicensed())
        {
            return GetTrialDaysLeft() > 0;
        }
        return true;
    }

    public bool IsTrialActive()
    {
        if (IsTrial())
        {
            return GetTrialDays() > 0;
        }
        return false;
    }

    /// <summary>
    /// Picks a price in the current region's currency, then a fixed fallback currency, then the
    /// first entry. Returns null when there are no prices.
    /// </summary>
    internal Measure GetPriceForRegion()
    {
        if (GetPrices() != null && GetPrices().Length != 0)
        {
            System.Globalization.RegionInfo regionInfo = null;
            try
            {
                // RegionInfo throws ArgumentException for neutral or custom cultures, and that
                // case falls through to the fallbacks.
                regionInfo = new System.Globalization.RegionInfo(System.Threading.Thread.CurrentThread.CurrentCulture.LCID);
            }
            catch (ArgumentException)
            {
            }
            if (regionInfo != null)
            {
                foreach (var priceObject in GetPrices())
                {
                    if (priceObject.GetUnit() == regionInfo.ISOCurrencySymbol)
                    {
                        return priceObject;
                    }
                }
            }
            foreach (var priceObject2 in GetPrices())
            {
                if (priceObject2.GetUnit() == StringResolver.Resolve(1282395615))
                {
                    return priceObject2;
                }
            }
            return GetPrices()[0];
        }
        return null;
    }

    internal bool HasFeatureOne()
    {
        return HasFeature(StringResolver.Resolve(1282395815));
    }

    internal bool HasFeatureTwo()
    {
        return HasFeature(StringResolver.Resolve(1282395792));
    }

    internal bool HasFeatureThree()
    {
        return HasFeature(StringResolver.Resolve(1282395779));
    }

    internal bool HasFeatureFour()
    {
        return HasFeature(StringResolver.Resolve(1282395775));
    }

    /// <summary>
    /// Feature names are matched exactly, including case. With no features added, every check is
    /// false.
    /// </summary>
    internal bool HasFeature(string feature)
    {
        if (features != null)
        {
            return features.Contains(feature);
        }
        return false;
    }
}
