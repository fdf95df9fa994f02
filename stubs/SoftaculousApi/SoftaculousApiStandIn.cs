// A stand-in for the Softaculous reseller API, which cannot be reached here: an HttpMessageHandler
// that keeps one reseller account and its licences in memory, so that no request leaves the machine.
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;

namespace SoftaculousApi;

/// <summary>
/// Answers the reseller API's calls, each a POST to <c>/clients?ca=ACTION</c> with a form body that
/// carries the account's <c>nocname</c> and <c>nocpass</c>: wrong credentials answer HTTP 401, an
/// unknown action 404, and a call the account cannot carry out an <c>error</c> member.
/// </summary>
public sealed class SoftaculousApiStandIn(string user, string password, TimeProvider time) : HttpMessageHandler
{
    private readonly List<Licence> _licences = [];
    private int _lastId;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        string body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(ct);
        HttpResponseMessage response;
        lock (_licences)
        {
            response = Answer(request, Fields(body));
        }

        // A real HttpClient's answer carries its request, which tells where the answer came from.
        response.RequestMessage = request;
        return response;
    }

    private HttpResponseMessage Answer(HttpRequestMessage request, Dictionary<string, string> form)
    {
        if (request.Method != HttpMethod.Post || request.RequestUri?.AbsolutePath != "/clients")
        {
            return new HttpResponseMessage(HttpStatusCode.NotFound);
        }

        if (form.GetValueOrDefault("nocname") != user || form.GetValueOrDefault("nocpass") != password)
        {
            return new HttpResponseMessage(HttpStatusCode.Unauthorized);
        }

        JsonObject? answer = Fields(request.RequestUri.Query.TrimStart('?')).GetValueOrDefault("ca") switch
        {
            "softaculous" => List(form),
            "softaculous_buy" when form.GetValueOrDefault("purchase") == "1" => Buy(form),
            "softaculous_showlicense" when form.GetValueOrDefault("editlicense") == "1" => Edit(form),
            "softaculous_cancel" when form.GetValueOrDefault("cancel_license") == "1" => Cancel(form),
            _ => null,
        };
        return answer is null
            ? new HttpResponseMessage(HttpStatusCode.NotFound)
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(answer.ToJsonString()) };
    }

    /// <summary>The account's licences in the order they were bought, filtered by address and paged.</summary>
    private JsonObject List(Dictionary<string, string> form)
    {
        int start = int.TryParse(form.GetValueOrDefault("start"), out int first) ? Math.Max(first, 0) : 0;
        int length = int.TryParse(form.GetValueOrDefault("len"), out int count) ? Math.Max(count, 0) : int.MaxValue;
        string? ip = form.GetValueOrDefault("ips");
        var listed = new JsonObject();
        foreach (Licence licence in _licences
                     .Where(licence => ip is null || licence.Ip == ip)
                     .Skip(start)
                     .Take(length))
        {
            listed[licence.Id] = new JsonObject
            {
                ["lid"] = licence.Id,
                ["ip"] = new JsonArray(licence.Ip),
                ["type"] = licence.Type,
                ["active"] = licence.Active ? 1 : 0,
                ["expires"] = licence.Expires.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
                ["notes"] = licence.Notes,
            };
        }

        return new JsonObject { ["licenses"] = listed };
    }

    /// <summary>Buys a licence of one type on one address for the given number of months.</summary>
    private JsonObject Buy(Dictionary<string, string> form)
    {
        string? ip = Address(form.GetValueOrDefault("ips"));
        string? type = form.GetValueOrDefault("servertype");
        string period = form.GetValueOrDefault("toadd") ?? string.Empty;
        if (ip is null || type is not ("1" or "2")
            || !period.EndsWith('M') || !int.TryParse(period[..^1], out int months) || months < 1)
        {
            return Error("INVALID_REQUEST", "the address, server type or period is not valid");
        }

        if (_licences.Any(licence => licence.Ip == ip && licence.Type == type && licence.IsLive(Today)))
        {
            return Error("ALREADY_OWNED", "a live licence of this type is already on the address");
        }

        var bought = new Licence(
            (++_lastId).ToString(CultureInfo.InvariantCulture), ip, type, Today.AddMonths(months),
            form.GetValueOrDefault("notes") ?? string.Empty);
        _licences.Add(bought);
        return new JsonObject { ["lid"] = bought.Id };
    }

    /// <summary>Moves licence <c>lid</c> to the address in <c>ips[]</c>.</summary>
    private JsonObject Edit(Dictionary<string, string> form)
    {
        Licence? licence = _licences.Find(licence => licence.Id == form.GetValueOrDefault("lid"));
        string? ip = Address(form.GetValueOrDefault("ips[]"));
        if (licence is null || ip is null)
        {
            return Error("INVALID_REQUEST", "no such licence, or the address is not valid");
        }

        licence.Ip = ip;
        return new JsonObject { ["lid"] = licence.Id };
    }

    /// <summary>Marks the live licence on <c>licip</c> inactive.</summary>
    private JsonObject Cancel(Dictionary<string, string> form)
    {
        Licence? licence = _licences.Find(licence => licence.Ip == form.GetValueOrDefault("licip") && licence.IsLive(Today));
        if (licence is null)
        {
            return Error("NOT_FOUND", "no live licence is on the address");
        }

        licence.Active = false;
        return new JsonObject { ["lid"] = licence.Id };
    }

    private DateOnly Today => DateOnly.FromDateTime(time.GetLocalNow().DateTime);

    private static JsonObject Error(string code, string message) =>
        new() { ["error"] = new JsonObject { [code] = message } };

    /// <summary>An IP address in its canonical text, or null.</summary>
    private static string? Address(string? text) =>
        IPAddress.TryParse(text, out IPAddress? address) ? address.ToString() : null;

    /// <summary>The fields of a form-encoded body or query; a repeated name keeps its last value.</summary>
    private static Dictionary<string, string> Fields(string encoded)
    {
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string pair in encoded.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = pair.Split('=', 2);
            fields[Unescape(parts[0])] = parts.Length > 1 ? Unescape(parts[1]) : string.Empty;
        }

        return fields;
    }

    private static string Unescape(string text) => Uri.UnescapeDataString(text.Replace('+', ' '));

    private sealed class Licence(string id, string ip, string type, DateOnly expires, string notes)
    {
        public string Id { get; } = id;
        public string Ip { get; set; } = ip;
        public string Type { get; } = type;
        public bool Active { get; set; } = true;
        public DateOnly Expires { get; } = expires;
        public string Notes { get; } = notes;

        public bool IsLive(DateOnly today) => Active && Expires > today;
    }
}
