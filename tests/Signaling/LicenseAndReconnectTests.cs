/*
 * Checks two startup helpers. The licence check is pointed at the test server's HTTP origin, which
 * refuses the code. The saved reconnect credentials are written to a unique temp file and taken
 * through one round of save, load and delete.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Priretec.RD.Client.Core.Session;
using Priretec.RD.License;
using Xunit;

namespace Priretec.RD.Tests.Signaling;

public class LicenseAndReconnectTests(SignalingServerFixture server) : IClassFixture<SignalingServerFixture>
{
    [Fact]
    public async Task LicenceServerRefusalIsNotValidAndIsDescribed()
    {
        var config = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { [LicenseService.ServerKey] = server.HttpOrigin })
            .Build();
        // The code is passed with its surrounding spaces; the refusal comes back as NotFound, and
        // its description must contain the expected Persian text.
        var result = await new LicenseService(config, NullLogger<LicenseService>.Instance).CheckAsync(" 123456 ");

        Assert.Equal(LicenseStatus.NotFound, result.Status);
        Assert.Contains("یافت نشد", LicenseService.Describe(result));
    }

    [Fact]
    public void SavedReconnectCredentialsLoadBackAndAreGoneAfterDelete()
    {
        ReconnectCredentials.OverrideFilePath = Path.Combine(Path.GetTempPath(), $"reconnect-{Guid.NewGuid():N}.json");
        try
        {
            ReconnectCredentials.Save("1234567890", "abcdef", "0987654321", "ws://127.0.0.1:1/ws");
            Assert.Equal(new ReconnectCredentials.ReconnectResult("1234567890", "abcdef", "0987654321", "ws://127.0.0.1:1/ws"),
                ReconnectCredentials.Load());

            ReconnectCredentials.Delete();
            Assert.Null(ReconnectCredentials.Load());
        }
        finally
        {
            // OverrideFilePath is static, so it is reset even when an assert fails.
            ReconnectCredentials.OverrideFilePath = null;
        }
    }
}
