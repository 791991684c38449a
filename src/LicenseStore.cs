using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Keeps a product's activated licence in the program's data folder, protected with
/// PayloadProtector under the product's secret.
/// </summary>
internal sealed class LicenseStore
{
    private readonly Product product;

    public LicenseStore(Product product)
    {
        this.product = product;
    }

    private string GetPath()
    {
        return Path.Combine(PathConfig.AppDataFolder, product.GetProductId() + ".license");
    }

    public void Save(string productId, string licenseKey, string activationId)
    {
        Write(new Dictionary<string, string>
        {
            { "product", productId ?? string.Empty },
            { "key", licenseKey ?? string.Empty },
            { "activation", activationId ?? string.Empty }
        });
    }

    public bool TryLoad(out string productId, out string licenseKey, out string activationId)
    {
        productId = licenseKey = activationId = null;
        Dictionary<string, string> values = Read();
        if (values == null || !values.TryGetValue("key", out licenseKey) || string.IsNullOrEmpty(licenseKey))
        {
            return false;
        }
        values.TryGetValue("product", out productId);
        values.TryGetValue("activation", out activationId);
        return true;
    }

    public bool HasLicense()
    {
        return TryLoad(out _, out _, out _);
    }

    /// <summary>
    /// Records when the service last confirmed the stored licence.
    /// </summary>
    public void MarkValidated()
    {
        Dictionary<string, string> values = Read();
        if (values != null)
        {
            values["validated"] = DateTime.UtcNow.ToString("o");
            Write(values);
        }
    }

    private Dictionary<string, string> Read()
    {
        try
        {
            return DictionaryExtensions.Deserialize(PayloadProtector.Unprotect(product.GetSecret(), File.ReadAllBytes(GetPath())));
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void Write(Dictionary<string, string> values)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(GetPath()));
        File.WriteAllBytes(GetPath(), PayloadProtector.Protect(product.GetSecret(), values.Serialize()));
    }
}

/// <summary>
/// Counts the days since the product was first used on this machine. The first day is kept
/// protected beside the licence; a file that cannot be read counts as a trial used up.
/// </summary>
internal sealed class UsageCounter
{
    private readonly Product product;

    public UsageCounter(Product product)
    {
        this.product = product;
    }

    public int GetDaysUsed()
    {
        string path = Path.Combine(PathConfig.AppDataFolder, product.GetProductId() + ".usage");
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(PathConfig.AppDataFolder);
            File.WriteAllBytes(path, PayloadProtector.Protect(product.GetSecret(), Encoding.UTF8.GetBytes(DateTime.UtcNow.Ticks.ToString())));
            return 0;
        }
        byte[] data = PayloadProtector.Unprotect(product.GetSecret(), File.ReadAllBytes(path));
        long ticks;
        if (data == null || !long.TryParse(Encoding.UTF8.GetString(data), out ticks))
        {
            return int.MaxValue;
        }
        return Math.Max(0, (int)(DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc)).TotalDays);
    }
}

internal static class CipherHelper
{
    /// <summary>
    /// Encrypts the text's UTF-8 bytes and gives them as Base64.
    /// </summary>
    public static string Encrypt(SymmetricAlgorithm algorithm, string data, byte[] key, byte[] iv)
    {
        byte[] plain = Encoding.UTF8.GetBytes(data);
        using (ICryptoTransform encryptor = algorithm.CreateEncryptor(key, iv))
        {
            return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
        }
    }

    public static string Decrypt(SymmetricAlgorithm algorithm, string data, byte[] key, byte[] iv)
    {
        byte[] encrypted = Convert.FromBase64String(data);
        using (ICryptoTransform decryptor = algorithm.CreateDecryptor(key, iv))
        {
            return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(encrypted, 0, encrypted.Length));
        }
    }
}

internal static class DeviceInfo
{
    [DataContract]
    private sealed class Device
    {
        [DataMember(Name = "name")]
        internal string Name = Environment.MachineName;
        [DataMember(Name = "os")]
        internal string OperatingSystem = Environment.OSVersion.VersionString;
        [DataMember(Name = "user")]
        internal string User = Environment.UserName;
    }

    /// <summary>
    /// This machine's name, system and user as JSON.
    /// </summary>
    public static string GetDeviceInfoJson()
    {
        using (var stream = new MemoryStream())
        {
            new DataContractJsonSerializer(typeof(Device)).WriteObject(stream, new Device());
            return Encoding.UTF8.GetString(stream.ToArray());
        }
    }
}

/// <summary>
/// The program's data folder (set by App at its start).
/// </summary>
internal static class PathConfig
{
    public static string AppDataFolder { get; set; }
}
