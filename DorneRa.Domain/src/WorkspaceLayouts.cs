/*
 * Applies edits to a layout document without changing the document passed in: each call returns a
 * new document built with `with` copies, and the caller keeps the result. The document's item list
 * holds each card's shared width and height, while each display profile holds its own per-card
 * positions in two maps: `Cards` for cards it shows and `HiddenCards` for remembered positions of
 * cards it does not. Most edits follow one path: `Geometry` joins a profile's shown positions with
 * item sizes into a `WorkspaceCardLayout`, a layout operation changes it, and `WithGeometry`
 * writes it back, moving any card that dropped out into `HiddenCards`. `Normalize` cleans profiles
 * and positions and makes sure the `default`, `fr` and `us` profiles exist.
 */
namespace DorneRa.Domain;


// A layout's named display profiles.
// `default` stands alone; `fr` and `us` are regional versions of it. Every version lists the frames the user chose to show.
public static class WorkspaceLayouts
{
    public const int MaximumProfiles = 32;

    public const string EventsCardKey = "panel:events";
    public const string EventsCardItemId = "panel::events";
    public const double EventsCardMinWidth = 300d;
    public const double EventsCardMaxWidth = 900d;
    public const int EventsCardMaxRows = 3;
    public const double EventsCardMinHeight = 184d;
    /// <summary>
    /// Three rows of the minimum height: 3 × 184 = 552.
    /// </summary>
    public const double EventsCardMaxHeight = EventsCardMaxRows * EventsCardMinHeight;
    public const double EventsCardDefaultWidth = 525d;
    public const double EventsCardDefaultHeight = 184d;

    public static WorkspaceDisplayProfiles Profiles(WorkspaceLayoutDocument document)
    {
        // When the window has no profiles yet, a fresh default set is returned but not stored;
        // `MapProfiles` stores it on the next write.
        return document.Window.DisplayProfiles ?? WorkspaceDisplayProfiles.CreateDefault();
    }

    public static bool IsCard(WorkspaceItemLayout item)
    {
        return item.ItemKind == WorkspaceItemKind.TwsPanel;
    }

    public static bool IsEventsCard(WorkspaceItemLayout item)
    {
        return item.ItemKind == WorkspaceItemKind.EventsPanel;
    }

    /// <summary>
    /// Both ordinary cards and the events card count as placed items that profiles can position.
    /// </summary>
    static bool IsPlaced(WorkspaceItemLayout item)
    {
        return IsCard(item) || IsEventsCard(item);
    }

    public static string CardItemId(string key)
    {
        // The key is trimmed, so " abc " gives "tws::abc".
        return "tws::" + key.Trim();
    }

    public static WorkspaceItemLayout? FindCard(WorkspaceLayoutDocument document, string key)
    {
        // Key matching ignores case, and the first matching placed item wins.
        return document.Items.FirstOrDefault(item => IsPlaced(item) && item.ReferenceKey.Equals(key, StringComparison.OrdinalIgnoreCase));
    }

    public static WorkspaceItemLayout? EventsCard(WorkspaceLayoutDocument document)
    {
        return document.Items.FirstOrDefault(IsEventsCard);
    }

    static bool IsPendingEventsCard(WorkspaceLayoutDocument document, string key)
    {
        // True only for the events key while the document has no events item yet, so
        // `WithGeometry` keeps its position instead of hiding it.
        return key.Equals(EventsCardKey, StringComparison.OrdinalIgnoreCase) && EventsCard(document) is null;
    }

    public static (double Width, double Height) ClampEventsCardSize(double width, double height)
    {
        // A missing, infinite or non-positive width falls back to 525; otherwise it is clamped to
        // 300–900 before `Snap`.
        var clampedWidth = double.IsFinite(width) && width > 0
            ? WorkspacePanelLayout.Snap(Math.Clamp(width, EventsCardMinWidth, EventsCardMaxWidth))
            : EventsCardDefaultWidth;
        // Height is turned into a whole number of rows from 1 to 3, so the result is always a
        // multiple of 184; a NaN or negative height gives one row, 184.
        var rows = double.IsFinite(height) && height > 0
            ? Math.Clamp(WorkspaceCardLayout.Span(height), 1, EventsCardMaxRows)
            : 1;
        return (clampedWidth, rows * EventsCardMinHeight);
    }

    public static WorkspaceItemLayout NormalizeEventsCard(WorkspaceItemLayout item)
    {
        var size = ClampEventsCardSize(item.Width, item.Height);
        // Id, kind and key are forced to the fixed events values whatever the item held, so only
        // its size carries over.
        return item with
        {
            ItemId = EventsCardItemId,
            ItemKind = WorkspaceItemKind.EventsPanel,
            ReferenceKey = EventsCardKey,
            Width = size.Width,
            Height = size.Height,
        };
    }

    public static WorkspaceLayoutDocument ShowEventsCard(WorkspaceLayoutDocument document, string profileId, double scanWidth)
    {
        if (EventsCard(document) is null)
        {
            // A zero-sized item is added so that `ClampEventsCardSize` supplies the defaults, 525
            // × 184.
            document = document with
            {
                Items = [.. document.Items, NormalizeEventsCard(new WorkspaceItemLayout
                {
                    ItemKind = WorkspaceItemKind.EventsPanel,
                    Width = 0,
                    Height = 0,
                })],
            };
            // Normalizing after the insert brings the new item into the profiles' placement
            // cleanup before `Show` reads them.
            document = Normalize(document);
        }

        return Show(document, profileId, EventsCardKey, scanWidth);
    }

    public static WorkspaceLayoutDocument ResizeEventsCard(WorkspaceLayoutDocument document, double width, double height)
    {
        if (EventsCard(document) is not { } current)
        {
            return document;
        }

        (width, height) = ClampEventsCardSize(width, height);
        // A change within 0.001 in both directions counts as no change, and the same document is
        // returned.
        if (Math.Abs(current.Width - width) <= 0.001 && Math.Abs(current.Height - height) <= 0.001)
        {
            return document;
        }

        var resized = document;
        // Only profiles showing the card get their layout resized; geometry is read from the
        // original document so it still carries the old item size, and each result is folded into
        // `resized`.
        foreach (var profile in Profiles(document).Profiles.Where(profile => profile.Shows(EventsCardKey)))
        {
            resized = WithGeometry(resized, profile.Id, Geometry(document, profile.Id).Resize(EventsCardKey, width, height));
        }

        // The shared item size is updated last, after every showing profile's layout has been
        // adjusted.
        return UpdateCard(resized, EventsCardKey, item => item with { Width = width, Height = height });
    }

    public static WorkspaceCardLayout Geometry(WorkspaceLayoutDocument document, string profileId)
    {
        var profile = Profiles(document).Find(profileId);
        if (profile is null)
        {
            return WorkspaceCardLayout.Empty;
        }

        var cards = CardsByKey(document);
        // Positions whose key has no placed item are skipped; frames take the item's canonical key
        // casing and its shared size, with the profile's X, Y and z-order.
        return WorkspaceCardLayout.From(profile.Cards
            .Where(pair => cards.ContainsKey(pair.Key))
            .Select(pair => new CardFrame(
                cards[pair.Key].ReferenceKey,
                pair.Value.X,
                pair.Value.Y,
                cards[pair.Key].Width,
                cards[pair.Key].Height,
                pair.Value.ZIndex)));
    }

    public static WorkspaceLayoutDocument WithGeometry(WorkspaceLayoutDocument document, string profileId, WorkspaceCardLayout layout)
    {
        return UpdateProfile(document, profileId, profile =>
        {
            var cards = layout.Frames.ToDictionary(frame => frame.Key, frame => new CardPlacement(frame.X, frame.Y, frame.ZIndex),
                StringComparer.OrdinalIgnoreCase);
            // Any card that was shown before but is missing from the new layout keeps its last
            // position in `HiddenCards`, which is how hiding remembers where a card was.
            var hidden = new Dictionary<string, CardPlacement>(profile.HiddenCards, StringComparer.OrdinalIgnoreCase);
            foreach (var pair in profile.Cards)
            {
                if (!cards.ContainsKey(pair.Key))
                {
                    // The events card before its item exists has no frame in the layout, so its
                    // position stays in `Cards` instead of being hidden.
                    if (IsPendingEventsCard(document, pair.Key))
                    {
                        cards[pair.Key] = pair.Value;
                    }
                    else
                    {
                        hidden[pair.Key] = pair.Value;
                    }
                }
            }
            // A card now shown must not also keep a stale remembered position.
            foreach (var key in cards.Keys)
            {
                hidden.Remove(key);
            }
            return profile with { Cards = cards, HiddenCards = hidden };
        });
    }

    public static WorkspaceLayoutDocument Arrange(
        WorkspaceLayoutDocument document,
        string profileId,
        Func<WorkspaceCardLayout, WorkspaceCardLayout> arrange)
        => WithGeometry(document, profileId, arrange(Geometry(document, profileId)));

    public static WorkspaceLayoutDocument Move(WorkspaceLayoutDocument document, string profileId, string key, CardDropTarget target)
        => Arrange(document, profileId, layout => layout.Drop(key, target));

    public static WorkspaceLayoutDocument Move(WorkspaceLayoutDocument document, string profileId, string key, double left, double top)
        => Arrange(document, profileId, layout => layout.Drop(key, layout.DropTarget(key, left, top)));

    public static WorkspaceLayoutDocument Show(WorkspaceLayoutDocument document, string profileId, string key, double scanWidth)
    {
        var card = FindCard(document, key);
        if (card is null)
        {
            return document;
        }

        if (Profiles(document).Find(profileId) is not { } profile)
        {
            return document;
        }
        // Null when the profile never hid this card; the layout then picks a place using
        // `scanWidth`.
        var remembered = profile.HiddenCards.GetValueOrDefault(card.ReferenceKey);
        return Arrange(document, profileId, layout => layout.Show(card.ReferenceKey, card.Width, card.Height, remembered, scanWidth));
    }

    public static bool ShowsAtRememberedPlace(WorkspaceLayoutDocument document, string profileId, string key)
    {
        var card = FindCard(document, key);
        if (card is null || Profiles(document).Find(profileId) is not { } profile ||
            profile.HiddenCards.GetValueOrDefault(card.ReferenceKey) is not { } remembered)
        {
            return false;
        }

        // True only when the card has a remembered position and the current layout can take it
        // back at that spot with the card's size.
        return Geometry(document, profileId).CanReturnTo(remembered, card.Width, card.Height);
    }

    public static WorkspaceLayoutDocument Hide(WorkspaceLayoutDocument document, string profileId, string key)
        => Arrange(document, profileId, layout => layout.Without(key));

    public static bool Shows(WorkspaceLayoutDocument document, string profileId, string key)
    {
        return Profiles(document).Find(profileId)?.Shows(key) ?? false;
    }

    public static CardPlacement? PlacementOf(WorkspaceLayoutDocument document, string profileId, string key)
    {
        if (Profiles(document).Find(profileId) is not { } profile)
        {
            return null;
        }
        // A shown position wins over a remembered hidden one.
        return profile.Cards.GetValueOrDefault(key) ?? profile.HiddenCards.GetValueOrDefault(key);
    }

    public static WorkspaceLayoutDocument Place(WorkspaceLayoutDocument document, string profileId, string key, double x, double y)
    {
        if (FindCard(document, key) is not { } card)
        {
            return document;
        }

        return UpdateProfile(document, profileId, profile =>
        {
            // The new position goes into whichever map currently holds the card, so a hidden card
            // gets a new remembered place without being shown.
            var shown = profile.Shows(card.ReferenceKey);
            var placements = shown ? profile.Cards : profile.HiddenCards;
            // Coordinates are snapped; the existing z-order is kept, or 0 when the card had no
            // position in that map.
            var placement = new CardPlacement(WorkspacePanelLayout.Snap(x), WorkspacePanelLayout.Snap(y), placements.GetValueOrDefault(card.ReferenceKey)?.ZIndex ?? 0);
            var updated = new Dictionary<string, CardPlacement>(placements, StringComparer.OrdinalIgnoreCase)
            {
                [card.ReferenceKey] = placement,
            };
            return shown ? profile with { Cards = updated } : profile with { HiddenCards = updated };
        });
    }

    public static WorkspaceLayoutDocument AddCard(
        WorkspaceLayoutDocument document,
        string key,
        double width,
        string profileId,
        double scanWidth)
    {
        // An existing key, in any case, leaves the document unchanged and its width is not
        // updated.
        if (FindCard(document, key) is not null)
        {
            return document;
        }

        var card = new WorkspaceItemLayout
        {
            ItemId = CardItemId(key),
            ReferenceKey = key.Trim(),
            Width = WorkspacePanelLayout.NormalizePanelWidth(width),
            Height = WorkspacePanelLayout.PanelHeight,
        };
        document = document with { Items = [.. document.Items, card] };
        // The new card is shown only in the given profile; other profiles do not list it.
        return Show(document, profileId, card.ReferenceKey, scanWidth);
    }

    public static WorkspaceLayoutDocument ResizeCard(WorkspaceLayoutDocument document, string key, double width)
    {
        // Only ordinary cards are resized here; the events card goes through `ResizeEventsCard`.
        if (FindCard(document, key) is not { } card || !IsCard(card))
        {
            return document;
        }

        width = WorkspacePanelLayout.NormalizePanelWidth(width);
        if (Math.Abs(card.Width - width) <= 0.001)
        {
            return document;
        }

        var resized = document;
        foreach (var profile in Profiles(document).Profiles.Where(profile => profile.Shows(card.ReferenceKey)))
        {
            resized = WithGeometry(resized, profile.Id, Geometry(document, profile.Id).Resize(card.ReferenceKey, width));
        }

        return UpdateCard(resized, card.ReferenceKey, item => item with { Width = width });
    }

    public static WorkspaceLayoutDocument SetAutoHide(WorkspaceLayoutDocument document, string key, bool enabled)
    {
        // Every placed item whose key matches, ignoring case, gets the flag; no match leaves items
        // as they were.
        return UpdateCard(document, key, item => item with { AutoHideEnabled = enabled });
    }

    public static WorkspaceLayoutDocument RemoveCard(WorkspaceLayoutDocument document, string key)
    {
        // The item and both its shown and remembered positions are removed from every profile.
        return MapProfiles(document with { Items = document.Items.Where(item => !IsPlaced(item) || !item.ReferenceKey.Equals(key, StringComparison.OrdinalIgnoreCase)).ToList() },
            profile => profile with { Cards = Without(profile.Cards, key), HiddenCards = Without(profile.HiddenCards, key) });
    }

    public static WorkspaceLayoutDocument RemapCard(WorkspaceLayoutDocument document, string oldKey, string newKey)
    {
        // Renaming to the same key ignoring case does nothing.
        if (oldKey.Equals(newKey, StringComparison.OrdinalIgnoreCase))
        {
            return document;
        }
        // When the new key is already taken or the old one is missing, the old card is removed
        // rather than merged.
        if (FindCard(document, newKey) is not null || FindCard(document, oldKey) is null)
        {
            return RemoveCard(document, oldKey);
        }

        var items = document.Items.Select(item => IsCard(item) && item.ReferenceKey.Equals(oldKey, StringComparison.OrdinalIgnoreCase)
            ? item with
            {
                ItemId = item.ItemId.Equals(CardItemId(oldKey), StringComparison.OrdinalIgnoreCase)
                    ? CardItemId(newKey)
                    : item.ItemId.Equals(oldKey, StringComparison.OrdinalIgnoreCase) ? newKey : item.ItemId,
                ReferenceKey = newKey,
            }
            : item).ToList();
        return MapProfiles(document with { Items = items },
            profile => profile with { Cards = Rename(profile.Cards, oldKey, newKey), HiddenCards = Rename(profile.HiddenCards, oldKey, newKey) });
    }

    // The versions that currently include the card. A card can be visible in several versions while moved differently in each (a panel keeps its own geometry per version).
    public static IReadOnlyList<WorkspaceDisplayProfile> ProfilesShowing(WorkspaceLayoutDocument document, string key)
    {
        return Profiles(document).Profiles.Where(profile => profile.Shows(key)).ToList();
    }

    public static WorkspaceLayoutDocument Normalize(WorkspaceLayoutDocument document)
    {
        var cards = CardsByKey(document);
        // The raw profiles are read here instead of through `Profiles`, so a missing set starts
        // empty and is rebuilt below.
        var source = document.Window.DisplayProfiles?.Profiles ?? [];
        var profiles = new List<WorkspaceDisplayProfile>();
        foreach (var profile in source)
        {
            // Null or blank-id profiles, profiles past the cap of 32, and repeats of an already
            // kept trimmed id (compared with exact case) are dropped; the first copy wins.
            if (profile is null || string.IsNullOrWhiteSpace(profile.Id) || profiles.Count >= MaximumProfiles ||
                profiles.Any(existing => existing.Id == profile.Id.Trim()))
            {
                continue;
            }
            profiles.Add(NormalizeProfile(profile with { Id = profile.Id.Trim() }, cards));
        }

        // Missing built-in profiles are inserted at positions 0, 1 and 2, or at the end when the
        // list is shorter.
        EnsureProfile(profiles, 0, WorkspaceDisplayProfiles.CreateDefaultProfile());
        EnsureProfile(profiles, 1, WorkspaceDisplayProfiles.CreateRegional(WorkspaceDisplayMode.FR));
        EnsureProfile(profiles, 2, WorkspaceDisplayProfiles.CreateRegional(WorkspaceDisplayMode.US));

        var displayProfiles = new WorkspaceDisplayProfiles { Profiles = profiles };
        var selection = document.Window.DisplayProfileSelection;
        // "auto" and ids of existing profiles are kept; anything else falls back to "default".
        if (selection != "auto" && displayProfiles.Find(selection) is null)
        {
            selection = "default";
        }

        return document with { Window = document.Window with { DisplayProfiles = displayProfiles, DisplayProfileSelection = selection } };
    }

    static WorkspaceDisplayProfile NormalizeProfile(
        WorkspaceDisplayProfile profile,
        IReadOnlyDictionary<string, WorkspaceItemLayout> cards)
    {
        var placements = Canonical(profile.Cards, cards);
        var hidden = Canonical(profile.HiddenCards, cards);
        foreach (var key in placements.Keys)
        {
            hidden.Remove(key);
        }

        // Positions are passed through `WorkspaceCardLayout.From` with item sizes and read back
        // from its frames.
        var valid = WorkspaceCardLayout.From(placements
            .Where(pair => cards.ContainsKey(pair.Key))
            .Select(pair => new CardFrame(pair.Key, pair.Value.X, pair.Value.Y, cards[pair.Key].Width, cards[pair.Key].Height, pair.Value.ZIndex)));
        var normalized = valid.Frames.ToDictionary(frame => frame.Key, frame => new CardPlacement(frame.X, frame.Y, frame.ZIndex),
            StringComparer.OrdinalIgnoreCase);
        // After `Canonical`, the only key without an item can be the events key, and its position
        // is kept as given.
        foreach (var (key, placement) in placements)
        {
            if (!cards.ContainsKey(key))
            {
                normalized[key] = placement;
            }
        }

        // A blank name falls back to the id; a null icon becomes an empty string.
        return profile with { Name = string.IsNullOrWhiteSpace(profile.Name) ? profile.Id : profile.Name.Trim(), Icon = profile.Icon?.Trim() ?? "", Cards = normalized, HiddenCards = hidden };
    }

    static Dictionary<string, CardPlacement> Canonical(
        Dictionary<string, CardPlacement>? placements,
        IReadOnlyDictionary<string, WorkspaceItemLayout> cards)
    {
        var result = new Dictionary<string, CardPlacement>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, placement) in placements ?? [])
        {
            // Null entries and entries with infinite or NaN coordinates are dropped.
            if (placement is null || !double.IsFinite(placement.X) || !double.IsFinite(placement.Y))
            {
                continue;
            }

            // Keys are rewritten to the item's own casing; a key with no item is dropped unless it
            // is the events key.
            var target = cards.TryGetValue(key, out var item) ? item.ReferenceKey : key.Equals(EventsCardKey, StringComparison.OrdinalIgnoreCase) ? EventsCardKey : null;
            if (target is not null)
            {
                // `TryAdd` keeps the first of several keys that differ only in case.
                result.TryAdd(target, new CardPlacement(
                    WorkspacePanelLayout.Snap(placement.X),
                    WorkspacePanelLayout.Snap(placement.Y),
                    placement.ZIndex));
            }
        }
        return result;
    }

    static void EnsureProfile(List<WorkspaceDisplayProfile> profiles, int index, WorkspaceDisplayProfile fallback)
    {
        // Ids are compared with exact case.
        if (profiles.Any(profile => profile.Id == fallback.Id))
        {
            return;
        }
        profiles.Insert(Math.Min(index, profiles.Count), fallback);
    }

    static Dictionary<string, WorkspaceItemLayout> CardsByKey(WorkspaceLayoutDocument document)
    {
        var cards = new Dictionary<string, WorkspaceItemLayout>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in document.Items)
        {
            if (IsPlaced(item) && !string.IsNullOrWhiteSpace(item.ReferenceKey))
            {
                // Items with a blank key are skipped, and the first item for a key wins.
                cards.TryAdd(item.ReferenceKey, item);
            }
        }
        return cards;
    }

    static WorkspaceLayoutDocument UpdateCard(
        WorkspaceLayoutDocument document,
        string key,
        Func<WorkspaceItemLayout, WorkspaceItemLayout> update)
    {
        return document with
        {
            Items = document.Items.Select(item => IsPlaced(item) && item.ReferenceKey.Equals(key, StringComparison.OrdinalIgnoreCase)
                ? update(item)
                : item).ToList(),
        };
    }

    static WorkspaceLayoutDocument UpdateProfile(
        WorkspaceLayoutDocument document,
        string profileId,
        Func<WorkspaceDisplayProfile, WorkspaceDisplayProfile> update)
    {
        // An unknown profile id leaves all profiles unchanged; ids are compared with exact case.
        return MapProfiles(document, profile => profile.Id == profileId ? update(profile) : profile);
    }

    static WorkspaceLayoutDocument MapProfiles(WorkspaceLayoutDocument document, Func<WorkspaceDisplayProfile, WorkspaceDisplayProfile> map)
    {
        var profiles = Profiles(document);
        // Through `Profiles`, a document with no profile set gets the default set written into it.
        return document with
        {
            Window = document.Window with
            {
                DisplayProfiles = profiles with
                {
                    Profiles = profiles.Profiles.Select(map).ToList(),
                },
            },
        };
    }

    static Dictionary<string, CardPlacement> Without(Dictionary<string, CardPlacement> placements, string key)
    {
        // The same dictionary is returned when there is nothing to remove, so unchanged profiles
        // share it.
        if (!placements.ContainsKey(key))
        {
            return placements;
        }
        var result = new Dictionary<string, CardPlacement>(placements, StringComparer.OrdinalIgnoreCase);
        result.Remove(key);
        return result;
    }

    static Dictionary<string, CardPlacement> Rename(Dictionary<string, CardPlacement> placements, string oldKey, string newKey)
    {
        if (!placements.TryGetValue(oldKey, out var placement))
        {
            return placements;
        }
        // The copy uses a case-insensitive comparer, whatever comparer the source had.
        var result = new Dictionary<string, CardPlacement>(placements, StringComparer.OrdinalIgnoreCase);
        result.Remove(oldKey);
        result[newKey] = placement;
        return result;
    }
}
