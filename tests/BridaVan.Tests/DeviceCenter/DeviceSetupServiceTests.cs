using BridaVan.Devices.DeviceCenter.Services.Onboarding;
using BridaVan.Shared.Onboarding;
using Xunit;

namespace BridaVan.Tests.DeviceCenter;

public class DeviceSetupServiceTests
{
    [Fact]
    public void A_failure_is_classed_by_its_type_and_else_by_its_inner_exception()
    {
        Assert.Equal(DeviceSetupErrorClass.Timeout, DeviceSetupService.ErrorClassOf(new TimeoutException()));
        Assert.Equal(DeviceSetupErrorClass.Signature, DeviceSetupService.ErrorClassOf(new InvalidDataException()));
        // The wrapper's own type matches nothing, so its inner HttpRequestException decides
        // Network.
        Assert.Equal(DeviceSetupErrorClass.Network,
            DeviceSetupService.ErrorClassOf(new InvalidOperationException("x", new HttpRequestException())));
        // With no inner exception to fall back on, an unmatched type is Other.
        Assert.Equal(DeviceSetupErrorClass.Other, DeviceSetupService.ErrorClassOf(new InvalidOperationException()));
    }
}
