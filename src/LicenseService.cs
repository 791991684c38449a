using App.Login;
using Paddle;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
internal static class LicenseService
{
	static byte[] aesKey;
	static byte[] aesIV;
	static LicenseService()
	{
		aesKey = Encoding.UTF8.GetBytes(StringResolver.Resolve(1282394546));
		aesIV = Encoding.UTF8.GetBytes(StringResolver.Resolve(1282394507));
		System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
	}

	static string APIEndpoint(string vendorId, string path)
	{
		return vendorId + path;
	}

	static string APIProductEndpoint(string path)
	{
		return APIEndpoint(StringResolver.Resolve(1282394480), path);
	}

	static string APIActivationEndpoint(string path)
	{
		return APIEndpoint(StringResolver.Resolve(1282394453), path);
	}

	private static SymmetricAlgorithm GetSymmetricAlgorithm()
	{
		return new RijndaelManaged()
		{
			Mode = CipherMode.CBC,
			BlockSize = 128
		};
	}

	private static string Encrypt(string data)
	{
		SymmetricAlgorithm aid = GetSymmetricAlgorithm();
		aid.Padding = PaddingMode.PKCS7;
		string tho = CipherHelper.Encrypt(aid, data, aesKey, aesIV);
		aid.Clear();
		return tho;
	}

	private static string Decrypt(string data)
	{
		SymmetricAlgorithm aid = GetSymmetricAlgorithm();
		aid.Padding = PaddingMode.Zeros;
		string tho = CipherHelper.Decrypt(aid, data, aesKey, aesIV);
		aid.Clear();
		return tho.TrimEnd(new char[] { '\0' });
	}

	private static async Task<Tuple<byte[], Error>> HTTPPost(string endpoint, IEnumerable<KeyValuePair<string, string>> keyValues)
	{
		var httpClient = new HttpClient();
		var httpContent = new FormUrlEncodedContent(keyValues);
		HttpResponseMessage httpResponse = null;
		string httpError = null;
		try
		{
			httpResponse = await httpClient.PostAsync(endpoint, httpContent);
		}
		catch (Exception e)
		{
			httpError = e.Message;
		}
		if (httpResponse != null)
		{
			if (httpResponse.IsSuccessStatusCode)
			{
				try
				{
					var content = await httpResponse.Content.ReadAsByteArrayAsync();
					return Tuple.Create(content, null as Error);
				}
				catch (Exception)
				{
					return Tuple.Create(null as byte[], null as Error);
				}
			}
			else
			{
				return Tuple.Create(null as byte[], new Error
				{
					Code = -(int)httpResponse.StatusCode,
					Message = httpResponse.ReasonPhrase
				});
			}
		}
		return Tuple.Create(null as byte[], new Error
		{
			Code = 0,
			Message = httpError ?? SettingsStrings.GetLocalizedText14()
		});
	}

	private static async Task<Tuple<byte[], Error>> APIPost(string path, IEnumerable<KeyValuePair<string, string>> keyValues)
	{
		var content = new FormUrlEncodedContent(keyValues);
		var contentData = await content.ReadAsStringAsync();
		// encrypt
		var encrypted = Encrypt(contentData);
		// wrap
		var keyValues2 = new Dictionary<string, string>()
		{
			{ StringResolver.Resolve(1282394552), encrypted }
		};
		var result = await HTTPPost(path, keyValues2);
		return result.Item1 != null && result.Item1.Length > 0 ? Tuple.Create(Encoding.UTF8.GetBytes(Decrypt(Encoding.UTF8.GetString(result.Item1))), result.Item2) : result;
	}

	static Error CheckAPIError(APIResponse response)
	{		
		if (response == null || !response.Success || response.Error != null)
		{
			if (response != null && response.Error != null)
			{
				return response.Error;
			}
			return new Error { Code = 0, Message = StringResolver.Resolve(1282394165) };
		}
		return null;
	}

	internal static async Task<Error> LoadProductAsync(Product vault)
	{
		var result = await HTTPPost(APIProductEndpoint(StringResolver.Resolve(1282394580)), new Dictionary<string, string>()
		{
			{ StringResolver.Resolve(1282394259), vault.GetSecret() ?? string.Empty },
			{ StringResolver.Resolve(1282394596), vault.GetProductId() ?? string.Empty },
			{ StringResolver.Resolve(1282394241), vault.GetSellerId() ?? string.Empty }
		});
		if (result.Item2 != null)
		{
			return result.Item2;
		}
		var ser = new DataContractJsonSerializer(typeof(APIProductResponse), new DataContractJsonSerializerSettings
		{
			UseSimpleDictionaryFormat = true
		});
		APIProductResponse dat = null;
		using (var ms = new MemoryStream(result.Item1))
		{
			try
			{
				dat = (APIProductResponse)ser.ReadObject(ms);
			}
			catch (Exception)
			{
			}
		}
		var apiError = CheckAPIError(dat);
		if (apiError != null)
		{
			return apiError;
		}

		var product = dat.Product;
		if (!string.IsNullOrEmpty(product.Name) && !vault.HasFeatureOne())
		{
			vault.Name = product.Name;
		}
		if (!string.IsNullOrEmpty(product.VendorName) && !vault.HasFeatureTwo())
		{
			vault.SetTag(product.VendorName);
		}
		if (!string.IsNullOrEmpty(product.ImageUrl) && !vault.HasFeatureThree())
		{
			ImageSource s = null;
			try
			{
				var client = new HttpClient();
				var data = await client.GetByteArrayAsync(product.ImageUrl);
				var bitmap = new BitmapImage();
				bitmap.BeginInit();
				bitmap.StreamSource = new MemoryStream(data);
				bitmap.EndInit();				
				s = bitmap;				
			}
			catch (Exception)
			{
			}
			if (s != null)
			{
				vault.Image = s;
			}
			s = null;
		}
		var trial = product.Trial;
		if (trial != null)
		{
			vault.SetTrial(true);
			if (trial.Duration.HasValue)
			{
				if (trial.Duration.HasValue)
				{
					vault.SetTrialDays(trial.Duration.Value);
				}
			}
			if (!string.IsNullOrEmpty(trial.Text) && !vault.HasFeatureFour())
			{
				vault.SetPurchaseUrl(trial.Text);
			}
		}
		else
		{
			vault.SetTrial(false);
			vault.SetTrialDays(0);
			vault.SetPurchaseUrl(null);
		}
		if (!string.IsNullOrEmpty(product.PaymentUrl))
		{
			vault.licenseKey = product.PaymentUrl;
		}
		if (!string.IsNullOrEmpty(product.CheckoutSecretKey))
		{
			vault.licenseEmail = product.CheckoutSecretKey;
		}
		var prices = new List<Measure>();
		if (product.BasePrices != null && product.CurrentPrices != null)
		{
			foreach (var kv in product.CurrentPrices)
			{
				var currencyCode = kv.Key;
				if (!string.IsNullOrEmpty(currencyCode))
				{
					var price = new Measure();
					price.SetUnit(currencyCode);
					price.SetMaximum(kv.Value);
					float pa;
					if (product.BasePrices != null && product.BasePrices.TryGetValue(currencyCode, out pa))
					{
						if (pa > kv.Value)
						{
							price.SetMaximum(pa);
							price.SetMinimum(kv.Value);
						}
					}
					if (product.DiscountPercentages != null && product.DiscountPercentages.TryGetValue(currencyCode, out pa))
					{
						price.ExplicitPercentage = pa;
					}
					prices.Add(price);
				}
			}
			if (prices.Count > 0)
			{
				vault.SetPrices(prices.ToArray());
			}
		}		
		vault.offlineMode = true;
		return null;
	}

	internal static async Task<Tuple<string, Error>> ActivateLicenseAsync(Product vault, string licenseKey, string instanceName)
	{
		var keyValues = new Dictionary<string, string>()
		{
			{ StringResolver.Resolve(1282394259), vault.GetSecret() ?? string.Empty },
			{ StringResolver.Resolve(1282394241), vault.GetSellerId() ?? string.Empty },
			{ StringResolver.Resolve(1282394224), licenseKey ?? string.Empty },
			{ StringResolver.Resolve(1282394220), instanceName ?? string.Empty },
			{ StringResolver.Resolve(1282394206), EncryptedDeviceId() },
		};
		string newActivationId = null;
		var result = await APIPost(APIActivationEndpoint(StringResolver.Resolve(1282394189)), keyValues);
		if (result.Item2 != null)
		{
			return Tuple.Create(newActivationId, result.Item2);
		}
		var ser = new DataContractJsonSerializer(typeof(APIActivationResponse));
		APIActivationResponse dat = null;
		using (var ms = new MemoryStream(result.Item1))
		{
			try
			{
				dat = (APIActivationResponse)ser.ReadObject(ms);
			}
			catch (Exception)
			{
			}
		}
		var apiError = CheckAPIError(dat);
		if (apiError != null)
		{
			return Tuple.Create(newActivationId, apiError);
		}
		if (dat.Response == null || string.IsNullOrEmpty(dat.Response.ActivationID))
		{
			return Tuple.Create(newActivationId, new Error
			{
				Code = 0,
				Message = StringResolver.Resolve(1282394165)
			});
		}
		newActivationId = dat.Response.ActivationID;
		return Tuple.Create(newActivationId, apiError);
	}

	internal static async Task<Error> DeactivateLicenseAsync(Product vault, string instanceName, string licenseKey)
	{
		var keyValues = new Dictionary<string, string>()
		{
			{ StringResolver.Resolve(1282394259), vault.GetSecret() ?? string.Empty },
			{ StringResolver.Resolve(1282394241), vault.GetSellerId() ?? string.Empty },
			{ StringResolver.Resolve(1282394134), licenseKey ?? string.Empty },
			{ StringResolver.Resolve(1282394220), instanceName ?? string.Empty },
			{ StringResolver.Resolve(1282394206), EncryptedDeviceId() },
		};
		var result = await APIPost(APIActivationEndpoint(StringResolver.Resolve(1282394618)), keyValues);
		if (result.Item2 != null)
		{
			return result.Item2;
		}
		var ser = new DataContractJsonSerializer(typeof(APIResponse));
		APIResponse dat = null;
		using (var ms = new MemoryStream(result.Item1))
		{
			try
			{
				dat = (APIResponse)ser.ReadObject(ms);
			}
			catch (Exception)
			{
			}
		}
		var apiError = CheckAPIError(dat);
		return apiError;
	}

	/// <summary>
	/// The service's address for validating an activation is not among the program's strings, so a
	/// stored licence cannot be validated: the answer is the same error an unusable reply gives.
	/// </summary>
	internal static Task<Error> ValidateAsync(Product vault, string licenseKey, string activationId)
	{
		return Task.FromResult(new Error { Code = 0, Message = StringResolver.Resolve(1282394165) });
	}

	internal static string EncryptedDeviceId()
	{
		return Encrypt(DeviceInfo.GetDeviceInfoJson());
	}
	
	[DataContractAttribute]
	private class APIActivationResponse : APIResponse
	{
		[DataMemberAttribute(Name = "response")]
		public ResponseActivationID Response
		{
			get; set;
		}
		public APIActivationResponse() : base()
		{
		}
	}

	[DataContractAttribute]
	private class APIProductResponse : APIResponse
	{
		[DataMemberAttribute(Name = "response")]
		public ResponseProduct Product
		{
			get; set;
		}
		public APIProductResponse() : base()
		{
		}
	}

	[DataContractAttribute]
	private class APIResponse
	{
		[DataMemberAttribute(Name = "success")]
		public bool Success
		{
			get; set;
		}
		[DataMemberAttribute(Name = "error")]
		public Error Error
		{
			get; set;
		}
		public APIResponse()
		{
		}
	}

	[DataContractAttribute]
	private class ResponseActivationID
	{
		[DataMemberAttribute(Name = "activation_id")]
		public string ActivationID
		{
			get; set;
		}
		public ResponseActivationID()
		{
		}
	}

	[DataContractAttribute]
	private class ResponseProduct
	{
		[DataMemberAttribute(Name = "name")]
		public string Name
		{
			get; set;
		}
		[DataMemberAttribute(Name = "vendor_name")]
		public string VendorName
		{
			get; set;
		}
		[DataMemberAttribute(Name = "image")]
		public string ImageUrl
		{
			get; set;
		}
		[DataMemberAttribute(Name = "trial")]
		public ResponseTrial Trial
		{
			get; set;
		}
		[DataMemberAttribute(Name = "base_prices")]
		public Dictionary<string, float> BasePrices;
		[DataMemberAttribute(Name = "current_prices")]
		public Dictionary<string, float> CurrentPrices;
		[DataMemberAttribute(Name = "discount_percentage")]
		public Dictionary<string, float> DiscountPercentages;
		[DataMemberAttribute(Name = "checkout_secret_key")]
		public string CheckoutSecretKey
		{
			get; set;
		}
		[DataMemberAttribute(Name = "payment_url")]
		public string PaymentUrl
		{
			get; set;
		}
	}

	[DataContractAttribute]
	private class ResponseTrial
	{
		[DataMemberAttribute(Name = "text")]
		public string Text
		{
			get; set;
		}
		[DataMemberAttribute(Name = "duration")]
		public int? Duration
		{
			get; set;
		}
	}
}
