/*
 * Loads and saves the workspace layout as camel-cased, indented JSON at one file path, normalizing
 * every section on the way in and on the way out so callers get clamped values, filled defaults
 * and de-duplicated ids. On load, a missing file is created with a default document. Schema
 * versions below 5 are backed up, upgraded and rewritten. A version-5 file is rewritten only when
 * normalizing moved a shown card, and a newer version is ignored without touching the file. Every
 * save writes a temporary file in the same directory and then moves it over the target, so the
 * stored file is always a complete document.
 */
using System.Text.Json;
using DorneRa.Application.Abstractions;
using DorneRa.Domain;

namespace DorneRa.Persistence;

public sealed class JsonWorkspaceLayoutStore : IWorkspaceLayoutStore
{
    /// <summary>
    /// Shared by load and save, so property names written by SaveAsync are the ones LoadAsync
    /// expects when reading back.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    /// <summary>
    /// Absolute path of the layout file, fixed at construction and used by every load, save and
    /// backup name.
    /// </summary>
    private readonly string _path;

    public JsonWorkspaceLayoutStore(string path)
    {
        // Relative paths are resolved against the application base directory rather than the
        // current working directory, so "layout.json" lands beside the executable.
        _path = Path.IsPathRooted(path) ? path : Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, path));
    }

    public async ValueTask<WorkspaceLayoutDocument> LoadAsync(CancellationToken cancellationToken = default)
    {
        // The directory must exist before any save or backup copy can write into it.
        EnsureDirectory();

        if (!File.Exists(_path))
        {
            // The default document is written at once, so the next load reads a file instead of
            // creating one again.
            var created = new WorkspaceLayoutDocument();
            await SaveAsync(created, cancellationToken);
            return created;
        }

        // The read stream is closed before any save below writes a temp file and moves it over
        // _path.
        WorkspaceLayoutDocument? document;
        await using (var stream = File.OpenRead(_path))
        {
            document = await JsonSerializer.DeserializeAsync<WorkspaceLayoutDocument>(stream, SerializerOptions, cancellationToken);
        }
        // A file containing the JSON literal null deserializes to null; a fresh default is
        // returned and the file is left as it is.
        if (document is null)
        {
            return new WorkspaceLayoutDocument();
        }

        // A schema newer than 5 is not understood here, so defaults are returned and the file is
        // not overwritten, which keeps the newer data intact.
        if (document.SchemaVersion > 5)
        {
            return new WorkspaceLayoutDocument();
        }

        if (document.SchemaVersion >= 5)
        {
            var normalized = Normalize(document);
            // For an up-to-date schema the file is rewritten only when a card placement changed;
            // otherwise the normalized copy is returned and the stored file stays byte-for-byte as
            // it was.
            if (MovesShownCards(document, normalized))
            {
                var backupPath = _path + ".before-rows.bak";
                // The backup is taken once; later loads that move cards again keep the first
                // backup rather than replacing it.
                if (!File.Exists(backupPath))
                {
                    File.Copy(_path, backupPath);
                }

                await SaveAsync(normalized, cancellationToken);
                return normalized;
            }

            return normalized;
        }

        // The backup name carries the old version, for example schema 3 gives
        // "<path>.schema3.bak", and an existing backup of that version is kept.
        var backup = _path + $".schema{document.SchemaVersion}.bak";
        if (!File.Exists(backup))
        {
            File.Copy(_path, backup);
        }

        var upgraded = Normalize(document);
        await SaveAsync(upgraded, cancellationToken);
        return upgraded;
    }

    public async ValueTask SaveAsync(WorkspaceLayoutDocument document, CancellationToken cancellationToken = default)
    {
        // Saving normalizes again and forces SchemaVersion 5, so any document passed in is stored
        // in the current shape, whoever built it.
        EnsureDirectory();
        var normalized = Normalize(document) with { SchemaVersion = 5 };
        var directory = Path.GetDirectoryName(_path) ?? AppContext.BaseDirectory;
        // The temporary file sits in the target's directory so the move stays on one volume, and
        // the GUID keeps concurrent saves from choosing the same name.
        var tempPath = Path.Combine(directory, $".{Path.GetFileName(_path)}.{Guid.NewGuid():N}.tmp");

        try
        {
            // CreateNew fails if the name already exists instead of truncating another writer's
            // file.
            await using (var stream = new FileStream(
                             tempPath,
                             FileMode.CreateNew,
                             FileAccess.Write,
                             FileShare.Read,
                             bufferSize: 81920,
                             FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                await JsonSerializer.SerializeAsync(stream, normalized, SerializerOptions, cancellationToken);
            }

            // The write stream is disposed before this move, so the complete JSON is on disk when
            // it replaces the target.
            File.Move(tempPath, _path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists; this branch only cleans
            // up when serializing or moving threw or was cancelled.
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
    }

    /// <summary>
    /// Returns true when normalizing moved any stored card placement.
    /// </summary>
    private static bool MovesShownCards(WorkspaceLayoutDocument stored, WorkspaceLayoutDocument normalized)
    {
        // Profiles are matched by Id, with the stored Id trimmed. Stored profiles without cards,
        // profiles with no normalized match, null placements and cards dropped by normalization
        // are skipped, so removed cards never count as a move. Only X and Y are compared.
        var migratedProfiles = normalized.Window.DisplayProfiles?.Profiles ?? [];
        foreach (var profile in stored.Window.DisplayProfiles?.Profiles ?? [])
        {
            if (profile?.Cards is null)
            {
                continue;
            }

            var migrated = migratedProfiles.FirstOrDefault(other => other.Id == profile.Id?.Trim());
            if (migrated is null)
            {
                continue;
            }

            foreach (var (key, placement) in profile.Cards)
            {
                if (placement is null || !migrated.Cards.TryGetValue(key, out var shown))
                {
                    continue;
                }

                if (shown.X != placement.X || shown.Y != placement.Y)
                {
                    return true;
                }
            }
        }

        return false;
    }

    public static WorkspacePreset NormalizePreset(WorkspacePreset preset)
    {
        // Only layouts at schema 5 or lower are normalized; a null preset, a null layout or a
        // newer schema is returned unchanged.
        return preset?.Layout is not null && preset.Layout.SchemaVersion <= 5
            ? preset with { Layout = Normalize(preset.Layout) }
            : preset;
    }

    public static WorkspaceLayoutDocument Normalize(WorkspaceLayoutDocument document)
    {
        // The migration upgrade runs first, then each section is normalized, and
        // WorkspaceLayouts.Normalize runs last over the combined result. AutoHideMinutes is
        // clamped, for example 0 becomes 1 and 500 becomes 120. Connection profiles receive the
        // raw connection and normalize it themselves.
        document = WorkspaceLayoutMigration.Upgrade(document);
        return WorkspaceLayouts.Normalize(document with
        {
            SchemaVersion = 5,
            AutoHideMinutes = Math.Clamp(document.AutoHideMinutes, 1, 120),
            Connection = NormalizeConnection(document.Connection),
            ConnectionProfiles = NormalizeConnectionProfiles(document.ConnectionProfiles, document.Connection),
            Items = NormalizeItems(document.Items),
            Window = NormalizeWindow(document.Window),
            Dashboard = NormalizeDashboard(document.Dashboard),
            MarketPulse = document.MarketPulse.Normalize(),
            Header = (document.Header ?? HeaderLayoutDocument.CreateDefault()).Normalize()
        });
    }

    private static BrokerSessionOptions NormalizeConnection(BrokerSessionOptions connection)
    {
        // A blank host becomes loopback, a port of zero or less becomes 7497 and a client id of
        // zero or less becomes 1; delayed data is always switched off.
        return connection with
        {
            Host = string.IsNullOrWhiteSpace(connection.Host) ? "127.0.0.1" : connection.Host.Trim(),
            Port = connection.Port > 0 ? connection.Port : 7497,
            ClientId = connection.ClientId > 0 ? connection.ClientId : 1,
            UseDelayedData = false
        };
    }

    private static List<BrokerConnectionProfile> NormalizeConnectionProfiles(
        IReadOnlyList<BrokerConnectionProfile> profiles,
        BrokerSessionOptions selectedConnection)
    {
        // Each profile is rebuilt first, then profiles whose name is blank are filtered out.
        var normalized = profiles
            .Select(NormalizeConnectionProfile)
            .Where(profile => !string.IsNullOrWhiteSpace(profile.Name))
            .ToList();

        var selected = NormalizeConnection(selectedConnection);
        // When the selected connection has no ProfileId and no profile matches its host
        // (case-insensitively), port and client id, it is kept as a profile named "Saved
        // Connection".
        if (selected.ProfileId is null && !normalized.Any(profile =>
                profile.Host.Equals(selected.Host, StringComparison.OrdinalIgnoreCase) &&
                profile.Port == selected.Port &&
                profile.ClientId == selected.ClientId))
        {
            normalized.Add(new BrokerConnectionProfile
            {
                Name = "Saved Connection",
                Host = selected.Host,
                Port = selected.Port,
                ClientId = selected.ClientId
            });
        }

        // Names are compared trimmed and case-insensitively and the first profile per name wins,
        // so an appended "Saved Connection" is dropped if an earlier profile already has that
        // name.
        return normalized
            .GroupBy(profile => profile.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
    }

    private static BrokerConnectionProfile NormalizeConnectionProfile(BrokerConnectionProfile profile)
    {
        // A new profile is built, so only the fields listed here carry over; a default port here
        // is 7496, unlike the session default of 7497.
        return new BrokerConnectionProfile
        {
            Id = profile.WithStableId().Id,
            Name = string.IsNullOrWhiteSpace(profile.Name) ? "Connection" : profile.Name.Trim(),
            Host = string.IsNullOrWhiteSpace(profile.Host) ? "127.0.0.1" : profile.Host.Trim(),
            Port = profile.Port > 0 ? profile.Port : 7496,
            ClientId = profile.ClientId > 0 ? profile.ClientId : 1
        };
    }

    /// <summary>
    /// A hidden toolbar forces the tool pane collapsed, an undefined display mode falls back to FR,
    /// a missing floating-trade layout becomes an empty one, and null events or debug settings stay
    /// null.
    /// </summary>
    private static WindowLayoutDocument NormalizeWindow(WindowLayoutDocument window) => window with
    {
        WorkspaceZoom = WorkspacePanelLayout.NormalizeZoom(window.WorkspaceZoom),
        ToolPaneHeight = WorkspacePanelLayout.ClampToolPaneHeight(window.ToolPaneHeight),
        ToolPaneCollapsed = window.ToolBarHidden || window.ToolPaneCollapsed,
        SelectedToolTab = WorkspacePanelLayout.NormalizeToolTab(window.SelectedToolTab),
        SelectedSettingsTab = WorkspacePanelLayout.NormalizeSettingsTab(window.SelectedSettingsTab),
        DisplayTimeZoneId = WorkspaceTimeZone.NormalizeId(window.DisplayTimeZoneId),
        DisplayMode = Enum.IsDefined(window.DisplayMode) ? window.DisplayMode : WorkspaceDisplayMode.FR,
        Markets = NormalizeMarkets(window.Markets),
        HeatMap = NormalizeHeatMap(window.HeatMap),
        FloatingDashboard = NormalizeFloatingDashboard(window.FloatingDashboard),
        FloatingTrade = NormalizeFloatingTrade(window.FloatingTrade ?? new FloatingTradeLayoutDocument()),
        DeskWindows = DeskWindowLayouts.Normalize(window.DeskWindows),
        EventsSettings = window.EventsSettings?.Normalize(),
        DebugSettings = window.DebugSettings?.Normalize()
    };

    /// <summary>
    /// Keeps positions whose key is non-blank and at most 256 characters, only the first per key
    /// (compared case-insensitively), and at most 500 of them in stored order.
    /// </summary>
    private static FloatingTradeLayoutDocument NormalizeFloatingTrade(FloatingTradeLayoutDocument layout) => layout with
    {
        Positions = (layout.Positions ?? [])
            .Where(position => !string.IsNullOrWhiteSpace(position.InstrumentKey) && position.InstrumentKey.Length <= 256)
            .DistinctBy(position => position.InstrumentKey, StringComparer.OrdinalIgnoreCase)
            .Take(500)
            .ToList()
    };

    private static FloatingDashboardLayoutDocument NormalizeFloatingDashboard(FloatingDashboardLayoutDocument layout)
    {
        // A view name is kept, trimmed, only when it is non-blank, at most 120 characters and free
        // of control characters; anything else falls back to the default view.
        return layout with
        {
            SelectedView = !string.IsNullOrWhiteSpace(layout.SelectedView) &&
                           layout.SelectedView.Length <= 120 &&
                           !layout.SelectedView.Any(char.IsControl)
                ? layout.SelectedView.Trim()
                : FloatingDashboardLayoutDocument.DefaultView
        };
    }

    /// <summary>
    /// Non-finite sizes fall back to defaults and finite ones are clamped; an unknown page becomes
    /// futures and an unknown sort column becomes "Name".
    /// </summary>
    private static MarketsLayoutDocument NormalizeMarkets(MarketsLayoutDocument layout) => layout with
    {
        Width = double.IsFinite(layout.Width)
            ? Math.Clamp(layout.Width, MarketsLayoutDocument.MinimumWidth, MarketsLayoutDocument.MaximumWidth)
            : MarketsLayoutDocument.DefaultWidth,
        Height = double.IsFinite(layout.Height)
            ? Math.Clamp(layout.Height, MarketsLayoutDocument.MinimumHeight, MarketsLayoutDocument.MaximumHeight)
            : MarketsLayoutDocument.DefaultHeight,
        Page = layout.Page is MarketsLayoutDocument.PageFutures or MarketsLayoutDocument.PageFrance or MarketsLayoutDocument.PageUs
            ? layout.Page
            : MarketsLayoutDocument.PageFutures,
        SortedColumn = layout.SortedColumn is "Symbol" or "Name" or "Last" or "%" or "Close" or "Volume"
            ? layout.SortedColumn
            : "Name",
        SymbolColumnWidth = NormalizeMarketsColumnWidth(layout.SymbolColumnWidth, 90),
        NameColumnWidth = NormalizeMarketsColumnWidth(layout.NameColumnWidth, 200),
        LastColumnWidth = NormalizeMarketsColumnWidth(layout.LastColumnWidth, 80),
        ChangeColumnWidth = NormalizeMarketsColumnWidth(layout.ChangeColumnWidth, 105),
        CloseColumnWidth = NormalizeMarketsColumnWidth(layout.CloseColumnWidth, 80),
        VolumeColumnWidth = NormalizeMarketsColumnWidth(layout.VolumeColumnWidth, 90)
    };

    /// <summary>
    /// Alternative sizes are optional: a null or non-finite value becomes null, and a finite one is
    /// clamped to its range.
    /// </summary>
    private static HeatMapLayoutDocument NormalizeHeatMap(HeatMapLayoutDocument layout) => layout with
    {
        AlternativeWidth = layout.AlternativeWidth is { } width && double.IsFinite(width)
            ? Math.Clamp(width, HeatMapLayoutDocument.MinimumAlternativeWidth, HeatMapLayoutDocument.MaximumAlternativeWidth)
            : null,
        AlternativeHeight = layout.AlternativeHeight is { } height && double.IsFinite(height)
            ? Math.Clamp(height, HeatMapLayoutDocument.MinimumAlternativeHeight, HeatMapLayoutDocument.MaximumAlternativeHeight)
            : null
    };

    private static double NormalizeMarketsColumnWidth(double width, double fallback)
    {
        // For example 20 becomes 45, 900 becomes 500, and NaN or infinity becomes the fallback.
        return double.IsFinite(width)
            ? Math.Clamp(width, 45d, 500d)
            : fallback;
    }

    private static List<WorkspaceItemLayout> NormalizeItems(IReadOnlyList<WorkspaceItemLayout> sourceItems)
    {
        // Two case-insensitive sets track used ids: twsKeys holds card reference keys and itemIds
        // holds item ids, and both are filled as items are accepted in source order.
        var itemIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var twsKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var normalized = new List<WorkspaceItemLayout>(sourceItems.Count);

        for (var i = 0; i < sourceItems.Count; i++)
        {
            var item = sourceItems[i];
            if (WorkspaceLayouts.IsEventsCard(item))
            {
                // Only the first events card is kept. Reserving both keys also drops any later
                // card whose reference key is "panel:events" and suffixes any later item with the
                // id "panel::events".
                if (twsKeys.Add("panel:events") && itemIds.Add("panel::events"))
                {
                    normalized.Add(WorkspaceLayouts.NormalizeEventsCard(item));
                }
                continue;
            }

            var isCard = WorkspaceLayouts.IsCard(item);
            // A card without a reference key uses its ItemId; a non-card item without one gets an
            // empty key.
            var referenceKey = string.IsNullOrWhiteSpace(item.ReferenceKey)
                ? isCard ? item.ItemId : string.Empty
                : item.ReferenceKey.Trim();
            // Cards with no key, or a key already taken, are dropped; for example a second card
            // referencing "ES" is skipped.
            if (isCard && (string.IsNullOrWhiteSpace(referenceKey) || !twsKeys.Add(referenceKey)))
            {
                continue;
            }

            // A blank id becomes "tws::<key>" for a card, or "item-N" from the one-based source
            // index for any other item, so a non-card at index 2 becomes "item-3".
            var unique = string.IsNullOrWhiteSpace(item.ItemId)
                ? isCard ? CreateTwsItemId(referenceKey) : $"item-{i + 1}"
                : item.ItemId.Trim();
            normalized.Add(item with
            {
                ItemId = EnsureUniqueItemId(unique, itemIds),
                ReferenceKey = referenceKey,
                Width = isCard ? WorkspacePanelLayout.NormalizePanelWidth(item.Width) : item.Width > 0 ? item.Width : 345,
                Height = isCard ? 184 : item.Height > 0 ? item.Height : 184
            });
        }

        return normalized;
    }

    private static string CreateTwsItemId(string referenceKey) => "tws::" + referenceKey.Trim();

    private static DashboardLayoutDocument NormalizeDashboard(DashboardLayoutDocument dashboard)
    {
        // Column count is clamped to 1..12, and a null indicator list is replaced by the defaults.
        var columnCount = Math.Clamp(dashboard.ColumnCount, 1, 12);
        var source = dashboard.Indicators ?? DashboardLayoutDocument.CreateDefaultIndicators();
        var itemIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var indicators = new List<DashboardIndicatorDefinition>(source.Count);

        for (var i = 0; i < source.Count; i++)
        {
            var indicator = source[i];
            // A blank id becomes "indicator-N" from the one-based index and is then made unique
            // against the earlier indicators.
            var unique = EnsureUniqueItemId(string.IsNullOrWhiteSpace(indicator.Id) ? $"indicator-{i + 1}" : indicator.Id, itemIds);
            indicators.Add(indicator with
            {
                Id = unique,
                Label = string.IsNullOrWhiteSpace(indicator.Label) ? unique : indicator.Label.Trim(),
                SourceInstrumentKey = indicator.SourceInstrumentKey.Trim().ToUpperInvariant(),
                BenchmarkInstrumentKey = indicator.BenchmarkInstrumentKey.Trim().ToUpperInvariant(),
                AnchorId = indicator.AnchorId.Trim().ToLowerInvariant(),
                Row = Math.Max(0, indicator.Row),
                Column = Math.Clamp(indicator.Column, 0, columnCount - 1),
                ColumnSpan = Math.Clamp(indicator.ColumnSpan, 1, columnCount)
            });
        }

        return dashboard with { ColumnCount = columnCount, Indicators = indicators };
    }

    private static string EnsureUniqueItemId(string candidate, ISet<string> itemIds)
    {
        // Returns the first free name among base, base-2 up to base-9999, then base plus a GUID,
        // and records it in the set. With case-insensitive sets, "chart" used three times gives
        // "chart", "chart-2" and "chart-3".
        var baseValue = string.IsNullOrWhiteSpace(candidate) ? "item" : candidate.Trim();
        if (itemIds.Add(baseValue))
        {
            return baseValue;
        }

        for (var suffix = 2; suffix < 10000; suffix++)
        {
            var next = $"{baseValue}-{suffix}";
            if (itemIds.Add(next))
            {
                return next;
            }
        }

        return $"{baseValue}-{Guid.NewGuid():N}";
    }

    private void EnsureDirectory()
    {
        // A path with no directory part needs nothing created, and CreateDirectory leaves an
        // existing directory alone.
        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }
}
