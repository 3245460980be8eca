using System.Net.Http.Json;

namespace SelvoMex.Tests.Server;

/// <summary>JSON calls that expect success (the body is read back) or a refusal carrying an error code.</summary>
internal static class ServerHttp
{
    public static Task<T> GetOk<T>(this HttpClient client, string url) => client.GetAsync(url).OkAsync<T>();

    public static Task<T> PostOk<T>(this HttpClient client, string url, object? body = null)
        => client.PostAsJsonAsync(url, body).OkAsync<T>();

    public static Task<T> PostOk<T>(this HttpClient client, string url, HttpContent content)
        => client.PostAsync(url, content).OkAsync<T>();

    public static Task<T> PutOk<T>(this HttpClient client, string url, object body)
        => client.PutAsJsonAsync(url, body).OkAsync<T>();

    /// <summary>Asserts the HTTP status and the <c>errorCode</c> of a refused call.</summary>
    public static async Task Refused(this Task<HttpResponseMessage> call, int status, string errorCode)
    {
        var response = await call;
        var body = await response.Content.ReadAsStringAsync();
        // Matches the compact JSON form with no space after the colon. On failure the message
        // shows the status and the body.
        Assert.True((int)response.StatusCode == status && body.Contains($"\"errorCode\":\"{errorCode}\""), $"{(int)response.StatusCode}: {body}");
    }
}
