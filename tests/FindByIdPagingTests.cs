/*
 * Checks how SoftaculousApiClient.FindByIdAsync walks the paged licence listing, by answering each
 * request with a page built from the start offset found in its form body. The limits shrink pages
 * to two licences and the walk to three pages, so every case needs only a few requests. The
 * handler's call count then shows exactly where paging stopped.
 */
using System.Net;
using System.Web;
using Renrelia.Hostpanel.Plugins.Softaculous.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Softaculous.Infrastructure;
using Renrelia.Hostpanel.Plugins.Softaculous.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.Softaculous.Tests;

/// <summary>How FindByIdAsync pages through the licence listing.</summary>
public sealed class FindByIdPagingTests
{
    private static readonly SoftaculousLimits Limits = SoftaculousLimits.Default with { PageSize = 2, MaxPages = 3 };

    /// <summary>A listing whose page at each start holds the given licence ids.</summary>
    private static (SoftaculousApiClient Client, AnsweringHandler Handler) Listing(Func<int, IEnumerable<int>> page)
    {
        var handler = new AnsweringHandler(async (request, _) =>
        {
            // The client posts form fields, so the start offset is read back from the request
            // body, and the page function picks the ids from that offset.
            int start = int.Parse(HttpUtility.ParseQueryString(await request.Content!.ReadAsStringAsync())["start"]!);
            // Each licence gets its id as lid and a one-element ip array derived from the same id.
            string licences = string.Join(",", page(start).Select(id => $$"""{"lid":"{{id}}","ip":["192.0.2.{{id}}"]}"""));
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent($$"""{"licenses":[{{licences}}]}""") };
        });
        return (Support.Client(handler, Limits), handler);
    }

    [Fact]
    public async Task A_licence_on_a_later_page_is_found()
    {
        // Each page holds the two ids after its start, so id 4 is absent from the first page and
        // can only be found by requesting a later one.
        var (client, _) = Listing(start => [start + 1, start + 2]);

        var found = await client.FindByIdAsync("4", CancellationToken.None);

        Assert.Equal("4", Assert.Single(found.Value!).LicenceId);
    }

    [Fact]
    public async Task Paging_stops_at_a_short_page_and_at_a_page_of_ids_already_seen()
    {
        // The first listing gives a full page and then a one-id page, which is shorter than
        // PageSize. The second repeats ids 1 and 2 on every page. Both walks stop after two
        // requests, below MaxPages, and return nothing for the absent id 9.
        var (shortPage, shortHandler) = Listing(start => start == 0 ? [1, 2] : [3]);
        var (repeated, repeatedHandler) = Listing(_ => [1, 2]);

        Assert.Empty((await shortPage.FindByIdAsync("9", CancellationToken.None)).Value!);
        Assert.Empty((await repeated.FindByIdAsync("9", CancellationToken.None)).Value!);
        Assert.Equal(2, shortHandler.Calls);
        Assert.Equal(2, repeatedHandler.Calls);
    }

    [Fact]
    public async Task A_listing_longer_than_MaxPages_throws()
    {
        // Every page here is full and new, so only the MaxPages cap ends the walk. Reaching it
        // throws instead of returning an empty result, after exactly three requests.
        var (client, handler) = Listing(start => [start + 1, start + 2]);

        await Assert.ThrowsAsync<SoftaculousApiException>(() => client.FindByIdAsync("99", CancellationToken.None));
        Assert.Equal(Limits.MaxPages, handler.Calls);
    }
}
