/*
 * The licence gate and its server client: forged tokens are refused, an unreachable server is
 * reported as such; and settings survive a new service instance.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using LandeNia.Core.Interfaces;
using LandeNia.Infrastructure.Database;
using LandeNia.Infrastructure.Licensing;
using LandeNia.Infrastructure.Settings;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace LandeNia.Tests.Infrastructure;

public class LicensingTests
{
    [Fact]
    public void Bad_tokens_are_rejected_and_the_edition_stays_free()
    {
        using var lib = new TempLibrary();
        var license = lib.Get<ILicenseService>();
        license.Load();
        // The payload carries this build's product code and this machine's device id, so it
        // differs from a genuine token only in its signature.
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            $"{{\"productCode\":\"{LicenseConfig.ProductCode}\",\"email\":\"a@b.c\",\"deviceHash\":\"{license.DeviceId}\"}}"));
        // The signature is 64 zero bytes. The '=' padding is trimmed from both halves, giving a
        // dotted payload.signature string.
        var forged = payload.TrimEnd('=') + "." + Convert.ToBase64String(new byte[64]).TrimEnd('=');

        Assert.False(license.Activate("not-a-token"));
        Assert.False(license.Activate(forged));
        Assert.Equal(LicenseEdition.Free, license.Current.Edition);
        Assert.NotNull(license.MaxAssets);
        // Reloading still yields Free, so neither failed activation left anything stored.
        license.Load();
        Assert.Equal(LicenseEdition.Free, license.Current.Edition);
    }

    [Fact]
    public async Task Unreachable_licence_server_gives_network_message_and_offline()
    {
        // Binding port 0 lets the OS choose a free port. Stopping the listener straight away
        // leaves nothing listening there, so requests to it cannot connect.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var http = new HttpClient();
        var client = new SupabaseLicenseClient(http, NullLogger<SupabaseLicenseClient>.Instance, $"http://127.0.0.1:{port}/");

        var result = await client.ActivateAsync("a@b.c", "KEY", "device");
        // A connection failure surfaces as the message "network", and validation maps the same
        // failure to Offline.
        Assert.Equal((false, "network"), (result.Success, result.Message));
        Assert.Equal(ValidationOutcome.Offline, await client.ValidateAsync("token"));
    }

    [Fact]
    public void Settings_persist_across_service_instances()
    {
        using var lib = new TempLibrary();
        var settings = lib.Get<ISettingsService>();
        settings.Language = "fr";
        settings.SortDescending = true;
        settings.Set("custom", "value");
        settings.Theme = "Dark";
        settings.Theme = null;   // cleared: the default comes back

        // A separate SettingsService over the same connection factory must read back what the
        // first instance wrote.
        var reopened = new SettingsService(lib.Get<ISqliteConnectionFactory>());
        Assert.Equal(("fr", true, "value"), (reopened.Language, reopened.SortDescending, reopened.Get("custom")));
        // Light is the value both instances fall back to once Theme has been set to null.
        Assert.Equal(("Light", "Light"), (settings.Theme, reopened.Theme));
    }
}
