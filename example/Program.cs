// Does the panel's part: builds the plugin on the reseller API stand-in and runs one command a line.
using Hostpanel.Sdk.Plugins.Licences;
using Hostpanel.Sdk.Plugins.Provisioning;
using Microsoft.Extensions.Logging;
using Renrelia.Hostpanel.Plugins.Softaculous;
using Renrelia.Hostpanel.Plugins.Softaculous.Domain;
using Renrelia.Hostpanel.Plugins.Softaculous.Domain.Exceptions;
using SoftaculousApi;

// Exactly three arguments are needed because the connection below takes host, user and password by
// position. Any other count prints the usage and exits with code 2 before anything is built.
if (args.Length != 3)
{
    Console.Error.WriteLine("usage: Example HOSTNAME USERNAME PASSWORD");
    return 2;
}

// Every request the plugin sends is answered in process by SoftaculousApiStandIn, which is built
// with its own reseller name and password. As the plugin tests show, test reports a refusal when
// the password given does not match the one the handler was built with.
using var http = new HttpClient(new SoftaculousApiStandIn("reseller", "stand-in-secret", TimeProvider.System));
using ILoggerFactory logging = LoggerFactory.Create(
    builder => builder.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace));
// Port 443 and SSL are fixed here, matching the only entry SoftaculousEndpoint.TryCreate accepts.
// The logger created above sends every level to standard error, which leaves standard output for
// the command answers.
var plugin = new SoftaculousPlugin(
    new PanelServerConnection(args[0], 443, UseSsl: true, args[1], args[2]),
    http, TimeProvider.System, logging.CreateLogger("Softaculous"));

const string Usage = "commands: products | test | issue PRODUCT ADDRESS REFERENCE | rebind LICENCEID PRODUCT ADDRESS | cancel LICENCEID";
Console.WriteLine(Usage);
// The property pattern binds each non-null line. End of input, such as a closed pipe, ends the
// loop, and the program then returns 0.
while (Console.ReadLine() is { } line)
{
    // RemoveEmptyEntries stops repeated spaces from making empty words. A blank line becomes an
    // empty array, which the empty case below skips silently.
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    try
    {
        switch (words)
        {
            case ["products"]:
                foreach (SoftaculousProduct product in plugin.Products)
                {
                    Console.WriteLine($"{product.Id}: {product.Name}");
                }

                break;
            case ["test"]:
                Console.WriteLine(await plugin.TestConnectionAsync(CancellationToken.None));
                break;
            // When LicenceBinding.TryParse fails, the guard makes the case miss, so the line falls
            // to default and prints the usage without calling the plugin.
            case ["issue", var product, var address, var reference] when LicenceBinding.TryParse(address, out var binding):
                Console.WriteLine(await plugin.IssueAsync(new LicenceIssueContext(product, reference, binding), CancellationToken.None));
                break;
            // Rebind takes the licence id wrapped as a LicenceService. The product and address are
            // those the licence should end with.
            case ["rebind", var licenceId, var product, var address] when LicenceBinding.TryParse(address, out var binding):
                Console.WriteLine(await plugin.RebindAsync(
                    new LicenceRebindContext(new LicenceService(licenceId), product, binding), CancellationToken.None));
                break;
            case ["cancel", var licenceId]:
                Console.WriteLine(await plugin.CancelAsync(licenceId, CancellationToken.None));
                break;
            case []:
                break;
            default:
                Console.WriteLine(Usage);
                break;
        }
    }
    catch (SoftaculousApiException error)
    {
        // Only SoftaculousApiException is caught: it is printed by kind and the loop goes on.
        // Refusals come back as results and are printed by the cases above. Any other exception
        // ends the program.
        Console.WriteLine($"{error.Kind}: {error.Message}");
    }
}

return 0;
