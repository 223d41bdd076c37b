using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Fotobox.Core.Events;

/// <summary>The operator settings belonging to one event. Everything that travels with the parcel is
/// listed here and nothing else, so what an event is, is defined exactly once. Backups and event
/// packages share this vocabulary; the device-only settings are the opposite list — the ones that
/// stay when an event changes (licence, passwords, printer names).</summary>
public static class EventSettings
{
    public const string LookLabel = "Eigener Look";
    public const string StartScreenLabel = "Startbildschirm";

    /// <summary>The device-only settings. They are never part of an event and survive a load.</summary>
    public static readonly IReadOnlySet<string> DeviceSettings = new HashSet<string>
    {
        "LicenseKey", "AdminPasswordHash", "ExitPasswordHash",
        "DefaultPinApplied", "SetupCompleted", "SetupStep",
        "AcceptedEula", "DefaultTasksImported", "PhotoFolder", "Camera", "SonyNoticeAccepted", "PrinterName",
        "StripPrinterName", "StopLiveViewBeforeCapture", "AutoExposureFlash",
        "AutoExposureIsoMin", "AutoExposureIsoMax", "AutoRestartAfterCrash",
        "SharePort", "ShareAddress", "ShareWifiName", "ShareWifiPassword",
        // The branding and the print quota belong to the device, too.
        "BrandName", "CompanyLogo", "CompanyLogoOnStart", "CompanyLogoOnGuestPage",
        "CompanyLogoInSlideshow", "CompanyLogoOnSharePage",
        "PrintQuotaUsed", "PrintQuotaLastPrint",
    };

    /// <summary>The stored gets and sets, in the order they appear in <see cref="AppSettings"/>.</summary>
    public static IReadOnlyList<PropertyInfo> Properties { get; } =
    [
        .. typeof(AppSettings).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p =>
            p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0
            && p.GetCustomAttribute<System.Text.Json.Serialization.JsonIgnoreAttribute>() is null
            && !DeviceSettings.Contains(p.Name)),
    ];

    /// <summary>The operator's settings as a JSON object: every event setting under its property
    /// name.</summary>
    public static JsonObject Capture(AppSettings settings)
    {
        var snapshot = new JsonObject();
        foreach (var property in Properties)
        {
            // The declared type is used, not the runtime type. A null value is stored as a JSON
            // null under its key, so Apply sees it as present rather than absent.
            snapshot[property.Name] = JsonSerializer.SerializeToNode(property.GetValue(settings), property.PropertyType);
        }
        return snapshot;
    }

    /// <summary>Loads a snapshot into AppSettings: every present value is taken, an absent one takes
    /// the value of a release made before the setting existed, an unreadable one takes the
    /// default.</summary>
    public static void Apply(AppSettings target, JsonObject snapshot)
    {
        // Both objects are built once per call and used only for reading.
        var defaults = new AppSettings();
        var legacy = AppSettings.Legacy();
        foreach (var property in Properties)
        {
            object? value;
            try
            {
                // What the file does not say, a release made before the setting existed had as
                // its own behaviour - not this build's default, which is only the notation for a
                // new operator.
                value = snapshot.TryGetPropertyValue(property.Name, out var node)
                    ? (node is null ? null : JsonSerializer.Deserialize(node, property.PropertyType))
                    : property.GetValue(legacy);
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException)
            {
                // Only conversion failures fall back to the default; any other exception leaves
                // Apply midway, with earlier properties already set.
                value = property.GetValue(defaults);
            }
            // A null that the type cannot carry (e.g. a string stored as null) keeps the default;
            // a nullable type keeps an explicit null — "off" is a value.
            if (value is null && !IsNullable(property))
            {
                value = property.GetValue(defaults);
            }
            property.SetValue(target, value);
        }
        // A snapshot without the eight-filters note comes from a release made before that setting
        // existed; it gets the legacy value, not this build's constructor default.
        if (!snapshot.ContainsKey(nameof(AppSettings.EightFiltersKnown)))
        {
            // This runs after the loop, so for this member it overrides whatever the loop
            // assigned, including a default taken after a read failure.
            AppSettings.LegacyValues[nameof(AppSettings.EightFiltersKnown)].Invoke(target);
        }
    }

    /// <summary>The snapshot without the device-only settings — the passwords, the key, the
    /// printer names: they stay with the device wherever the snapshot comes from.</summary>
    public static JsonObject WithoutDeviceSettings(JsonObject snapshot)
    {
        // The clone leaves the caller's snapshot untouched, and removing a key that is not there
        // does nothing.
        var clone = (JsonObject)snapshot.DeepClone();
        foreach (var key in DeviceSettings)
        {
            clone.Remove(key);
        }
        return clone;
    }

    /// <summary>The design's event date (a <c>DateOnly</c> as its own JSON value, null when the
    /// design has none), read from the snapshot — which is how the date is asked while the event
    /// is not the open one and AppSettings has not been loaded from it.</summary>
    public static DateOnly? EventDate(JsonObject snapshot)
    {
        try
        {
            var design = snapshot["Design"];
            // A missing Design, a missing EventDate or a JSON null all give null.
            return design?["EventDate"] is { } node
                ? JsonSerializer.Deserialize<DateOnly?>(node)
                : null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    /// <summary>Nullability from the property's own signature (value nullable or reference
    /// nullability annotation), not by guessing from a null value.</summary>
    private static bool IsNullable(PropertyInfo property)
    {
        // A reference type without annotations reads as nullable, because only NotNull rejects a
        // null.
        return Nullable.GetUnderlyingType(property.PropertyType) is not null
            || (!property.PropertyType.IsValueType
                && new NullabilityInfoContext().Create(property).WriteState != NullabilityState.NotNull);
    }

    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".cube"];

    /// <summary>A bare file name that can exist on a device at all.</summary>
    public static bool IsImageFileName(string name) =>
        !string.IsNullOrWhiteSpace(name)
        && name.Length <= 200
        && name == Path.GetFileName(name)
        && name.IndexOfAny(['/', '\\', ':']) < 0
        && !name.StartsWith('.')
        && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
        && ImageExtensions.Contains(Path.GetExtension(name).ToLowerInvariant());

    /// <summary>Every image file name in a snapshot with what it is used for — found by what the
    /// string values look like.</summary>
    public static IReadOnlyList<EventImage> Images(JsonObject snapshot)
    {
        var found = new List<EventImage>();
        foreach (var (key, node) in snapshot)
        {
            Collect(node, key, found);
        }
        // The comparison ignores case, and the first occurrence in snapshot order is kept, so its
        // label wins. "a.png" and "A.PNG" count as one image.
        return [.. found.DistinctBy(i => i.File, StringComparer.OrdinalIgnoreCase)];
    }

    private static void Collect(JsonNode? node, string path, List<EventImage> found)
    {
        switch (node)
        {
            case JsonObject obj:
                foreach (var (key, child) in obj)
                {
                    // Routes join object keys with dots and leave out array indexes; a logo file
                    // under Design.Logo.File gets the route "Design.Logo.File".
                    Collect(child, path + "." + key, found);
                }
                break;
            case JsonArray array:
                foreach (var child in array)
                {
                    Collect(child, path, found);
                }
                break;
            case JsonValue value:
                // Only JSON strings pass; numbers, booleans and nulls fail TryGetValue and are
                // skipped.
                if (value.TryGetValue(out string? text) && IsImageFileName(text))
                {
                    found.Add(new EventImage(text, LabelFor(path)));
                }
                break;
        }
    }

    /// <summary>What a route of the snapshot is called, by the setting it starts with.</summary>
    private static string LabelFor(string path)
    {
        // The first matching prefix wins, so order matters. "Prop" is matched anywhere in the
        // route, so it is checked last: "Design.Logo.Prop" still gets "Logo".
        if (path.StartsWith(nameof(AppSettings.StartScreen), StringComparison.Ordinal))
        {
            return StartScreenLabel;
        }
        if (path.StartsWith(nameof(AppSettings.CustomLooks), StringComparison.Ordinal)
            || path == nameof(AppSettings.PhotoFilter)
            || path == nameof(AppSettings.GuestHiddenFilters))
        {
            return LookLabel;
        }
        if (path.StartsWith("Design.Logo", StringComparison.Ordinal))
        {
            return "Logo";
        }
        if (path.StartsWith("Design.Background", StringComparison.Ordinal))
        {
            return "Hintergrund des Drucks";
        }
        if (path.StartsWith(nameof(AppSettings.LayoutOverlays), StringComparison.Ordinal))
        {
            return "Rahmen";
        }
        if (path.StartsWith(nameof(AppSettings.CustomLayouts), StringComparison.Ordinal))
        {
            return "Eigenes Layout";
        }
        if (path.StartsWith("GreenScreen", StringComparison.Ordinal))
        {
            return "Green-Screen-Hintergrund";
        }
        if (path.Contains("Prop", StringComparison.Ordinal))
        {
            return "Requisite";
        }
        return "Bild";
    }

    /// <summary>Every occurrence of one file name as a snapshot value, in place (used when an image is
    /// renamed, so a look that points at it points at the new name).</summary>
    public static void RenameImage(JsonNode? node, string from, string to)
    {
        switch (node)
        {
            case JsonObject obj:
                // The keys are copied first because assigning obj[key] while enumerating the
                // object would change the collection under the loop.
                foreach (var key in obj.Select(p => p.Key).ToList())
                {
                    // The match is exact and case-sensitive, and a replaced value is not searched
                    // further.
                    if (obj[key] is JsonValue value
                        && value.TryGetValue(out string? text) && text == from)
                    {
                        obj[key] = to;
                    }
                    else
                    {
                        RenameImage(obj[key], from, to);
                    }
                }
                break;
            case JsonArray array:
                for (var i = 0; i < array.Count; i++)
                {
                    if (array[i] is JsonValue value
                        && value.TryGetValue(out string? text) && text == from)
                    {
                        array[i] = to;
                    }
                    else
                    {
                        RenameImage(array[i], from, to);
                    }
                }
                break;
        }
    }

    /// <summary>Whether two captured snapshots are the same event — value by value, not by the text,
    /// so a snapshot from a release with fewer members compares equal when everything the operator
    /// sees is unchanged.</summary>
    public static bool Same(JsonObject a, JsonObject b) => Normalize(a) == Normalize(b);

    /// <summary>The captured form of a snapshot — what the app runs on and is captured into again.</summary>
    private static string Normalize(JsonObject snapshot)
    {
        // Both sides pass through Apply and Capture. Absent members become legacy values and
        // unreadable ones become defaults, and device-only settings are never compared.
        var settings = new AppSettings();
        Apply(settings, snapshot);
        return Serialize(Capture(settings));
    }

    public static string Serialize(JsonObject snapshot) => snapshot.ToJsonString();

    public static JsonObject Parse(string json) =>
        JsonNode.Parse(json) as JsonObject ?? [];
}

/// <summary>An event as it lies in the list: identity and the two dates.</summary>
public sealed record SavedEvent(long Id, string Name, DateOnly? EventDate, DateTime Changed, bool IsBackup);

/// <summary>The open event and whether its saved snapshot has been modified.</summary>
public sealed record ActiveEvent(SavedEvent Event, bool Modified);

/// <summary>What a loaded event brings back besides its snapshot: the operator's settings, the
/// safety-net snapshot of the event it displaced, and the images the snapshot uses that are no
/// longer here.</summary>
public sealed record EventLoadResult(SavedEvent Event, AppSettings Settings, string BackupName,
    IReadOnlyList<EventImage> MissingImages);

/// <summary>A package file brought into the device: the new event and the images it uses that are
/// missing.</summary>
public sealed record EventImportResult(SavedEvent Event, IReadOnlyList<EventImage> MissingImages);
