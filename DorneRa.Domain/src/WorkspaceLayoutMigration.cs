/*
 * Upgrades a workspace layout document from schema 4 to schema 5 by moving card positions and
 * visibility out of per-item fields and old panels into display profiles. Upgrade gathers the card
 * items, falling back to old panels when there are none. It splits them into visible and hidden
 * placement maps for a global set and an alternative set, then patches or adds the default, fr and
 * us profiles. Hidden quote keys are then applied to each profile, a selection is chosen, and the
 * schema 4 fields are cleared. Documents at version 5 or above come back unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorneRa.Domain;

public static class WorkspaceLayoutMigration
{
    public static WorkspaceLayoutDocument Upgrade(WorkspaceLayoutDocument document)
    {
        // Returning the same instance makes a repeated upgrade harmless.
        if (document.SchemaVersion >= 5) return document;
        List<WorkspaceItemLayout> items = CardItems(document);
        List<WorkspaceItemLayout> cards = items.Where(WorkspaceLayouts.IsCard).ToList();
        var global = Split(cards.Select(card => (card.ReferenceKey,
            new CardPlacement(card.SchemaV4X ?? 0, card.SchemaV4Y ?? 0, card.SchemaV4ZIndex ?? 0),
            card.SchemaV4Visible ?? true)));
        // Each alternative coordinate falls back to the global one. For example, X 10 with no
        // alternative X and an alternative Y of 40 gives an alternative placement of (10, 40).
        // Both sets share the same Z-index.
        var alternative = Split(cards.Select(card => (card.ReferenceKey,
            new CardPlacement(card.SchemaV4AlternativeX ?? card.SchemaV4X ?? 0,
                card.SchemaV4AlternativeY ?? card.SchemaV4Y ?? 0,
                card.SchemaV4ZIndex ?? 0),
            card.SchemaV4AlternativeVisible ?? card.SchemaV4Visible ?? true)));
        WorkspaceDisplayProfiles? oldProfiles = document.Window.DisplayProfiles;
        // This is true if an fr profile already exists, any card exists, or the mode is not FR. It
        // only matters when no saved selection exists.
        bool regional = oldProfiles?.Find("fr") is not null
            || cards.Count > 0 || document.Window.DisplayMode != WorkspaceDisplayMode.FR;
        List<WorkspaceDisplayProfile> profiles = [];
        foreach (WorkspaceDisplayProfile profile in oldProfiles?.Profiles ?? [])
        {
            // Existing FR and US profiles have their cards replaced by the maps derived from the
            // items. Any other profile keeps its own cards, re-split by each placement's schema 4
            // visibility flag.
            profiles.Add(profile.Region switch
            {
                WorkspaceDisplayMode.FR => profile with { Cards = global.Item1, HiddenCards = global.Item2 },
                WorkspaceDisplayMode.US => profile with { Cards = alternative.Item1, HiddenCards = alternative.Item2 },
                _ => FromSchema4Cards(profile)
            });
        }
        if (profiles.All(profile => profile.Id != "default"))
        {
            // The default profile, placed first, copies the set for the current mode: US takes the
            // alternative set and any other mode takes the global set.
            var active = document.Window.DisplayMode == WorkspaceDisplayMode.US ? alternative : global;
            profiles.Insert(0, WorkspaceDisplayProfiles.CreateDefaultProfile() with
            { Cards = active.Item1, HiddenCards = active.Item2 });
        }
        if (profiles.All(profile => profile.Id != "fr")) profiles.Add(
            WorkspaceDisplayProfiles.CreateRegional(WorkspaceDisplayMode.FR) with
            { Cards = global.Item1, HiddenCards = global.Item2 });
        if (profiles.All(profile => profile.Id != "us")) profiles.Add(
            WorkspaceDisplayProfiles.CreateRegional(WorkspaceDisplayMode.US) with
            { Cards = alternative.Item1, HiddenCards = alternative.Item2 });
        // Each key moves a visible card into the hidden map of every profile that shows it;
        // profiles without that card are unchanged.
        foreach (string key in document.Window.HeatMap.SchemaV4HiddenQuoteKeys ?? [])
            profiles = profiles.Select(profile => HideEverywhere(profile, key)).ToList();

        // A selection saved under schema 4 wins over the computed one.
        string selection = oldProfiles?.SchemaV4Selection
            ?? (regional ? WorkspaceDisplayProfiles.IdForRegion(document.Window.DisplayMode) : "default");

        return document with
        {
            SchemaVersion = 5,
            SchemaV4Panels = null,
            Items = items.Select(item => item with
            {
                SchemaV4X = null, SchemaV4Y = null, SchemaV4ZIndex = null, SchemaV4Visible = null,
                SchemaV4AlternativeX = null, SchemaV4AlternativeY = null, SchemaV4AlternativeVisible = null
            }).ToList(),
            Window = document.Window with
            {
                DisplayProfiles = new WorkspaceDisplayProfiles { Profiles = profiles },
                DisplayProfileSelection = selection,
                HeatMap = document.Window.HeatMap with { SchemaV4HiddenQuoteKeys = null }
            }
        };
    }

    /// <summary>
    /// Panels with blank keys are dropped and their keys are trimmed. Only X and Y carry over, so
    /// Upgrade gives these cards Z-index 0 and visible.
    /// </summary>
    private static List<WorkspaceItemLayout> CardItems(WorkspaceLayoutDocument document)
    {
        if (document.Items.Count > 0) return document.Items;
        return document.SchemaV4Panels is { Count: > 0 } panels
            ? panels.Where(panel => !string.IsNullOrWhiteSpace(panel.InstrumentKey))
                .Select(panel => new WorkspaceItemLayout
                {
                    ItemId = WorkspaceLayouts.CardItemId(panel.InstrumentKey),
                    ReferenceKey = panel.InstrumentKey.Trim(),
                    SchemaV4X = panel.X,
                    SchemaV4Y = panel.Y
                }).ToList()
            : document.Items;
    }

    private static (Dictionary<string, CardPlacement> Cards,
        Dictionary<string, CardPlacement> Hidden) Split(
        IEnumerable<(string Key, CardPlacement Placement, bool Visible)> cards)
    {
        var visible = new Dictionary<string, CardPlacement>(StringComparer.OrdinalIgnoreCase);
        var hidden = new Dictionary<string, CardPlacement>(StringComparer.OrdinalIgnoreCase);
        foreach ((string key, CardPlacement placement, bool isVisible) in cards)
        {
            // Blank keys are skipped. TryAdd keeps the first placement per key, ignoring case, so
            // a later "ABC" after "abc" is discarded.
            if (!string.IsNullOrWhiteSpace(key)) (isVisible ? visible : hidden).TryAdd(key, placement);
        }
        return (visible, hidden);
    }

    private static WorkspaceDisplayProfile FromSchema4Cards(WorkspaceDisplayProfile profile)
    {
        // The visibility flag chooses the map and is then cleared from the stored placement.
        var converted = Split((profile.Cards ?? [])
            .Select(pair => (pair.Key, pair.Value with { SchemaV4Visible = null },
                pair.Value.SchemaV4Visible ?? true)));
        return profile with { Cards = converted.Cards, HiddenCards = converted.Hidden };
    }

    private static WorkspaceDisplayProfile HideEverywhere(WorkspaceDisplayProfile profile, string key)
    {
        if (!profile.Cards.TryGetValue(key, out CardPlacement placement)) return profile;
        // Copies are built instead of editing in place, because several profiles can hold the same
        // dictionaries, such as default and fr both holding the global maps.
        var cards = new Dictionary<string, CardPlacement>(profile.Cards, StringComparer.OrdinalIgnoreCase);
        cards.Remove(key);
        var hidden = new Dictionary<string, CardPlacement>(profile.HiddenCards, StringComparer.OrdinalIgnoreCase)
        { [key] = placement };
        return profile with { Cards = cards, HiddenCards = hidden };
    }
}
