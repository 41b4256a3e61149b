using System.Text.Json.Serialization;

namespace DorneRa.Domain;

public sealed record CardPlacement(double X, double Y, int ZIndex = 0)
{
    // Legacy v4 field retained only for deserializing older desktop states.
    // The current layout is authoritative; v4 must not influence what is shown.
    [JsonPropertyName("visible")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? SchemaV4Visible { get; init; }
}

/// <summary>A named workspace with its own card layout.</summary>
public sealed record WorkspaceDisplayProfile
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    /// <summary>Flag emoji; empty when not set.</summary>
    public string Icon { get; init; } = "";
    /// <summary>Local trading-hours start for auto-switching; null for the
    /// ordinary default/custom profiles (manual only).</summary>
    public TimeOnly? AutoStart { get; init; }
    /// <summary>
    /// Card keys compare case-insensitively, so "Chart" and "chart" are one card.
    /// </summary>
    public Dictionary<string, CardPlacement> Cards { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>v4-compatibility: per-profile hide set (empty for FR/US).</summary>
    public Dictionary<string, CardPlacement> HiddenCards { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Region of the FR and US profiles; null for every other profile.</summary>
    [JsonIgnore]
    public WorkspaceDisplayMode? Region => Id switch
    {
        WorkspaceDisplayProfiles.FranceId => WorkspaceDisplayMode.FR,
        WorkspaceDisplayProfiles.UnitedStatesId => WorkspaceDisplayMode.US,
        _ => null
    };

    /// <summary>
    /// A card is shown only by its presence in Cards; HiddenCards and the v4 visible flag play no
    /// part.
    /// </summary>
    public bool Shows(string key) => Cards.ContainsKey(key);
}

public sealed record WorkspaceDisplayProfiles
{
    /// <summary>
    /// These ids are matched by Region, Find and Resolve; renaming one breaks lookup of stored
    /// selections.
    /// </summary>
    public const string DefaultId = "default";
    public const string FranceId = "fr";
    public const string UnitedStatesId = "us";
    /// <summary>Selection that follows the profiles' auto-start times.</summary>
    public const string AutoId = "auto";

    /// <summary>Order is UI order: Default → FR → US.</summary>
    public List<WorkspaceDisplayProfile> Profiles { get; init; } = [];

    /// <summary>v4-compatibility: active profile id.</summary>
    [JsonPropertyName("selection")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SchemaV4Selection { get; init; }

    public WorkspaceDisplayProfile? Find(string id) => Profiles.Find(profile => profile.Id == id);

    /// <summary>Resolve the active profile; Auto follows Paris trading hours.</summary>
    public WorkspaceDisplayProfile Resolve(string selection, TimeOnly parisTime)
    {
        // Any id other than "auto" selects by exact, case-sensitive match; an unknown id falls
        // back to the default profile instead of failing.
        if (selection != AutoId)
            return Find(selection) ?? DefaultProfile;
        // Among profiles whose AutoStart has passed, the latest start wins; profiles without
        // AutoStart never match. With FR at 08:00 and US at 17:45, 09:00 gives FR, 18:00 gives US,
        // and 07:30 falls back to the default profile.
        return Profiles.Where(profile => profile.AutoStart is { } start && start <= parisTime)
            .OrderByDescending(profile => profile.AutoStart)
            .FirstOrDefault() ?? DefaultProfile;
    }

    /// <summary>
    /// Falls back to the first profile when no "default" id exists; an empty Profiles list throws
    /// here.
    /// </summary>
    private WorkspaceDisplayProfile DefaultProfile
        => Find(DefaultId) ?? Profiles[0];

    /// <summary>Default, FR and US profiles.</summary>
    public static WorkspaceDisplayProfiles CreateDefault() => new()
    {
        Profiles = [CreateDefaultProfile(), CreateRegional(WorkspaceDisplayMode.FR), CreateRegional(WorkspaceDisplayMode.US)],
    };

    public static WorkspaceDisplayProfile CreateDefaultProfile() => new()
    {
        Id = DefaultId,
        Name = "Default",
    };

    public static WorkspaceDisplayProfile CreateRegional(WorkspaceDisplayMode region)
    {
        // Any region other than US, including values besides FR, yields the FR profile.
        return region == WorkspaceDisplayMode.US
            ? new WorkspaceDisplayProfile { Id = UnitedStatesId, Name = "US", Icon = "🇺🇸", AutoStart = new TimeOnly(17, 45) }
            : new WorkspaceDisplayProfile { Id = FranceId, Name = "FR", Icon = "🇫🇷", AutoStart = new TimeOnly(8, 0) };
    }

    /// <summary>
    /// Regions other than FR and US map to the auto selection rather than to a profile id.
    /// </summary>
    public static string IdForRegion(WorkspaceDisplayMode region) => region switch
    {
        WorkspaceDisplayMode.FR => FranceId,
        WorkspaceDisplayMode.US => UnitedStatesId,
        _ => AutoId,
    };
}
