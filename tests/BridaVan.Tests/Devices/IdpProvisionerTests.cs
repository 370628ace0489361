using System.Net;
using BridaVan.DeviceManagement.Provisioning.Idp;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Materialization.Idp;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace BridaVan.Tests.Devices;

/// <summary>Reading an IDP VM (010 IdpProvisioner over 020's IdpApiClient) against a scripted IDP API.</summary>
public sealed class IdpProvisionerTests
{
    private static IdpProvisioner Provisioner(string? endpoint, string? key, IdpApi api)
    {
        var settings = new Dictionary<string, string?> { ["Idp:BaseUrl"] = endpoint, ["Idp:ApiKey"] = key };
        // Endpoint and key are fed through an in-memory configuration, and a null entry leaves
        // that setting unset.
        var credentials = new SecureIdpCredentials(null, new ConfigurationBuilder().AddInMemoryCollection(settings).Build(), _ => null);
        // Requests go through the scripted handler. The last delegate always answers false.
        return new IdpProvisioner(new IdpApiClient(new HttpClient(api), credentials.GetEndpointAsync), credentials, (_, _, _) => Task.FromResult(false));
    }

    private static DeviceRef.InstanceRef Vm(string id) => new(new DeviceRef.ProfileRef("cloud-pc"), IdpProvisioner.Id, id);

    [Fact]
    public async Task A_vm_is_not_asked_for_until_the_endpoint_and_then_the_api_key_are_set()
    {
        var api = new IdpApi();

        // The endpoint is checked before the key.
        var noEndpoint = await Assert.ThrowsAsync<IdpApiException>(() => Provisioner(null, null, api).ReadAsync(Vm("vm-1"), false));
        Assert.Contains("the API endpoint is missing", noEndpoint.Message);
        var noKey = await Assert.ThrowsAsync<IdpApiException>(() => Provisioner("https://idp.example", null, api).ReadAsync(Vm("vm-1"), false));
        Assert.Contains("The IDP API key is not set", noKey.Message);
        // No request was sent, so both errors are raised before any HTTP call.
        Assert.Empty(api.Asked);
    }

    [Fact]
    public async Task Idps_vm_states_read_as_instance_states_with_a_vm_still_creating_for_its_own_create_read_as_stopped()
    {
        // Raw states as the API returns them. 0 should read as Creating, and 42 as Failed.
        var api = new IdpApi { ["vm-creating"] = 0, ["vm-odd"] = 42 };
        var idp = Provisioner("https://idp.example/api", "key", api);

        // A VM still creating reads as Stopped only for the caller that created it.
        Assert.Equal(InstanceState.Stopped, await idp.ReadAsync(Vm("vm-creating"), createdBySelf: true));
        Assert.Equal(InstanceState.Creating, await idp.ReadAsync(Vm("vm-creating"), createdBySelf: false));
        Assert.Equal(InstanceState.Failed, await idp.ReadAsync(Vm("vm-odd"), false));
        // An id the API answers with 404 reads as Unknown.
        Assert.Equal(InstanceState.Unknown, await idp.ReadAsync(Vm("vm-gone"), false));
        // The request URL is the base URL with Vms/{id} appended to its path.
        Assert.Equal("https://idp.example/api/Vms/vm-creating", api.Asked[0]);
    }

    [Fact]
    public async Task A_terminated_vm_reads_as_gone_so_its_lease_is_let_go()
    {
        var idp = Provisioner("https://idp.example/api", "key", new IdpApi { ["vm-ended"] = 6 });

        // State 6 must read as Terminated.
        Assert.Equal(InstanceState.Terminated, await idp.ReadAsync(Vm("vm-ended"), false));
    }

    /// <summary>GET Vms/{id}: the VM in the state given for its id, 404 for any other.</summary>
    private sealed class IdpApi : HttpMessageHandler
    {
        private readonly Dictionary<string, int> _states = [];
        public List<string> Asked { get; } = [];
        public int this[string id] { set => _states[id] = value; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Asked.Add(request.RequestUri!.ToString());
            // The last path segment is the VM id. No id here contains a slash.
            var id = request.RequestUri.Segments[^1];
            // The state is written as a bare number, as the provisioner reads it.
            return Task.FromResult(_states.TryGetValue(id, out var state)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent($$"""{"id":"{{id}}","state":{{state}}}""", System.Text.Encoding.UTF8, "application/json") }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }
}
