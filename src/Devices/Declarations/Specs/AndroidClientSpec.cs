namespace BridaVan.Devices.Declarations.Specs;

/// <summary>
/// The kind string must match Kind so polymorphic JSON resolves this record.
/// </summary>
[SpecKind(Kind)]
public sealed record AndroidClientSpec
    : ClientSpec
{
    /// <summary>Polymorphic discriminator, per the kind registry.</summary>
    public const string Kind = "android";

    /// <summary>The connect timeout applied when <see cref="ClientSpec.ConnectTimeoutMs"/> is null.</summary>
    const int DefaultConnectMinutes = 2;

    /// <summary>
    /// Serial has no default and is the only positional value.
    /// </summary>
    public AndroidClientSpec(
        string Serial)
    {
        serial = Serial;
    }

    readonly string serial;

    /// <summary>ADB serial of the device (e.g. `emulator-5554`).</summary>
    public string Serial
    {
        get => serial;
        init => serial = value;
    }

    /// <summary>
    /// Two minutes, used only when ConnectTimeoutMs is null.
    /// </summary>
    protected sealed override TimeSpan DefaultConnectTimeout
        => TimeSpan.FromMinutes(DefaultConnectMinutes);

    public void Deconstruct(out string Serial)
    {
        Serial = this.Serial;
    }
}
