using System.Text;
using System.Text.Json.Nodes;
using BridaVan.Drivers.AgentOS;
using BridaVan.Models.BridaVan.Generated.Models;

namespace BridaVan.Drivers.Android;

/// <summary>
/// The Android screenshot capability: captures a fresh PNG of the device via <see cref="AndroidDeviceDriver.Screenshot" />,
/// returned base64-encoded. Takes no inputs.
/// </summary>
/// <param name="Driver">The owning <see cref="AndroidDeviceDriver" />.</param>
public sealed record AndroidScreenshotCapability(AndroidDeviceDriver Driver) : Capability("screenshot")
{
    /// <summary>
    /// Captures a screenshot from the driver, returning it base64-encoded.
    /// </summary>
    /// <param name="args">The capability's input args; ignored (the schema is empty).</param>
    public override CapabilityResult Invoke(JsonNode args) => new(null, Convert.ToBase64String(Driver.Screenshot()));

    /// <inheritdoc />
    public override JsonNode InputSchema => SchemaUtil.EmptyObject();

    /// <inheritdoc />
    public override string ToString()
    {
        StringBuilder builder = new();
        builder.Append("AndroidScreenshotCapability");
        builder.Append(" { ");
        // PrintMembers here always returns true, so the output always ends with a space before
        // '}'.
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    /// <inheritdoc />
    protected override bool PrintMembers(StringBuilder builder)
    {
        // The comma is added only when the base Capability printed members of its own.
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }
        builder.Append("Driver = ");
        // The driver is printed through its own ToString, not field by field.
        builder.Append(Driver);
        return true;
    }
}
