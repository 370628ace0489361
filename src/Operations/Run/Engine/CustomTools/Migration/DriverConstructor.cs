namespace BridaVan.Operations.Run.Engine.CustomTools.Migration;

/// <summary>
/// A tool written before targets existed whose constructor takes a device driver rather than
/// the target a tool acts on now.
/// </summary>
public static class DriverConstructor
{
    /// <summary>
    /// The code the message starts with.
    /// </summary>
    public const string Id = "BRIDAVAN003";

    /// <summary>Which driver, of the devices this runtime provides, a constructor took, if any did.</summary>
    public static string? Explain(Type tool)
    {
        // Only public instance constructors are checked, and the first driver-typed parameter
        // wins.
        var driver = tool.GetConstructors(System.Reflection.BindingFlags.Instance |
                                          System.Reflection.BindingFlags.Public)
            .SelectMany(constructor => constructor.GetParameters())
            .Select(parameter => parameter.ParameterType)
            .FirstOrDefault(typeof(BridaVan.Devices.Declarations.Drivers.Driver).IsAssignableFrom);

        // The driver's simple name is the lookup key, so a driver outside Replacements gets the
        // generic message.
        return driver is null ? null : Message(tool.Name, driver.Name);
    }

    /// <summary>Driver type names, and the target type a tool takes instead.</summary>
    public static IReadOnlyDictionary<string, string> Replacements { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["AgentOSDriver"] = "ComputerTarget",
        ["WebBrowserDriver"] = "WebTarget",
        ["AndroidDeviceDriver"] = "AndroidTarget",
        ["IosSimulatorDriver"] = "IosTarget"
    };

    /// <summary>
    /// A driver outside Replacements still gets a message, pointing at the device's target type in
    /// general.
    /// </summary>
    public static string Message(string tool, string driver)
    {
        return Replacements.TryGetValue(driver, out var target)
            ? $"{Id}: '{tool}' takes '{driver}' in its constructor. A tool acts on a target now: take '{target}', which has the same members."
            : $"{Id}: '{tool}' takes '{driver}' in its constructor. A tool acts on a target now: take the target type of that device.";
    }
}
