namespace BridaVan.Devices.Declarations.Specs;

/// <summary>
/// The kind string must match Kind so polymorphic JSON resolves this record.
/// </summary>
[SpecKind(Kind)]
public sealed record IosClientSpec
    : ClientSpec
{
    /// <summary>Polymorphic discriminator, per the kind registry.</summary>
    public const string Kind = "ios";

    /// <summary>The connect timeout applied when <see cref="ClientSpec.ConnectTimeoutMs"/> is null.</summary>
    const int DefaultConnectMinutes = 3;

    /// <summary>The loopback host used when unset.</summary>
    public const string DefaultHost = "localhost";

    /// <summary>The default TCP port for the iOS controller.</summary>
    public const int DefaultCompanionPort = 10882;

    /// <summary>
    /// Only Udid is required; the rest default to an external controller at localhost:10882.
    /// </summary>
    public IosClientSpec(
        string Udid = "",
        bool Managed = false,
        string Host = DefaultHost,
        int Port = DefaultCompanionPort)
    {
        udid = Udid;
        managed = Managed;
        host = Host;
        port = Port;
    }

    readonly string udid;
    readonly bool managed;
    readonly string host;
    readonly int port;

    /// <summary>UDID of the simulator or physical device.</summary>
    public string Udid
    {
        get => udid;
        init => udid = value;
    }

    /// <summary>Whether the controller is managed rather than external.</summary>
    public bool Managed
    {
        get => managed;
        init => managed = value;
    }

    /// <summary>Host of the iOS controller.</summary>
    public string Host
    {
        get => host;
        init => host = value;
    }

    /// <summary>TCP port of the iOS controller.</summary>
    public int Port
    {
        get => port;
        init => port = value;
    }

    /// <summary>
    /// Three minutes, used only when ConnectTimeoutMs is null.
    /// </summary>
    protected sealed override TimeSpan DefaultConnectTimeout
        => TimeSpan.FromMinutes(DefaultConnectMinutes);

    /// <summary>
    /// Order matches the constructor, so a positional pattern reads Udid, Managed, Host, Port.
    /// </summary>
    public void Deconstruct(out string Udid, out bool Managed, out string Host, out int Port)
    {
        Udid = this.Udid;
        Managed = this.Managed;
        Host = this.Host;
        Port = this.Port;
    }
}
