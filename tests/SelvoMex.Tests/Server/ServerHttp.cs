using System.Net.Http.Json;

namespace SelvoMex.Tests.Server;

/// <summary>JSON calls that expect success (the body is read back) or a refusal carrying an error code.</summary>
internal static class ServerHttp
{
    public static async Task<T> GetOk<T>(this HttpClient client, string url) => await ReadAsync<T>(await client.GetAsync(url));

    public static async Task<T> PostOk<T>(this HttpClient client, string url, object? body = null)
        => await ReadAsync<T>(await client.PostAsJsonAsync(url, body));

    public static async Task<T> PostOk<T>(this HttpClient client, string url, HttpContent content)
        => await ReadAsync<T>(await client.PostAsync(url, content));

    public static async Task<T> PutOk<T>(this HttpClient client, string url, object body)
        => await ReadAsync<T>(await client.PutAsJsonAsync(url, body));

    /// <summary>Asserts the HTTP status and the <c>errorCode</c> of a refused call.</summary>
    public static async Task Refused(this Task<HttpResponseMessage> call, int status, string errorCode)
    {
        var response = await call;
        var body = await response.Content.ReadAsStringAsync();
        Assert.True((int)response.StatusCode == status && body.Contains($"\"errorCode\":\"{errorCode}\""), $"{(int)response.StatusCode}: {body}");
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response)
    {
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }
}
