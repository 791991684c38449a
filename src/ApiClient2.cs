using System;
using System.Net.Http;
using System.Threading.Tasks;

/// <summary>
/// Fetches a list the program keeps up to date (the player list) with a PUT to its address.
/// </summary>
internal static class ApiClient2
{
    /// <summary>
    /// The reply's body, or null with the failure when the address cannot be reached or answers
    /// with an error status.
    /// </summary>
    public static async Task<Tuple<byte[], Exception>> PutSignedRequestAsync(IPlatform platform, string url)
    {
        try
        {
            using (var client = new HttpClient())
            {
                HttpResponseMessage response = await client.PutAsync(url, new ByteArrayContent(new byte[0]));
                response.EnsureSuccessStatusCode();
                return Tuple.Create(await response.Content.ReadAsByteArrayAsync(), (Exception)null);
            }
        }
        catch (Exception e)
        {
            return Tuple.Create((byte[])null, e);
        }
    }
}
