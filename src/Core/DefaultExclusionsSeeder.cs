/*
 * Seeds weapon names into the gear list, lifts their sell exclusions, drops retired exclusions and
 * seeds default exclusions, each step guarded by a persisted ModConfig flag so it runs once.
 * TrySeed runs gear seeding first, so on a fresh config with the item list loaded, that step sets
 * WeaponExclusionsMigrated. TrySeed's own weapon loop then breaks at once and adds nothing before
 * marking the default exclusions as seeded.
 */
namespace SimpleSell.Core
{
    /// <summary>One-time seeding of the default sell exclusions and the gear list,
    /// run once the game's item list is loaded.</summary>
    internal static class DefaultExclusionsSeeder
    {
        /// <summary>
        /// Each entry pairs a resolver query with the name used when resolution does not give a
        /// usable match.
        /// </summary>
        private static readonly (string Query, string Fallback)[] DefaultWeapons =
        {
            ("kitchen knife", "Kitchen knife"),
            ("shotgun", "Shotgun"),
            ("ammo", "Ammo"),
        };

        private static readonly string[] NoLongerSeeded = { "Homemade flashbang" };

        internal static void TrySeed()
        {
            TrySeedGear();
            DropRetiredSeeds();
            // Retired seeds are dropped before this check, so they are removed even when
            // exclusions were already seeded.
            if (ModConfig.DefaultExclusionsSeeded.Value) return;

            var sor = StartOfRound.Instance;
            // With no item list loaded yet it returns without setting the flag, so a later call
            // retries.
            if (sor?.allItemsList?.itemsList == null || sor.allItemsList.itemsList.Count == 0) return;

            int added = 0;
            foreach (var (query, fallback) in DefaultWeapons)
            {
                // Once their exclusions were lifted, the gear list governs the weapons.
                if (ModConfig.WeaponExclusionsMigrated.Value) break;
                string name = ResolveName(query, fallback);
                if (ExclusionList.Add(name))
                {
                    added++;
                    Plugin.Logger?.LogInfo($"[DefaultExclusions] seeded \"{name}\" (query=\"{query}\").");
                }
                else
                {
                    Plugin.Logger?.LogInfo($"[DefaultExclusions] \"{name}\" already excluded.");
                }
            }
            // Set even when the loop broke early and added stayed at zero.
            ModConfig.DefaultExclusionsSeeded.Value = true;
            Plugin.Logger?.LogInfo($"[DefaultExclusions] seed complete — {added} new exclusion(s), {ExclusionList.Count} total.");
        }

        private static void DropRetiredSeeds()
        {
            if (ModConfig.RetiredSeedsDropped.Value) return;
            foreach (string name in NoLongerSeeded)
            {
                if (ExclusionList.Remove(name))
                    Plugin.Logger?.LogInfo($"[DefaultExclusions] \"{name}\" is no longer protected by default.");
            }
            ModConfig.RetiredSeedsDropped.Value = true;
        }

        private static void TrySeedGear()
        {
            if (ModConfig.GearSeeded.Value) return;

            var sor = StartOfRound.Instance;
            if (sor?.allItemsList?.itemsList == null || sor.allItemsList.itemsList.Count == 0) return;

            int added = 0;
            foreach (var (query, fallback) in DefaultWeapons)
            {
                if (GearList.Add(ResolveName(query, fallback))) added++;
            }
            ModConfig.GearSeeded.Value = true;
            Plugin.Logger?.LogInfo($"[GearSeed] seeded {added} weapon(s) into the gear list ({GearList.Count} total).");

            // Runs once, right after the first gear seeding, and removes the exclusions for the
            // same resolved names.
            if (ModConfig.WeaponExclusionsMigrated.Value) return;
            int lifted = 0;
            foreach (var (query, fallback) in DefaultWeapons)
            {
                if (ExclusionList.Remove(ResolveName(query, fallback))) lifted++;
            }
            ModConfig.WeaponExclusionsMigrated.Value = true;
            Plugin.Logger?.LogInfo($"[GearSeed] lifted {lifted} weapon sell-exclusion(s) — gear list governs them now.");
        }

        private static string ResolveName(string query, string fallback)
        {
            var result = ItemNameResolver.Resolve(query);
            // A Kind equal to its default value takes the resolved name; any other kind uses the
            // fallback.
            return result.Kind == default ? result.Name : fallback;
        }
    }
}
