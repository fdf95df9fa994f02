using System.Text.Json;

namespace Renrelia.Hostpanel.Plugins.Softaculous.Infrastructure;

/// <summary>
/// A parsed Softaculous JSON answer whose top level was a JSON object. The object is
/// detached from its document, so it stays valid after the response is disposed.
/// </summary>
internal sealed record SoftaculousReply(JsonElement Root);
