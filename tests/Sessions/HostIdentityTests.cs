using Priretec.RD.Client.Core.Session;
using Xunit;

namespace Priretec.RD.Tests.Sessions;

public class HostIdentityTests
{
    [Fact]
    public void ThePasswordShownStaysTheSameAcrossRetriesAndAChangeSticks()
    {
        // Home asks again on every start and recovery; a viewer told the first one must still get in.
        var first = HostIdentity.GetOrCreatePassword();
        Assert.Equal(first, HostIdentity.GetOrCreatePassword());

        HostIdentity.SetPassword("482913");
        Assert.Equal("482913", HostIdentity.GetOrCreatePassword());
    }
}
