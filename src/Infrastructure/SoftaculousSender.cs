using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Http;
using Renrelia.Hostpanel.Plugins.Softaculous.Domain;
using Renrelia.Hostpanel.Plugins.Softaculous.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Softaculous.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Softaculous.Infrastructure.Configuration;
using Microsoft.Extensions.Logging;
using SdkError = Hostpanel.Sdk.Plugins.Http.PluginHttpException;
using SdkErrorKind = Hostpanel.Sdk.Plugins.Enums.PluginHttpFault;

namespace Renrelia.Hostpanel.Plugins.Softaculous.Infrastructure;

/// <summary>
/// Sends <see cref="SoftaculousCall"/>s to the Softaculous API as form-encoded POST
/// requests. Demands the JSON answer and refuses a body that is not a JSON object.
/// </summary>
internal sealed class SoftaculousSender
{
    private const string JsonMediaType = "application/json";
    private const string FormMediaType = "application/x-www-form-urlencoded";

    private readonly HttpClient _client;
    private readonly PluginHttp _http;
    private readonly SoftaculousEndpoint _endpoint;
    private readonly ILogger _logger;
    private readonly SoftaculousLimits _limits;

    public SoftaculousSender(
        HttpClient http, SoftaculousEndpoint endpoint, ILogger logger, SoftaculousLimits limits, TimeProvider time)
    {
        _client = http;
        _http = new PluginHttp(time);
        _endpoint = endpoint;
        _logger = logger;
        _limits = limits;
    }

    public async Task<SoftaculousResult<SoftaculousReply>> SendAsync(SoftaculousCall call, CancellationToken ct)
    {
        // The request lives until SendAsync returns; the response is disposed first, once its body
        // has been classified.
        using var message = BuildMessage(call);
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(_client, message, _limits.Deadline, ct).ConfigureAwait(false);
        }
        catch (SdkError error)
        {
            // No response exists yet, so no status goes into the failure.
            throw Translate(call, null, error);
        }

        using (response)
        {
            try
            {
                // Runs before the body is read and before Classify, so a redirect is never
                // reported as an ordinary unexpected status.
                RequireApiAnswer(call, response);
                // The deadline is passed again for the body, and at most MaxBodyBytes are read.
                var body = await _http.ReadBoundedAsync(response, _limits.MaxBodyBytes, _limits.Deadline, ct)
                    .ConfigureAwait(false);

                // The body is decoded as UTF-8 whatever charset the response declares.
                return Classify(call, response, Encoding.UTF8.GetString(body));
            }
            catch (SdkError error)
            {
                throw Translate(call, response.StatusCode, error);
            }
        }
    }

    /// <summary>
    /// Translates the SDK's transport error kind into this plugin's API-exception
    /// vocabulary. An unknown kind is a truthful <see cref="InvalidOperationException"/>.
    /// </summary>
    private static SoftaculousApiException Translate(SoftaculousCall call, HttpStatusCode? status, SdkError exception) =>
        exception.Fault switch
        {
            SdkErrorKind.ResponseTooLarge => Refuse(call, status, "the answer is larger than the plugin reads"),
            SdkErrorKind.RedirectedAway => Refuse(call, status, "the answer did not come from the platform's address"),
            SdkErrorKind.Timeout => new SoftaculousApiException(
                SoftaculousFailureKind.TimedOut, call.Operation, "the platform did not answer within the deadline"),
            SdkErrorKind.Transport => new SoftaculousApiException(
                SoftaculousFailureKind.Unreachable, call.Operation, "the platform could not be reached"),
            _ => throw new InvalidOperationException("Unknown HTTP fault."),
        };

    /// <summary>Builds the failure for an answer that was refused, with its status when one is known.</summary>
    private static SoftaculousApiException Refuse(
        SoftaculousCall call, HttpStatusCode? status, string problem) =>
        status is { } code
            ? new SoftaculousApiException(SoftaculousFailureKind.Unexpected, call.Operation, code, problem)
            : new SoftaculousApiException(SoftaculousFailureKind.Unexpected, call.Operation, problem);

    /// <summary>
    /// Refuses an answer this plugin's single endpoint could never produce: a 3xx, or a
    /// final answer from any host other than the platform's. Refused before the status
    /// is classified and before the body is read, so no body stream is consumed.
    /// </summary>
    private void RequireApiAnswer(SoftaculousCall call, HttpResponseMessage response)
    {
        // The whole 3xx range is refused, 304 included.
        if ((int)response.StatusCode is >= 300 and < 400)
        {
            throw new SoftaculousApiException(
                SoftaculousFailureKind.Unexpected, call.Operation, response.StatusCode,
                "the platform answered with a redirect");
        }

        // This sits inside SendAsync's try block, so an SdkError raised here is translated with
        // the status attached.
        PluginHttp.EnsureFinalHost(response, _endpoint.BaseAddress);
    }

    private SoftaculousResult<SoftaculousReply> Classify(
        SoftaculousCall call, HttpResponseMessage response, string text)
    {
        // Only 2xx reaches the parser; 3xx was refused earlier.
        if (response.IsSuccessStatusCode)
        {
            return SoftaculousResult<SoftaculousReply>.Accept(Parse(call, response.StatusCode, text));
        }

        switch (response.StatusCode)
        {
            // Credential refusals come back as an AccessDenied result rather than an exception;
            // every other non-2xx status throws.
            case HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden:
                _logger.LogWarning("Softaculous {Operation} was refused (HTTP {Status}).",
                    call.Operation, (int)response.StatusCode);
                return SoftaculousResult<SoftaculousReply>.Fail(SoftaculousFailure.AccessDenied);

            default:
                throw new SoftaculousApiException(
                    KindOf(response.StatusCode), call.Operation, response.StatusCode, "unexpected answer");
        }
    }

    /// <summary>
    /// Softaculous is asked to answer every call in JSON. A body that is not a JSON
    /// object is a contract violation, never something this plugin guesses at.
    /// </summary>
    private static SoftaculousReply Parse(SoftaculousCall call, HttpStatusCode status, string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            // Valid JSON that is an array, string or number is still refused. This exception is
            // not a JsonException, so the catch below does not rewrap it.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new SoftaculousApiException(
                    SoftaculousFailureKind.Unexpected, call.Operation, status, "the answer is not a JSON object");
            }

            // Clone copies the root out of the document, which is disposed when this method
            // returns.
            return new SoftaculousReply(document.RootElement.Clone());
        }
        catch (JsonException)
        {
            throw new SoftaculousApiException(
                SoftaculousFailureKind.Unexpected, call.Operation, status, "the answer is not JSON");
        }
    }

    /// <summary>
    /// 429 is rate limiting and anything from 500 up is a server error; other codes, such as 404,
    /// are Unexpected.
    /// </summary>
    private static SoftaculousFailureKind KindOf(HttpStatusCode status) => status switch
    {
        HttpStatusCode.TooManyRequests => SoftaculousFailureKind.RateLimited,
        >= HttpStatusCode.InternalServerError => SoftaculousFailureKind.ServerError,
        _ => SoftaculousFailureKind.Unexpected,
    };

    private HttpRequestMessage BuildMessage(SoftaculousCall call)
    {
        // Credentials come first, then json=1 to ask for a JSON answer, then the call's own
        // parameters.
        var fields = _endpoint.CredentialFields().Append(new KeyValuePair<string, string>("json", "1"))
            .Concat(call.Parameters);
        return new HttpRequestMessage(HttpMethod.Post, _endpoint.Resolve(call.Action))
        {
            Content = new StringContent(SoftaculousEndpoint.Encode(fields), Encoding.UTF8, FormMediaType),
            Headers = { Accept = { new MediaTypeWithQualityHeaderValue(JsonMediaType) } },
        };
    }
}
