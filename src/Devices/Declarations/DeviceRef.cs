using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BridaVan.Devices.Declarations;

/// <summary>A parsed <c>bridavan://</c> reference to a device profile or a device instance.</summary>
[JsonConverter(typeof(DeviceRefJsonConverter))]
public abstract class DeviceRef
{
    private const string ProfilePrefix = "bridavan://device-profile/";
    private const string InstanceInfix = "/instance/";

    /// <summary>The scheme every device ref shares.</summary>
    public const string Scheme = "bridavan";

    /// <summary>The path kind of a profile ref's profile segment.</summary>
    public const string ProfileKind = "device-profile";

    /// <summary>The path kind of an instance ref's instance segment.</summary>
    public const string InstanceKind = "instance";

    private protected DeviceRef(string value) => Value = value;

    /// <summary>The profile this ref names, or - for an instance ref - the profile it was obtained from.</summary>
    public abstract ProfileRef Profile { get; }

    /// <summary>The serialized ref, exactly as it appears in a proto.</summary>
    public string Value { get; }

    /// <summary>An <c>bridavan://device-profile/{profileId}</c> ref.</summary>
    public static ProfileRef ForProfile(string profileId) => new(RequireId(profileId, nameof(profileId)));

    /// <summary>An <c>bridavan://device-profile/{profileId}/instance/{provisioner}/{instanceId}</c> ref.</summary>
    public static InstanceRef ForInstance(ProfileRef profile, string provisioner, string instanceId) =>
        new(
            profile,
            RequireSegment(provisioner, nameof(provisioner)),
            RequireId(instanceId, nameof(instanceId)));

    /// <summary>Parses a ref; throws for anything that is not recognized.</summary>
    public static DeviceRef Parse(string value)
    {
        if (!TryParse(value, out var parsed))
        {
            throw new FormatException(
                $"'{value}' is not a device ref. Expected {ProfilePrefix}<id> or {ProfilePrefix}<id>{InstanceInfix}<provisioner>/<instance-id>.");
        }

        // TryParse always sets parsed when it returns true.
        return parsed!;
    }

    /// <summary>Parses a ref, returning <c>false</c> for anything that is not recognized.</summary>
    public static bool TryParse(string? value, out DeviceRef? parsed)
    {
        parsed = null;
        // A trailing '/' is rejected before the segments are split.
        if (
            value is null
            || !value.StartsWith(ProfilePrefix, StringComparison.Ordinal)
            || value.EndsWith('/')
        )
        {
            return false;
        }

        var afterPrefix = value[ProfilePrefix.Length..];
        var infixAt = afterPrefix.IndexOf(InstanceInfix, StringComparison.Ordinal);
        // The first "/instance/" is the boundary, because a '/' inside an escaped profile id is
        // written as %2F and so cannot form the infix.
        DeviceRef? candidate = infixAt < 0
            ? TryParseProfile(afterPrefix)
            : TryParseInstance(afterPrefix[..infixAt], afterPrefix[(infixAt + InstanceInfix.Length)..]);

        // A ref that does not round-trip to the same string is not in canonical form.
        if (candidate is null || candidate.Value != value)
        {
            return false;
        }

        parsed = candidate;
        return true;
    }

    private static ProfileRef? TryParseProfile(string profileSegment) =>
        TryUnescape(profileSegment, out var profileId) ? new ProfileRef(profileId) : null;

    private static InstanceRef? TryParseInstance(string profileSegment, string instanceTail)
    {
        var parts = instanceTail.Split('/');
        // The tail must be exactly provisioner and instance id. A '/' inside the instance id is
        // escaped, so a third part means the ref is malformed.
        if (parts.Length != 2 || !IsKindSegment(parts[0]))
        {
            return null;
        }

        return TryUnescape(profileSegment, out var profileId) && TryUnescape(parts[1], out var id)
            ? new InstanceRef(new ProfileRef(profileId), parts[0], id)
            : null;
    }

    /// <summary>A kind segment must be the canonical, already-lower-cased form.</summary>
    private static bool IsKindSegment(string segment) =>
        segment.Length > 0 && segment == segment.ToLowerInvariant();

    /// <inheritdoc />
    public override string ToString() => Value;

    /// <inheritdoc />
    public override bool Equals(object? obj) =>
        obj is DeviceRef other && string.Equals(Value, other.Value, StringComparison.Ordinal);

    /// <inheritdoc />
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);

    private protected static string Escape(string id) => Uri.EscapeDataString(id);

    /// <summary>Leaves <paramref name="id" /> as the unescaped id, reporting whether the segment was canonical.</summary>
    private static bool TryUnescape(string segment, out string id)
    {
        id = Uri.UnescapeDataString(segment);

        // Canonical means escaping the unescaped id gives back the exact segment.
        // Uri.EscapeDataString writes upper-case hex, so "a%2Fb" passes while "a%2fb" and an
        // unescaped "a b" fail. An empty segment always fails.
        return segment.Length > 0 && Escape(id) == segment;
    }

    private static string RequireId(string id, string parameter)
    {
        // Whitespace-only ids are rejected as well as empty ones.
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new ArgumentException("An id must not be empty.", parameter);
        }

        return id;
    }

    private static string RequireSegment(string kind, string parameter)
    {
        // A '/' in the provisioner is never escaped, so it would add a path segment that the
        // parser rejects.
        if (string.IsNullOrWhiteSpace(kind) || kind.Contains('/'))
        {
            throw new ArgumentException("A kind segment must be a non-empty name without '/'.", parameter);
        }

        // Lower-casing lets "Emu" and "emu" build equal refs, and matches the parser, which
        // accepts only lower-case kind segments.
        return kind.ToLowerInvariant();
    }

    /// <summary>A ref that names a device profile.</summary>
    [JsonConverter(typeof(DeviceRefJsonConverter))]
    public sealed class ProfileRef : DeviceRef
    {
        internal ProfileRef(string profileId)
            : base(ProfilePrefix + Escape(profileId)) => ProfileId = profileId;

        /// <summary>The profile id the ref names, already unescaped.</summary>
        public string ProfileId { get; }

        /// <inheritdoc />
        public override ProfileRef Profile => this;
    }

    /// <summary>A ref that names a device instance, and the profile it was obtained from.</summary>
    [JsonConverter(typeof(DeviceRefJsonConverter))]
    public sealed class InstanceRef : DeviceRef
    {
        /// <summary>
        /// The provisioner goes in verbatim, so it must already be checked and lower-cased by
        /// RequireSegment.
        /// </summary>
        internal InstanceRef(ProfileRef profile, string provisioner, string instanceId)
            : base(profile.Value + InstanceInfix + provisioner + "/" + Escape(instanceId))
        {
            Profile = profile;
            Provisioner = provisioner;
            InstanceId = instanceId;
        }

        /// <inheritdoc />
        public override ProfileRef Profile { get; }

        /// <summary>The provisioner that obtained the instance.</summary>
        public string Provisioner { get; }

        /// <summary>The provisioner's id for it, already unescaped.</summary>
        public string InstanceId { get; }
    }
}

/// <summary>Lets the typed ref properties in protos round-trip as a plain <c>bridavan://</c> string.</summary>
public sealed class DeviceRefJsonConverter : JsonConverterFactory
{
    /// <inheritdoc />
    public override bool CanConvert(Type typeToConvert) => typeof(DeviceRef).IsAssignableFrom(typeToConvert);

    /// <inheritdoc />
    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
        (JsonConverter)Activator.CreateInstance(typeof(Typed<>).MakeGenericType(typeToConvert))!;

    /// <summary>
    /// There is one converter per concrete ref type, so a field typed as one ref kind rejects a
    /// string of the other kind.
    /// </summary>
    private sealed class Typed<TRef> : JsonConverter<TRef>
        where TRef : DeviceRef
    {
        public override TRef? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var value = reader.GetString();
            // A JSON null reads as a null ref rather than a parse failure.
            if (value is null)
            {
                return null;
            }

            var parsed = DeviceRef.Parse(value);
            // A valid ref of the wrong kind fails here instead of being converted.
            if (parsed is not TRef typed)
            {
                throw new JsonException($"'{value}' is a {parsed.GetType().Name}, not the {typeof(TRef).Name} this field holds.");
            }

            return typed;
        }

        public override void Write(Utf8JsonWriter writer, TRef value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.Value);
    }
}
