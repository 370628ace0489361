namespace BridaVan.Devices.Declarations.Specs;

/// <summary>
/// The models a setup can pin the phone's resolution by: current iPhones, plus
/// catch-all entries (<see cref="OtherIphoneId"/> and <see cref="AndroidId"/>) for
/// anything else. The viewport each model reports travels with it
/// (<see cref="CompanionDeviceModel.Viewport"/>).
/// </summary>
public static class CompanionDeviceModels
{
    /// <summary>
    /// The id of the default model.
    /// </summary>
    public const string DefaultId = "iphone-16";

    /// <summary>The catch-all iPhone entry: no pinned viewport, for iPhones this list doesn't know.</summary>
    public const string OtherIphoneId = "iphone-other";

    /// <summary>The catch-all Android entry, mirroring the iPhone one.</summary>
    public const string AndroidId = "android-other";

    /// <summary>
    /// Several models share one viewport, so each size is declared once and reused. Since All and
    /// Find depend on these fields, they must stay declared above All, or All would be built from
    /// null sizes during static initialization. Ids in All must stay unique, because Find returns
    /// the first ordinal, case-sensitive match, and an unknown or null id gives null. FallbackFor
    /// uses the null-forgiving operator on the assumption that both catch-all entries stay in All.
    /// If either were removed, it would return null despite its non-nullable type. Any platform
    /// other than Android maps to the iPhone catch-all.
    /// </summary>
    private static readonly PixelSize Points440x956 = new(440, 956);
    private static readonly PixelSize Points430x932 = new(430, 932);
    private static readonly PixelSize Points420x912 = new(420, 912);
    private static readonly PixelSize Points402x874 = new(402, 874);
    private static readonly PixelSize Points393x852 = new(393, 852);

    /// <summary>All models—current iPhones, newest first, then the catch-all entries.</summary>
    public static IReadOnlyList<CompanionDeviceModel> All { get; } =
    [
        Iphone("iphone-17-pro-max", "iPhone 17 Pro Max", Points440x956),
        Iphone("iphone-17-pro", "iPhone 17 Pro", Points402x874),
        Iphone("iphone-air", "iPhone Air", Points420x912),
        Iphone("iphone-17", "iPhone 17", Points402x874),
        Iphone("iphone-16-pro-max", "iPhone 16 Pro Max", Points440x956),
        Iphone("iphone-16-pro", "iPhone 16 Pro", Points402x874),
        Iphone("iphone-16-plus", "iPhone 16 Plus", Points430x932),
        Iphone(DefaultId, "iPhone 16", Points393x852),
        Iphone("iphone-15-pro-max", "iPhone 15 Pro Max", Points430x932),
        Iphone("iphone-15-pro", "iPhone 15 Pro", Points393x852),
        Iphone("iphone-15-plus", "iPhone 15 Plus", Points430x932),
        Iphone("iphone-15", "iPhone 15", Points393x852),
        new(OtherIphoneId, "Other iPhone", CompanionPlatform.Ios, null),
        new(AndroidId, "Android device", CompanionPlatform.Android, null),
    ];

    /// <summary>Finds the model with the given id, or <c>null</c> if it is unknown.</summary>
    /// <param name="id">The identifier to look up.</param>
    public static CompanionDeviceModel? Find(string? id) =>
        id is null ? null : All.FirstOrDefault(m => m.Id == id);

    /// <summary>The catch-all entry matching a platform.</summary>
    /// <param name="platform">The operating system the attached device runs.</param>
    public static CompanionDeviceModel FallbackFor(CompanionPlatform platform) =>
        Find(platform == CompanionPlatform.Android ? AndroidId : OtherIphoneId)!;

    /// <summary>An iPhone entry with its reported viewport, in points.</summary>
    private static CompanionDeviceModel Iphone(string id, string name, PixelSize viewport) =>
        new(id, name, CompanionPlatform.Ios, viewport);
}
