/*
 * Lets config toggles switch off groups of this mod's items and building pieces, and strips the
 * disabled ones from the game's data through Harmony patches. RegisterGroups binds one toggle per
 * group and stores a closure that reads it. IsItemDisabled and IsPieceDisabled evaluate those
 * closures together with plugin-presence rules on every lookup. Postfixes on ObjectDB.Awake and
 * CopyOtherDB drop disabled build pieces and recipes. Trader stock, creature drop lists and the
 * default loot of the listed Riko containers are filtered as the game produces them, so turning a
 * toggle back on only restores removed database entries once ObjectDB is built again.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Magic_Supremacy;

using Toggle = Magic_SupremacyPlugin.Toggle;

/// <summary>
/// Static registry of content groups and prefab rules, plus the Harmony patch classes that apply
/// them; all lookups use ordinal, case-sensitive name matching.
/// </summary>
internal static class ContentDisableSystem
{
    private const bool DebugLogging = false;

    /// <summary>
    /// Group ID to content group; the IDs are the "section/name" strings passed to RegisterGroup,
    /// and re-registering an ID replaces the earlier group.
    /// </summary>
    private static readonly Dictionary<string, ContentGroup> Groups = new(StringComparer.Ordinal);
    /// <summary>
    /// Plugin GUID to the item or piece prefab names that need that plugin; IsConditionallyDisabled
    /// treats a listed prefab as disabled while the GUID is absent from Chainloader.PluginInfos.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> ConditionalItems = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, HashSet<string>> ConditionalPieces = new(StringComparer.Ordinal);
    /// <summary>
    /// The reverse of the conditional rules: plugin GUID to prefab names that
    /// IsDisabledWhenModPresent treats as disabled while that plugin is loaded.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> DisabledWhenModPresentItems = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, HashSet<string>> DisabledWhenModPresentPieces = new(StringComparer.Ordinal);
    /// <summary>
    /// Container prefab names whose default loot FilterRikoContainerLoot filters; any other
    /// container is left untouched.
    /// </summary>
    private static readonly HashSet<string> RikoContainerPrefabs = new(StringComparer.Ordinal)
    {
        "EncounterCreatureRikoBlackforest_DO",
        "EncounterCreatureRikoSwamp_DO",
        "EncounterCreatureRikoMountain_DO",
        "EncounterCreatureRikoPlains_DO",
        "EncounterCreatureRikoMistlands_DO",
        "EncounterCreatureRikoAshlands_DO"
    };

    /// <summary>
    /// Stores a group whose items and pieces count as disabled whenever enabled() returns false;
    /// the delegate is kept and called on each lookup, not evaluated once here.
    /// </summary>
    internal static void RegisterGroup(string groupId, Func<bool> enabled, IEnumerable<string> items = null, IEnumerable<string> pieces = null)
    {
        // Null, empty and whitespace-only IDs are rejected with an ArgumentException, so no group
        // can be stored under a blank key.
        if (string.IsNullOrWhiteSpace(groupId))
        {
            throw new ArgumentException("Content group ID cannot be empty.", nameof(groupId));
        }

        // Indexer assignment, so a second registration with the same ID silently overwrites the
        // first rather than merging the prefab lists.
        Groups[groupId] = new ContentGroup(enabled, items, pieces);
    }

    /// <summary>
    /// Binds one On/Off entry per content group through the supplied bind delegate (section, key,
    /// default, description) and registers a group whose closure compares the entry's current value
    /// with Toggle.On.
    /// </summary>
    internal static void RegisterGroups(Func<string, string, Toggle, string, ConfigEntry<Toggle>> bind)
    {
        // Each closure captures its own ConfigEntry, so a later change to the entry's Value is
        // visible to the next disabled check without registering again.
        var enableTotemcaller = bind("Content - Armor", "Enable Totemcaller Set", Toggle.On, "Controls availability of this content group. Requires game restart.");
        // Group IDs repeat the config section and key name joined by "/"; these groups pass only
        // items, so their Pieces set is empty.
        RegisterGroup("Content - Armor/Totemcaller Set", () => enableTotemcaller.Value == Toggle.On, new[]
        {
            "ArmorTotemcallerChest_DO", "ArmorTotemcallerLegs_DO", "ArmorTotemcallerHelmet_DO", "ArmorTotemcallerCape_DO", "ArmorTotemcallerUtility_DO"
        });

        var enableMushroomcaller = bind("Content - Armor", "Enable Mushroomcaller Set", Toggle.On, "Controls availability of this content group. Requires game restart.");
        RegisterGroup("Content - Armor/Mushroomcaller Set", () => enableMushroomcaller.Value == Toggle.On, new[]
        {
            "ArmorMushroomcallerChest_DO", "ArmorMushroomcallerLegs_DO", "ArmorMushroomcallerHelmet_DO", "ArmorMushroomcallerCape_DO", "ArmorMushroomcallerTome_DO"
        });

        var enableDeathcaller = bind("Content - Armor", "Enable Deathcaller Set", Toggle.On, "Controls availability of this content group. Requires game restart.");
        RegisterGroup("Content - Armor/Deathcaller Set", () => enableDeathcaller.Value == Toggle.On, new[]
        {
            "ArmorDeathcallerChest_DO", "ArmorDeathcallerLegs_DO", "ArmorDeathcallerHelmet_DO", "ArmorDeathcallerCape_DO", "ArmorDeathcallerTome_DO"
        });

        var enableFrostcaller = bind("Content - Armor", "Enable Frostcaller Set", Toggle.On, "Controls availability of this content group. Requires game restart.");
        RegisterGroup("Content - Armor/Frostcaller Set", () => enableFrostcaller.Value == Toggle.On, new[]
        {
            "ArmorFrostcallerChest_DO", "ArmorFrostcallerLegs_DO", "ArmorFrostcallerHelmet_DO", "ArmorFrostcallerCape_DO", "ArmorFrostcallerTome_DO"
        });

        var enableFirecaller = bind("Content - Armor", "Enable Firecaller Set", Toggle.On, "Controls availability of this content group. Requires game restart.");
        RegisterGroup("Content - Armor/Firecaller Set", () => enableFirecaller.Value == Toggle.On, new[]
        {
            "ArmorFirecallerChest_DO", "ArmorFirecallerLegs_DO", "ArmorFirecallerHelmet_DO", "ArmorFirecallerCape_DO", "ArmorFirecallerTome_DO"
        });

        var enableStonecaller = bind("Content - Armor", "Enable Stonecaller Set", Toggle.On, "Controls availability of this content group. Requires game restart.");
        RegisterGroup("Content - Armor/Stonecaller Set", () => enableStonecaller.Value == Toggle.On, new[]
        {
            "ArmorStonecallerChest_DO", "ArmorStonecallerLegs_DO", "ArmorStonecallerHelmet_DO", "ArmorStonecallerCape_DO", "ArmorStonecallerTome_DO"
        });

        var enableWindcaller = bind("Content - Armor", "Enable Windcaller Set", Toggle.On, "Controls availability of this content group. Requires game restart.");
        RegisterGroup("Content - Armor/Windcaller Set", () => enableWindcaller.Value == Toggle.On, new[]
        {
            "ArmorWindcallerChest_DO", "ArmorWindcallerLegs_DO", "ArmorWindcallerHelmet_DO", "ArmorWindcallerCape_DO", "ArmorWindcallerUtility_DO"
        });

        var enableLightcaller = bind("Content - Armor", "Enable Lightcaller Set", Toggle.On, "Controls availability of this content group. Requires game restart.");
        RegisterGroup("Content - Armor/Lightcaller Set", () => enableLightcaller.Value == Toggle.On, new[]
        {
            "ArmorLightcallerChest_DO", "ArmorLightcallerLegs_DO", "ArmorLightcallerHelmet_DO", "ArmorLightcallerCape_DO", "ArmorLightcallerTome_DO"
        });

        var enableStormcaller = bind("Content - Armor", "Enable Stormcaller Set", Toggle.On, "Controls availability of this content group. Requires game restart.");
        RegisterGroup("Content - Armor/Stormcaller Set", () => enableStormcaller.Value == Toggle.On, new[]
        {
            "ArmorStormcallerChest_DO", "ArmorStormcallerLegs_DO", "ArmorStormcallerHelmet_DO", "ArmorStormcallerCape_DO", "ArmorStormcallerTome_DO"
        });

        var enableBloodcaller = bind("Content - Armor", "Enable Bloodcaller Set", Toggle.On, "Controls availability of this content group. Requires game restart.");
        RegisterGroup("Content - Armor/Bloodcaller Set", () => enableBloodcaller.Value == Toggle.On, new[]
        {
            "ArmorBloodcallerChest_DO", "ArmorBloodcallerLegs_DO", "ArmorBloodcallerHelmet_DO", "ArmorBloodcallerCape_DO", "ArmorBloodcallerTrinket_DO"
        });

        var enableMushroomBranch = bind("Content - Weapons", "Enable Mushroom Branch", Toggle.On, "Controls availability of this content group. Requires game restart.");
        RegisterGroup("Content - Weapons/Mushroom Branch", () => enableMushroomBranch.Value == Toggle.On, new[]
        {
            "StaffMushroomcallerMushroom_DO"
        });

        var enableTotemaku = bind("Content - Weapons", "Enable Totemaku", Toggle.On, "Controls availability of this content group. Requires game restart.");
        RegisterGroup("Content - Weapons/Totemaku", () => enableTotemaku.Value == Toggle.On, new[]
        {
            "StaffTotemcallerTotem_DO"
        });

        var enableTotemicBoomerang = bind("Content - Weapons", "Enable Totemic Boomerang", Toggle.On, "Controls availability of this content group. Requires game restart.");
        RegisterGroup("Content - Weapons/Totemic Boomerang", () => enableTotemicBoomerang.Value == Toggle.On, new[]
        {
            "StaffTotemcallerBoomerang_DO"
        });

        var enableGraveblight = bind("Content - Weapons", "Enable Graveblight", Toggle.On, "Controls availability of this content group. Requires game restart.");
        RegisterGroup("Content - Weapons/Graveblight", () => enableGraveblight.Value == Toggle.On, new[]
        {
            "StaffDeathcallerBlaster_DO"
        });

        var enableFrostspike = bind("Content - Weapons", "Enable Frostspike", Toggle.On, "Controls availability of this content group. Requires game restart.");
        RegisterGroup("Content - Weapons/Frostspike", () => enableFrostspike.Value == Toggle.On, new[]
        {
            "StaffFrostcallerShotgun_DO"
        });

        var enableCrystaldraw = bind("Content - Weapons", "Enable Crystaldraw", Toggle.On, "Controls availability of this content group. Requires game restart.");
        RegisterGroup("Content - Weapons/Crystaldraw", () => enableCrystaldraw.Value == Toggle.On, new[]
        {
            "BowFrostcallerIce_DO"
        });

        var enableIncinerator = bind("Content - Weapons", "Enable Incinerator", Toggle.On, "Controls availability of this content group. Requires game restart.");
        RegisterGroup("Content - Weapons/Incinerator", () => enableIncinerator.Value == Toggle.On, new[]
        {
            "StaffFirecallerBlaster_DO"
        });

        var enableOrbitOfEmbers = bind("Content - Weapons", "Enable Orbit of Embers", Toggle.On, "Controls availability of this content group. Requires game restart.");
        RegisterGroup("Content - Weapons/Orbit of Embers", () => enableOrbitOfEmbers.Value == Toggle.On, new[]
        {
            "StaffFirecallerRing_DO"
        });

        var enablePrimeMonolith = bind("Content - Weapons", "Enable Prime Monolith", Toggle.On, "Controls availability of this content group. Requires game restart.");
        RegisterGroup("Content - Weapons/Prime Monolith", () => enablePrimeMonolith.Value == Toggle.On, new[]
        {
            "StaffStonecallerBurst_DO"
        });

        var enableCandleOfVitalLight = bind("Content - Weapons", "Enable Candle of Vital Light", Toggle.On, "Controls availability of this content group. Requires game restart.");
        RegisterGroup("Content - Weapons/Candle of Vital Light", () => enableCandleOfVitalLight.Value == Toggle.On, new[]
        {
            "StaffLightcallerHeal_DO"
        });

        var enableLuminaris = bind("Content - Weapons", "Enable Luminaris", Toggle.On, "Controls availability of this content group. Requires game restart.");
        RegisterGroup("Content - Weapons/Luminaris", () => enableLuminaris.Value == Toggle.On, new[]
        {
            "StaffLightcallerSphere_DO"
        });

        var enableSpringbloomParasol = bind("Content - Weapons", "Enable Springbloom Parasol", Toggle.On, "Controls availability of this content group. Requires game restart.");
        RegisterGroup("Content - Weapons/Springbloom Parasol", () => enableSpringbloomParasol.Value == Toggle.On, new[]
        {
            "StaffWindcallerBuff_DO"
        });

        var enableThundersurge = bind("Content - Weapons", "Enable Thundersurge", Toggle.On, "Controls availability of this content group. Requires game restart.");
        RegisterGroup("Content - Weapons/Thundersurge", () => enableThundersurge.Value == Toggle.On, new[]
        {
            "StaffStormcallerShocker_DO"
        });

        var enableTempestEye = bind("Content - Weapons", "Enable Tempest Eye", Toggle.On, "Controls availability of this content group. Requires game restart.");
        RegisterGroup("Content - Weapons/Tempest Eye", () => enableTempestEye.Value == Toggle.On, new[]
        {
            "StaffStormcallerSphere_DO"
        });

        var enableSanguineConcord = bind("Content - Weapons", "Enable Sanguine Concord", Toggle.On, "Controls availability of this content group. Requires game restart.");
        RegisterGroup("Content - Weapons/Sanguine Concord", () => enableSanguineConcord.Value == Toggle.On, new[]
        {
            "StaffBloodcallerHeal_DO"
        });

        var enableBloodRequiem = bind("Content - Weapons", "Enable Blood Requiem", Toggle.On, "Controls availability of this content group. Requires game restart.");
        RegisterGroup("Content - Weapons/Blood Requiem", () => enableBloodRequiem.Value == Toggle.On, new[]
        {
            "StaffBloodcallerShotgun_DO"
        });

        // Building groups pass their prefabs through the named pieces argument, so they are
        // matched by IsPieceDisabled against build tables and never by the item checks.
        var enableMagicWeaver = bind("Content - Building", "Enable Magic Weaver", Toggle.On, "Controls availability of this content group. Requires game restart.");
        RegisterGroup("Content - Building/Magic Weaver", () => enableMagicWeaver.Value == Toggle.On, pieces: new[]
        {
            "MagicWeaver_DO"
        });

        var enableEssenceCauldron = bind("Content - Building", "Enable Essence Cauldron", Toggle.On, "Controls availability of this content group. Requires game restart.");
        RegisterGroup("Content - Building/Essence Cauldron", () => enableEssenceCauldron.Value == Toggle.On, pieces: new[]
        {
            "EssenceCauldron_DO"
        });

        var enableMagicWeaverExtensions = bind("Content - Building", "Enable Magic Weaver Extensions", Toggle.On, "Controls availability of this content group. Requires game restart.");
        RegisterGroup("Content - Building/Magic Weaver Extensions", () => enableMagicWeaverExtensions.Value == Toggle.On, pieces: new[]
        {
            "MagicWeaverExt1_DO", "MagicWeaverExt2_DO", "MagicWeaverExt3_DO"
        });

        // The six inspiration trinkets share a single toggle, so switching it off disables every
        // biome variant at once.
        var enableInspirationGear = bind("Content - Inspiration", "Enable Inspiration Gear", Toggle.On, "Controls availability of this content group. Requires game restart.");
        RegisterGroup("Content - Inspiration/Inspiration Gear", () => enableInspirationGear.Value == Toggle.On, new[]
        {
            "ArmorInspirationTrinketBlackforest_DO",
            "ArmorInspirationTrinketSwamp_DO",
            "ArmorInspirationTrinketMountain_DO",
            "ArmorInspirationTrinketPlains_DO",
            "ArmorInspirationTrinketMistlands_DO",
            "ArmorInspirationTrinketAshlands_DO"
        });

        var enableFood = bind("Content - Consumables", "Enable Food", Toggle.On, "Controls availability of this content group. Requires game restart.");
        RegisterGroup("Content - Consumables/Food", () => enableFood.Value == Toggle.On, new[]
        {
            "FoodEitrBlackForestDessert_DO",
            "FoodEitrBlackForestDrink_DO",
            "FoodEitrSwampDessert_DO",
            "FoodEitrSwampDrink_DO",
            "FoodEitrMountainDessert_DO",
            "FoodEitrMountainDrink_DO",
            "FoodEitrPlainsDessert_DO",
            "FoodEitrPlainsDrink_DO"
        });

        var enablePotions = bind("Content - Consumables", "Enable Potions", Toggle.On, "Controls availability of this content group. Requires game restart.");
        RegisterGroup("Content - Consumables/Potions", () => enablePotions.Value == Toggle.On, new[]
        {
            "PotionEitrBlackForest_DO",
            "PotionEitrSwamp_DO",
            "PotionEitrMountain_DO",
            "PotionEitrPlains_DO"
        });

        var enableRikoCookies = bind("Content - Consumables", "Enable Riko Cookies", Toggle.On, "Controls availability of this content group. Requires game restart.");
        RegisterGroup("Content - Consumables/Riko Cookies", () => enableRikoCookies.Value == Toggle.On, new[]
        {
            "FoodEitrBlackforestCookieRiko_DO",
            "FoodEitrSwampCookieRiko_DO",
            "FoodEitrMountainCookieRiko_DO",
            "FoodEitrPlainsCookieRiko_DO",
            "FoodEitrMistlandsCookieRiko_DO",
            "FoodEitrAshlandsCookieRiko_DO",
            "FoodEitrMoonCookieRiko_DO",
            "FoodEitrSunCookieRiko_DO"
        });

        var enableSpirits = bind("Content - Resources", "Enable Spirits", Toggle.On, "Controls availability of this content group. Requires game restart.");
        RegisterGroup("Content - Resources/Spirits", () => enableSpirits.Value == Toggle.On, new[]
        {
            "SpiritTotem_DO",
            "SpiritMushroom_DO",
            "SpiritDeath_DO",
            "SpiritFrost_DO",
            "SpiritFire_DO",
            "SpiritStone_DO",
            "SpiritWind_DO",
            "SpiritLight_DO",
            "SpiritStorm_DO",
            "SpiritBlood_DO"
        });

        var enableCoreItems = bind("Content - Resources", "Enable Core Items", Toggle.On, "Controls availability of this content group. Requires game restart.");
        RegisterGroup("Content - Resources/Core Items", () => enableCoreItems.Value == Toggle.On, new[]
        {
            "DimEitr_DO",
            "DimEitrRemnant_DO",
            "CrystalRoseheart_DO",
            "PageArcane_DO",
            "SpoonMouse_DO"
        });
    }

    /// <summary>
    /// Decides whether an item prefab name is disabled: true if any switched-off group lists it,
    /// otherwise the plugin-based rules decide. For example, with the Totemcaller toggle Off,
    /// "ArmorTotemcallerChest_DO" returns true from the group loop.
    /// </summary>
    private static bool IsItemDisabled(string prefabName)
    {
        // Null or empty names are never treated as disabled, so entries without a resolvable name
        // are kept by every filter.
        if (string.IsNullOrEmpty(prefabName))
        {
            return false;
        }

        // A prefab listed in several groups is disabled as soon as one of them is off; Enabled()
        // is called first, so each group's toggle is read until a match is found.
        foreach (var group in Groups.Values)
        {
            if (!group.Enabled() && group.Items.Contains(prefabName))
            {
                return true;
            }
        }

        // Group toggles are checked before the plugin rules; either a missing required plugin or a
        // present conflicting one is enough to disable the item.
        return IsConditionallyDisabled(prefabName, ConditionalItems) || IsDisabledWhenModPresent(prefabName, DisabledWhenModPresentItems);
    }

    /// <summary>
    /// Piece counterpart of IsItemDisabled with the same order of checks, matching against each
    /// group's Pieces set and the piece rule tables instead.
    /// </summary>
    private static bool IsPieceDisabled(string prefabName)
    {
        if (string.IsNullOrEmpty(prefabName))
        {
            return false;
        }

        foreach (var group in Groups.Values)
        {
            if (!group.Enabled() && group.Pieces.Contains(prefabName))
            {
                return true;
            }
        }

        return IsConditionallyDisabled(prefabName, ConditionalPieces) || IsDisabledWhenModPresent(prefabName, DisabledWhenModPresentPieces);
    }

    /// <summary>
    /// Returns true when some rule lists the prefab and its key plugin GUID is not loaded; for
    /// example, a rule "X" mapped to {"A"} disables "A" whenever X is absent.
    /// </summary>
    private static bool IsConditionallyDisabled(string prefabName, Dictionary<string, HashSet<string>> rules)
    {
        foreach (var rule in rules)
        {
            // Chainloader.PluginInfos is keyed by plugin GUID, so rule keys must be GUIDs rather
            // than display names.
            if (rule.Value.Contains(prefabName) && !Chainloader.PluginInfos.ContainsKey(rule.Key))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Mirror of IsConditionallyDisabled: true when some rule lists the prefab and its key plugin
    /// GUID is loaded.
    /// </summary>
    private static bool IsDisabledWhenModPresent(string prefabName, Dictionary<string, HashSet<string>> rules)
    {
        foreach (var rule in rules)
        {
            if (rule.Value.Contains(prefabName) && Chainloader.PluginInfos.ContainsKey(rule.Key))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Entry point for both ObjectDB postfixes; a null database is ignored.
    /// </summary>
    private static void ApplyObjectDBRestrictions(ObjectDB db)
    {
        if (db == null)
        {
            return;
        }

        // Pieces are removed from build tables and recipes from the recipe list; the two steps
        // touch separate lists, so neither depends on the other's result.
        ApplyPieceRestrictions(db);
        ApplyRecipeRestrictions(db);
    }

    /// <summary>
    /// Build tables are not stored on ObjectDB directly, so they are gathered from the
    /// m_buildPieces of every item that has one, then disabled piece prefabs are removed from each
    /// table.
    /// </summary>
    private static void ApplyPieceRestrictions(ObjectDB db)
    {
        // A set, so a table shared by several tool items is filtered once and its removals are
        // counted once.
        var tables = new HashSet<PieceTable>();

        foreach (var itemPrefab in db.m_items)
        {
            if (itemPrefab == null)
            {
                continue;
            }

            // Items without an ItemDrop or shared data cannot carry a build table and are skipped.
            var itemDrop = itemPrefab.GetComponent<ItemDrop>();
            if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null)
            {
                continue;
            }

            var table = itemDrop.m_itemData.m_shared.m_buildPieces;
            if (table != null)
            {
                tables.Add(table);
            }
        }

        var removed = 0;
        // Sums the entries removed across all distinct tables.
        foreach (var table in tables)
        {
            // Null slots in a table are kept; only non-null prefabs whose prefab name is disabled
            // are removed.
            removed += table.m_pieces.RemoveAll(prefab => prefab != null && IsPieceDisabled(Utils.GetPrefabName(prefab)));
        }

        Log($"Removed {removed} disabled piece entries");
    }

    /// <summary>
    /// Removes every recipe whose output item is disabled, so it can no longer be crafted; the item
    /// prefab itself stays in db.m_items.
    /// </summary>
    private static void ApplyRecipeRestrictions(ObjectDB db)
    {
        // Recipes with no output item are kept; the name passed to IsItemDisabled comes from the
        // output item's GameObject.
        var removed = db.m_recipes.RemoveAll(recipe => recipe != null && recipe.m_item != null && IsItemDisabled(Utils.GetPrefabName(recipe.m_item.gameObject)));
        Log($"Removed {removed} disabled recipes");
    }

    /// <summary>
    /// Removes disabled items from a trader's stock list in place; a null list is left as is.
    /// </summary>
    private static void FilterTraderItems(List<Trader.TradeItem> items)
    {
        if (items == null)
        {
            return;
        }

        // Entries with no prefab are kept, because IsItemDisabled needs a name to match.
        items.RemoveAll(entry => entry != null && entry.m_prefab != null && IsItemDisabled(Utils.GetPrefabName(entry.m_prefab.gameObject)));
    }

    /// <summary>
    /// Removes disabled items from a generated creature drop list of prefab and count pairs; a
    /// matching entry goes whole, whatever its count.
    /// </summary>
    private static void FilterCharacterDrops(List<KeyValuePair<GameObject, int>> drops)
    {
        if (drops == null)
        {
            return;
        }

        // Entries with a null prefab key are kept.
        drops.RemoveAll(entry => entry.Key != null && IsItemDisabled(Utils.GetPrefabName(entry.Key)));
    }

    /// <summary>
    /// Removes disabled items from the default loot table of the listed Riko containers before the
    /// container fills itself from it.
    /// </summary>
    private static void FilterRikoContainerLoot(Container container)
    {
        // Runs only on the server; clients and menus without ZNet return early.
        if (container == null || ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return;
        }

        var netView = container.GetComponent<ZNetView>();
        // Only the owner of a valid network object filters, so the loot table is changed only by
        // the peer that owns the container.
        if (netView == null || !netView.IsValid() || !netView.IsOwner())
        {
            return;
        }

        // The name is reduced to its prefab name before the set lookup, so instance names match
        // the entries in RikoContainerPrefabs.
        var prefabName = Utils.GetPrefabName(netView.gameObject.name);
        if (!RikoContainerPrefabs.Contains(prefabName))
        {
            return;
        }

        // Containers with no default drop table, or one with a null drop list, have nothing to
        // filter.
        var defaultItems = container.m_defaultItems;
        if (defaultItems?.m_drops == null)
        {
            return;
        }

        // Drops with a null item are kept; only drops whose prefab name is disabled are removed
        // from the table itself.
        var removed = defaultItems.m_drops.RemoveAll(drop => drop.m_item != null && IsItemDisabled(Utils.GetPrefabName(drop.m_item)));
        if (removed > 0)
        {
            Log($"Filtered {removed} disabled Riko loot entries from {prefabName}");
        }
    }

    private static void Log(string message)
    {
        if (!DebugLogging)
        {
            return;
        }
    }

    /// <summary>
    /// Postfix on ObjectDB.Awake; HarmonyAfter puts it after the named PieceManager and ItemManager
    /// patches on the same method when those are present, so their items and pieces are already in
    /// the database.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    [HarmonyAfter("org.bepinex.helpers.PieceManager", "org.bepinex.helpers.ItemManager")]
    private static class ObjectDBAwakePatch
    {
        private static void Postfix(ObjectDB __instance)
        {
            ApplyObjectDBRestrictions(__instance);
        }
    }

    /// <summary>
    /// Same restrictions after CopyOtherDB, so entries that the copy brings into the database are
    /// filtered again.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    [HarmonyAfter("org.bepinex.helpers.PieceManager", "org.bepinex.helpers.ItemManager")]
    private static class ObjectDBCopyOtherDBPatch
    {
        private static void Postfix(ObjectDB __instance)
        {
            ApplyObjectDBRestrictions(__instance);
        }
    }

    /// <summary>
    /// Filters the stock list that Trader.GetAvailableItems returns, before the caller uses it.
    /// </summary>
    [HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
    private static class TraderGetAvailableItemsPatch
    {
        /// <summary>
        /// The result list is modified in place rather than replaced.
        /// </summary>
        private static void Postfix(ref List<Trader.TradeItem> __result)
        {
            FilterTraderItems(__result);
        }
    }

    /// <summary>
    /// Filters the list from CharacterDrop.GenerateDropList before the caller uses it.
    /// </summary>
    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    private static class CharacterDropGenerateDropListPatch
    {
        /// <summary>
        /// The list is modified in place, so callers see it without the disabled prefabs.
        /// </summary>
        private static void Postfix(ref List<KeyValuePair<GameObject, int>> __result)
        {
            FilterCharacterDrops(__result);
        }
    }

    /// <summary>
    /// Prefix on the private Container method AddDefaultItems, targeted by name, so the loot table
    /// is filtered before default items are added.
    /// </summary>
    [HarmonyPatch(typeof(Container), "AddDefaultItems")]
    private static class RikoContainerAddDefaultItemsPatch
    {
        /// <summary>
        /// Priority.Last runs this after other prefixes on the method, so it sees any loot those
        /// prefixes put into the table.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(Container __instance)
        {
            FilterRikoContainerLoot(__instance);
        }
    }

    /// <summary>
    /// One registered group: a toggle delegate and the item and piece prefab names it controls.
    /// </summary>
    private sealed class ContentGroup
    {
        internal readonly Func<bool> Enabled;
        internal readonly HashSet<string> Items;
        internal readonly HashSet<string> Pieces;

        internal ContentGroup(Func<bool> enabled, IEnumerable<string> items, IEnumerable<string> pieces)
        {
            // A null delegate makes the group always enabled, so its prefabs are never disabled
            // through groups.
            Enabled = enabled ?? (() => true);
            // Null name lists become empty sets, so lookups never have to check for null;
            // duplicate names collapse into one entry.
            Items = new HashSet<string>(items ?? Array.Empty<string>(), StringComparer.Ordinal);
            Pieces = new HashSet<string>(pieces ?? Array.Empty<string>(), StringComparer.Ordinal);
        }
    }
}
