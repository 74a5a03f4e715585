/*
 * Checks that provider registration writes a JSON manifest naming the provider, its pipe and its
 * capabilities. The test redirects the local application data folder to a temporary directory and
 * restores it afterwards.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace CapitalFutures.PriceProvider.Tests;

public class ProviderRegistrationTests
{
    [Fact]
    public void TryRegister_writes_the_manifest_under_local_application_data()
    {
        // On Linux the local application data folder is XDG_DATA_HOME; the registry part throws there and is skipped.
        var folder = Directory.CreateTempSubdirectory("cfpp-appdata-").FullName;
        // Environment variables are process-wide, so the previous value is saved and put back in
        // finally.
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        try
        {
            // Confirms the redirect took effect before anything is written.
            Assert.Equal(folder, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

            ProviderIdentityRegistration.TryRegister();

            // The manifest goes to Ralrevel/PriceProviders/CapitalFutures/provider.json under the
            // redirected folder.
            var manifest = JObject.Parse(File.ReadAllText(Path.Combine(folder, "Ralrevel", "PriceProviders", "CapitalFutures", "provider.json")));
            Assert.Equal(("CapitalFutures", CapitalFuturesPipeServer.PipeName),
                ((string?)manifest["provider"]!["id"], (string?)manifest["protocol"]!["pipeName"]));
            Assert.Equal(new[] { "quote.taifex.futures", "quote.twse.index" }, manifest["capabilities"]!.Select(capability => (string?)capability["capabilityId"]));
            // The futures capability lists exactly the products the capability contract declares,
            // in the same order.
            Assert.Equal(CapitalFuturesProviderCapabilityContract.Products, manifest["capabilities"]![0]!["products"]!.Values<string>());
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            Directory.Delete(folder, recursive: true);
        }
    }
}
