using System;
using System.Collections.Generic;
using System.Linq;

namespace Renrelia.Hostpanel.Plugins.Softaculous.Domain;

/// <summary>
/// A licence flavour this bridge sells.
/// </summary>
/// <param name="Id">The product's own identifier.</param>
/// <param name="Name">The product's display name.</param>
/// <param name="ServerType">The Softaculous licence type the product selects.</param>
public sealed record SoftaculousProduct(string Id, string Name, string ServerType);

/// <summary>
/// Softaculous sells one licence flavour per installation type: a <c>1</c> licence covers a
/// dedicated server, a <c>2</c> one a VPS. Each supported flavour is given its own product here.
/// </summary>
public static class SoftaculousProducts
{
    /// <summary>
    /// ServerType must equal the wire text exactly. ByServerType compares ordinally, so "1" matches
    /// but "01" does not.
    /// </summary>
    public static readonly SoftaculousProduct Dedicated = new(
        Id: "dedicated",
        Name: "Softaculous (dedicated server)",
        ServerType: "1");

    public static readonly SoftaculousProduct Vps = new(
        Id: "vps",
        Name: "Softaculous (VPS)",
        ServerType: "2");

    /// <summary>The flavours this bridge sells.</summary>
    public static IReadOnlyList<SoftaculousProduct> All { get; } = [Dedicated, Vps];

    /// <summary>
    /// The product with the given identifier, compared without regard to case, or <c>null</c>
    /// where no such product exists.
    /// </summary>
    public static SoftaculousProduct? ById(string? productId)
    {
        string? id = productId?.Trim();
        // The id is trimmed and compared case-insensitively, so " VPS " finds Vps. Null finds
        // nothing.
        return All.FirstOrDefault(product => string.Equals(product.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The product whose configuration selects the given licence flavour, or <c>null</c> where
    /// Softaculous issued no flavour this bridge sells.
    /// </summary>
    public static SoftaculousProduct? ByServerType(string? serverType)
    {
        string? type = serverType?.Trim();
        // Text keeps a JSON number's raw form, so a type sent as 1 matches but one sent as 1.0
        // does not.
        return All.FirstOrDefault(product => string.Equals(product.ServerType, type, StringComparison.Ordinal));
    }
}
