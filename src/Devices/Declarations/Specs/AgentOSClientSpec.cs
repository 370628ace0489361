using System.Net;
using System.Text.Json.Serialization;

namespace BridaVan.Devices.Declarations.Specs;

/// <summary>
/// The kind string must match Kind so polymorphic JSON resolves this record.
/// </summary>
[SpecKind(Kind)]
public sealed record AgentOSClientSpec
    : ClientSpec
{
    /// <summary>Polymorphic discriminator, per the kind registry.</summary>
    public const string Kind = "agent-os";

    /// <summary>The connect timeout applied when <see cref="ClientSpec.ConnectTimeoutMs"/> is null.</summary>
    const int DefaultConnectMinutes = 5;

    /// <summary>The loopback host used when unset.</summary>
    public const string DefaultHost = "localhost";

    /// <summary>The default TCP port for the agent OS device controller.</summary>
    public const int DefaultControllerPort = 23000;

    /// <summary>
    /// Every argument has a default, so new AgentOSClientSpec() targets localhost on port 23000
    /// without a proxy.
    /// </summary>
    public AgentOSClientSpec(
        string Host = DefaultHost,
        int Port = DefaultControllerPort,
        bool UseProxy = false,
        string? ControllerPath = null)
    {
        host = Host;
        port = Port;
        useProxy = UseProxy;
        controllerPath = ControllerPath;
    }

    readonly string host;
    readonly int port;
    readonly bool useProxy;
    readonly string? controllerPath;

    /// <summary>DNS name or IP of the agent OS controller endpoint.</summary>
    public string Host
    {
        get => host;
        init => host = value;
    }
    /// <summary>TCP port of the agent OS endpoint.</summary>
    public int Port
    {
        get => port;
        init => port = value;
    }
    /// <summary>Whether to use a proxy when connecting to the controller.</summary>
    public bool UseProxy
    {
        get => useProxy;
        init => useProxy = value;
    }
    /// <summary>Optional path to the controller.</summary>
    public string? ControllerPath
    {
        get => controllerPath;
        init => controllerPath = value;
    }

    /// <summary>
    /// Five minutes, used only when ConnectTimeoutMs is null.
    /// </summary>
    protected sealed override TimeSpan DefaultConnectTimeout
        => TimeSpan.FromMinutes(DefaultConnectMinutes);

    /// <summary>
    /// Kept outside the constructor and Deconstruct, so positional patterns never see it.
    /// </summary>
    readonly string? computerId;

    /// <summary>Identifies the target computer; not serialized.</summary>
    [JsonIgnore]
    public string? ComputerId
    {
        get => computerId;
        init => computerId = value;
    }

    /// <summary>True when Host is a loopback literal (`localhost` or an IP such as `::1`/`127.0.0.1`).</summary>
    [JsonIgnore]
    public bool IsLoopback
        => IsLoopbackHost(Host);

    /// <summary>Whether a host is a loopback literal (`localhost` or an IP such as `::1`/`127.0.0.1`).</summary>
    public static bool IsLoopbackHost(string host)
        => string.Equals(host, DefaultHost, StringComparison.OrdinalIgnoreCase)
           || (IPAddress.TryParse(host.TrimStart('[').TrimEnd(']'), out var ip) && IPAddress.IsLoopback(ip));

    /// <summary>
    /// Mirrors the constructor's parameter order; ComputerId is left out on purpose of shape,
    /// matching the constructor.
    /// </summary>
    public void Deconstruct(out string Host, out int Port, out bool UseProxy, out string? ControllerPath)
    {
        Host = this.Host;
        Port = this.Port;
        UseProxy = this.UseProxy;
        ControllerPath = this.ControllerPath;
    }
}
