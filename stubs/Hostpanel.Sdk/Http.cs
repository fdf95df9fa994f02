// A stand-in for the hosting panel's plugin SDK, which no registry serves: only what the plugin calls.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>An HTTP exchange that failed for the reason <see cref="Fault"/> names.</summary>
public sealed class PluginHttpException(PluginHttpFault fault, Exception? inner = null)
    : Exception($"The HTTP exchange failed: {fault}.", inner)
{
    public PluginHttpFault Fault { get; } = fault;
}

/// <summary>
/// Sends a plugin's requests and reads their answers within a deadline that runs on the given clock.
/// </summary>
public sealed class PluginHttp(TimeProvider time)
{
    /// <summary>Sends the request and returns the response once its headers have arrived.</summary>
    public Task<HttpResponseMessage> SendAsync(
        HttpClient client, HttpRequestMessage request, TimeSpan deadline, CancellationToken ct) =>
        WithinAsync(deadline, ct, token => client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token));

    /// <summary>Reads the body, refusing one longer than <paramref name="maxBytes"/> without reading past it.</summary>
    public Task<byte[]> ReadBoundedAsync(
        HttpResponseMessage response, int maxBytes, TimeSpan deadline, CancellationToken ct) =>
        WithinAsync(deadline, ct, async token =>
        {
            if (response.Content.Headers.ContentLength > maxBytes)
            {
                throw new PluginHttpException(PluginHttpFault.ResponseTooLarge);
            }

            // Read in chunks, never asking for more than one byte past the bound.
            await using Stream stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            using var body = new MemoryStream();
            var chunk = new byte[81920];
            int read;
            while ((read = await stream.ReadAsync(
                       chunk.AsMemory(0, (int)Math.Min(chunk.Length, maxBytes + 1L - body.Length)), token).ConfigureAwait(false)) > 0)
            {
                body.Write(chunk, 0, read);
                if (body.Length > maxBytes)
                {
                    throw new PluginHttpException(PluginHttpFault.ResponseTooLarge);
                }
            }

            return body.ToArray();
        });

    /// <summary>Refuses a response whose final request did not go to the expected scheme, host and port.</summary>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri expected)
    {
        Uri? final = response.RequestMessage?.RequestUri;
        if (final is null
            || !string.Equals(final.Scheme, expected.Scheme, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(final.Host, expected.Host, StringComparison.OrdinalIgnoreCase)
            || final.Port != expected.Port)
        {
            throw new PluginHttpException(PluginHttpFault.RedirectedAway);
        }
    }

    /// <summary>
    /// Runs the work under the deadline. Its passing throws Timeout, while the caller's own
    /// cancellation stays an OperationCanceledException; a failed connection throws Transport.
    /// </summary>
    private async Task<T> WithinAsync<T>(TimeSpan deadline, CancellationToken ct, Func<CancellationToken, Task<T>> work)
    {
        using var timeout = new CancellationTokenSource(deadline, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
        try
        {
            return await work(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException error) when (!ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.Timeout, error);
        }
        catch (Exception error) when (error is HttpRequestException or IOException)
        {
            throw new PluginHttpException(PluginHttpFault.Transport, error);
        }
    }
}
