// A stand-in of the host's SDK: the HTTP helpers the host gives its plug-ins.
namespace Hostpanel.Sdk.Plugins.Http;

public enum PluginHttpFault
{
    Timeout,
    ConnectionFailed,
    ResponseTooLarge,
    RedirectedElsewhere,
}

public sealed class PluginHttpException(PluginHttpFault fault, Exception? inner = null)
    : Exception($"The HTTP call failed: {fault}.", inner)
{
    public PluginHttpFault Fault { get; } = fault;
}

/// <summary>Sends requests and reads answers within a time limit kept on the given clock.</summary>
public sealed class PluginHttp(TimeProvider time)
{
    public Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage request, TimeSpan timeout,
        CancellationToken ct) =>
        WithinAsync(timeout, ct, token => client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token));

    /// <summary>Reads the whole body, failing with <see cref="PluginHttpFault.ResponseTooLarge"/> past <paramref name="maxBytes"/>.</summary>
    public Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, int maxBytes, TimeSpan timeout, CancellationToken ct) =>
        WithinAsync(timeout, ct, async token =>
        {
            await using var stream = await response.Content.ReadAsStreamAsync(token);
            using var body = new MemoryStream();
            var buffer = new byte[8192];
            int read;
            while ((read = await stream.ReadAsync(buffer, token)) > 0)
            {
                if (body.Length + read > maxBytes)
                {
                    throw new PluginHttpException(PluginHttpFault.ResponseTooLarge);
                }

                body.Write(buffer, 0, read);
            }

            return body.ToArray();
        });

    /// <summary>Fails when the answer came from another scheme, host or port than the one asked.</summary>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri? requested)
    {
        var final = response.RequestMessage?.RequestUri;
        if (requested is null || final is null)
        {
            return;
        }

        if (Uri.Compare(final, requested, UriComponents.SchemeAndServer, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) != 0)
        {
            throw new PluginHttpException(PluginHttpFault.RedirectedElsewhere);
        }
    }

    private async Task<T> WithinAsync<T>(TimeSpan timeout, CancellationToken ct, Func<CancellationToken, Task<T>> call)
    {
        using var timer = new CancellationTokenSource(timeout, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timer.Token);
        try
        {
            return await call(linked.Token);
        }
        catch (OperationCanceledException exception) when (!ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.Timeout, exception);
        }
        catch (HttpRequestException exception)
        {
            throw new PluginHttpException(PluginHttpFault.ConnectionFailed, exception);
        }
    }
}
