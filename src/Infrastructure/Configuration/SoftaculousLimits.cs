using System;

namespace Renrelia.Hostpanel.Plugins.Softaculous.Infrastructure.Configuration;

/// <summary>
/// The bounds a Softaculous exchange is given before its answer is acted on.
/// </summary>
/// <param name="Deadline">
/// How long one attempt may take end to end.
/// </param>
/// <param name="MaxBodyBytes">
/// Largest answer accepted.
/// </param>
/// <param name="PageSize">
/// Licences asked for per <c>softaculous</c> listing request.
/// </param>
/// <param name="MaxPages">
/// Pages followed before the inventory is refused as runaway rather than trusted as partial.
/// </param>
internal sealed record SoftaculousLimits(TimeSpan Deadline, int MaxBodyBytes, int PageSize, int MaxPages)
{
    /// <summary>
    /// The deadline applies to each attempt on its own, not to a whole paged reconciliation.
    /// </summary>
    private const int DeadlineSeconds = 30;
    /// <summary>
    /// 8 MiB, that is 8,388,608 bytes.
    /// </summary>
    private const int BodyBytes = 8 * 1024 * 1024;
    private const int DefaultPageSize = 100;

    public int PageSize { get; init; } = PageSize;

    /// <summary>
    /// How many pages one reconciliation will follow before refusing the answer as runaway.
    /// </summary>
    public int MaxPages { get; init; } = MaxPages;
    /// <summary>
    /// With the default page size this caps one reconciliation at 100 × 500 = 50,000 licences.
    /// </summary>
    private const int DefaultMaxPages = 500;

    public static SoftaculousLimits Default { get; } = new(
        Deadline: TimeSpan.FromSeconds(DeadlineSeconds),
        MaxBodyBytes: BodyBytes,
        PageSize: DefaultPageSize,
        MaxPages: DefaultMaxPages);
}
