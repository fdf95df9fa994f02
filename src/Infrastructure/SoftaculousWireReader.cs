using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Renrelia.Hostpanel.Plugins.Softaculous.Domain;
using Renrelia.Hostpanel.Plugins.Softaculous.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Softaculous.Domain.Enums;
using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.Softaculous.Infrastructure;

/// <summary>
/// Extracts the only parts of a Softaculous answer this bridge acts on — the error flag and
/// the licence inventory — without freezing the rest of a wire vocabulary Softaculous has never
/// promised to keep still. Every other member passes through unread.
/// </summary>
internal static class SoftaculousWireReader
{
    /// <summary>
    /// Only the error flag and the licence list are read; every other member of the answer is left
    /// alone.
    /// </summary>
    private const string ErrorMember = "error";
    private const string LicencesMember = "licenses";
    private const string LicenceIdMember = "lid";
    // Softaculous dates a licence Ymd without separators.
    private const string ExpiryFormat = "yyyyMMdd";

    /// <summary>
    /// Whether an answer declares itself a failure. Softaculous omits the member on success and
    /// otherwise carries a list or map of messages.
    /// </summary>
    public static bool HasError(JsonElement root)
    {
        if (!root.TryGetProperty(ErrorMember, out JsonElement error))
        {
            return false;
        }

        // Only a non-empty list, map or string, or a literal true, counts as a failure. False,
        // numbers and whitespace-only text all read as success.
        return error.ValueKind switch
        {
            JsonValueKind.Null => false,
            JsonValueKind.Array => error.GetArrayLength() > 0,
            JsonValueKind.Object => error.EnumerateObject().Any(),
            JsonValueKind.String => !string.IsNullOrWhiteSpace(error.GetString()),
            JsonValueKind.True => true,
            _ => false,
        };
    }

    /// <summary>
    /// The licences of an answer to the <c>softaculous</c> listing. Softaculous returns them as a map keyed
    /// by licence id on the common path but as a list when there is exactly one. A licence that no
    /// longer reports what it is or where it runs cannot be matched to anything, so the whole
    /// inventory is refused rather than part of it being silently dropped.
    /// </summary>
    public static IReadOnlyList<SoftaculousLicence> ReadLicences(string operation, JsonElement root)
    {
        // An answer with no licences member is an empty inventory, not an error.
        if (!root.TryGetProperty(LicencesMember, out JsonElement licences))
        {
            return [];
        }

        // ToList reads every licence now, so an incomplete one throws here rather than during a
        // later enumeration. Entries that are not objects are skipped without failing.
        return licences.ValueKind switch
        {
            JsonValueKind.Object => licences
                .EnumerateObject()
                .Where(static property => property.Value.ValueKind == JsonValueKind.Object)
                .Select(property => ReadLicence(operation, property.Value, property.Name))
                .ToList(),
            JsonValueKind.Array => licences
                .EnumerateArray()
                .Where(static element => element.ValueKind == JsonValueKind.Object)
                .Select(element => ReadLicence(operation, element, key: null))
                .ToList(),
            _ => [],
        };
    }

    private static SoftaculousLicence ReadLicence(string operation, JsonElement item, string? key)
    {
        // In the map form the key stands in for a missing lid. The list form has no key, so there
        // the lid itself is required.
        string? licenceId = Text(item, LicenceIdMember) ?? NonEmpty(key);
        string? ip = FirstIp(item);
        if (licenceId is null || ip is null)
        {
            throw new SoftaculousApiException(
                SoftaculousFailureKind.Unexpected,
                operation,
                "a licence in the answer is incomplete");
        }

        return new SoftaculousLicence(
            LicenceId: licenceId,
            Ip: ip,
            ServerType: Text(item, "type"),
            Active: IsOne(item, "active"),
            ExpiresOn: Expiry(item),
            Notes: Text(item, "notes"));
    }

    /// <summary>
    /// Softaculous normally lists exactly one address but may list any number; the reconciliation
    /// needs a single one, so the first non-empty address is the one it keys on.
    /// </summary>
    private static string? FirstIp(JsonElement item)
    {
        if (item.TryGetProperty("ip", out JsonElement ip) && ip.ValueKind == JsonValueKind.Array)
        {
            // A list holding no non-empty string yields null, and that refuses the whole
            // inventory.
            return ip.EnumerateArray()
                .Where(static element => element.ValueKind == JsonValueKind.String)
                .Select(element => NonEmpty(element.GetString()?.Trim()))
                .FirstOrDefault(static value => value is not null);
        }

        return Text(item, "ip");
    }

    /// <summary>
    /// The date must be exactly eight digits, year then month then day. A missing, separated or
    /// malformed date reads as null, which IsExpired treats as never lapsing.
    /// </summary>
    private static DateOnly? Expiry(JsonElement item) =>
        DateOnly.TryParseExact(Text(item, "expires"), ExpiryFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly on)
            ? on
            : null;

    /// <summary>
    /// Booleans, objects and arrays give null, like an absent member does. Whitespace-only text
    /// trims to empty and so also gives null.
    /// </summary>
    private static string? Text(JsonElement parent, string member)
    {
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(member, out JsonElement value))
        {
            return null;
        }

        // Softaculous writes some scalars as strings and some as JSON numbers. A bare number is
        // its own text here.
        return NonEmpty(value.ValueKind switch
        {
            JsonValueKind.String => value.GetString()?.Trim(),
            JsonValueKind.Number => value.GetRawText(),
            _ => null,
        });
    }

    /// <summary>
    /// Softaculous writes the activity flag either as a JSON number or as the same number
    /// quoted; a JSON <c>true</c> also counts as on, and anything else — a phrase, an absent
    /// member — reads as off.
    /// </summary>
    private static bool IsOne(JsonElement parent, string member)
    {
        if (!parent.TryGetProperty(member, out JsonElement value))
        {
            return false;
        }

        // A number must be the integer 1 and a string must trim to exactly "1", so 2, 0 and "01"
        // all read as off.
        return value.ValueKind switch
        {
            JsonValueKind.Number => value.TryGetInt32(out int number) && number == 1,
            JsonValueKind.String => string.Equals(value.GetString()?.Trim(), "1", StringComparison.Ordinal),
            JsonValueKind.True => true,
            _ => false,
        };
    }

    /// <summary>
    /// Whitespace is not stripped here; Text and FirstIp trim before calling.
    /// </summary>
    private static string? NonEmpty(string? text) => string.IsNullOrEmpty(text) ? null : text;
}
