// Stand-in for Unity's web requests (UnityEngine.UnityWebRequestModule and its texture module): real HTTP through
// HttpClient, sent in the background while the coroutine that sent it waits on the operation.
using System.Text;

namespace UnityEngine.Networking;

public class UnityWebRequest : IDisposable
{
    public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

    private static readonly HttpClient direct = Client(false), following = Client(true);
    private static int pending;
    private readonly Dictionary<string, string> requestHeaders = new();
    private Dictionary<string, string> responseHeaders = new();

    public UnityWebRequest(string url, DownloadHandler downloadHandler) => (this.url, this.downloadHandler) = (url, downloadHandler);

    /// <summary>Stand-in only: requests sent and not answered yet.</summary>
    public static int Pending => pending;

    public string url { get; }
    public int timeout { get; set; }
    public int redirectLimit { get; set; } = 32;
    public long responseCode { get; private set; }
    public Result result { get; private set; }
    public string error { get; private set; }
    public DownloadHandler downloadHandler { get; }

    public static UnityWebRequest Get(string uri) => new(uri, new DownloadHandlerBuffer());

    public void SetRequestHeader(string name, string value) => requestHeaders[name] = value;

    /// <summary>Case-insensitive; null when the answer has no such header.</summary>
    public string GetResponseHeader(string name) => responseHeaders.GetValueOrDefault(name);

    public UnityWebRequestAsyncOperation SendWebRequest()
    {
        var operation = new UnityWebRequestAsyncOperation();
        Interlocked.Increment(ref pending);
        Task.Run(async () =>
        {
            await Send();
            Interlocked.Decrement(ref pending);
            operation.isDone = true;
        });
        return operation;
    }

    private async Task Send()
    {
        try
        {
            using var message = new HttpRequestMessage(HttpMethod.Get, url);
            foreach ((string name, string value) in requestHeaders) message.Headers.TryAddWithoutValidation(name, value);
            // Any redirectLimit above zero lets HttpClient follow redirects up to its own limit
            // rather than the number set, which Unity applies.
            using var cancel = new CancellationTokenSource(timeout > 0 ? TimeSpan.FromSeconds(timeout) : Timeout.InfiniteTimeSpan);
            using HttpResponseMessage response = await (redirectLimit > 0 ? following : direct).SendAsync(message, cancel.Token);
            byte[] body = await response.Content.ReadAsByteArrayAsync(cancel.Token);
            responseHeaders = response.Headers.Concat(response.Content.Headers)
                .ToDictionary(h => h.Key, h => string.Join(", ", h.Value), StringComparer.OrdinalIgnoreCase);
            responseCode = (long)response.StatusCode;
            bool processed = downloadHandler.Receive(body, responseCode is >= 200 and < 300);
            (result, error) = responseCode switch
            {
                // Only reached with redirectLimit 0: the following client takes the redirects otherwise.
                >= 300 and < 400 and not 304 => (Result.ConnectionError, "Redirect limit exceeded"),
                >= 400 => (Result.ProtocolError, $"HTTP/1.1 {responseCode} {response.ReasonPhrase}"),
                _ => processed ? (Result.Success, null) : (Result.DataProcessingError, "Failed to decode the downloaded image"),
            };
        }
        catch (Exception e)
        {
            responseCode = 0;
            (result, error) = (Result.ConnectionError, e is OperationCanceledException ? "Request timeout" : "Cannot connect to destination host");
        }
    }

    private static HttpClient Client(bool followRedirects) =>
        new(new SocketsHttpHandler { AllowAutoRedirect = followRedirects, UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// This frees nothing here; Unity's Dispose releases the request's native resources.
    /// </summary>
    public void Dispose() { }
}

public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

public class DownloadHandler
{
    public byte[] data { get; private set; }
    public string text => data == null ? null : Encoding.UTF8.GetString(data);

    /// <summary>Takes the body; false when it can't be processed.</summary>
    internal virtual bool Receive(byte[] body, bool success)
    {
        data = body;
        return true;
    }
}

public sealed class DownloadHandlerBuffer : DownloadHandler { }

public sealed class DownloadHandlerTexture : DownloadHandler
{
    private int width, height;
    private Texture2D texture;

    /// <summary>
    /// Only a PNG's width and height are read from a successful body, and GetContent builds a new
    /// Texture2D of that size rather than decoding the pixels as Unity does; a JPG, which Unity
    /// accepts, ends here as DataProcessingError.
    /// </summary>
    internal override bool Receive(byte[] body, bool success) =>
        base.Receive(body, success) && (!success || ImageConversion.TryReadPngSize(body, out width, out height));

    public static Texture2D GetContent(UnityWebRequest www)
    {
        var handler = (DownloadHandlerTexture)www.downloadHandler;
        return handler.texture ??= new Texture2D(handler.width, handler.height, TextureFormat.RGBA32, true);
    }
}

public static class UnityWebRequestTexture
{
    public static UnityWebRequest GetTexture(string uri) => new(uri, new DownloadHandlerTexture());
}
