/*
 * Makes a fixed list of food items buildable as pieces from the Feaster item's build table. After
 * ObjectDB.Awake runs, a postfix looks up the Feaster prefab and its PieceTable. Then, for each
 * entry in Defs, it finds the item prefab, puts that prefab's Piece in the named category, makes
 * placing it cost one of that same item, and adds the prefab to the table. Init must be called
 * with a Harmony instance, because that is where the patch gets applied.
 */
using HarmonyLib;
using PieceManager;
using UnityEngine;

namespace Magic_Supremacy
{
    internal static class ServingTrayFood
    {
        /// <summary>
        /// Pairs an item prefab name with the category name that is passed to
        /// PiecePrefabManager.GetCategory.
        /// </summary>
        private readonly struct Def
        {
            internal readonly string PrefabName;
            internal readonly string Category;

            internal Def(string prefabName, string category)
            {
                PrefabName = prefabName;
                Category = category;
            }
        }

        /// <summary>
        /// Each entry is handled on its own, so a name missing from ObjectDB skips only that entry
        /// and not the rest.
        /// </summary>
        private static readonly Def[] Defs =
        {
            new Def("FoodEitrBlackForestDessert_DO", "Food"),
            new Def("FoodEitrBlackForestDrink_DO", "Food"),
            new Def("FoodEitrSwampDessert_DO", "Food"),
            new Def("FoodEitrSwampDrink_DO", "Food"),
            new Def("FoodEitrMountainDessert_DO", "Food"),
            new Def("FoodEitrMountainDrink_DO", "Food"),
            new Def("FoodEitrPlainsDessert_DO", "Food"),
            new Def("FoodEitrPlainsDrink_DO", "Food"),
            new Def("FoodEitrBlackforestCookieRiko_DO", "Food"),
            new Def("FoodEitrSwampCookieRiko_DO", "Food"),
            new Def("FoodEitrMountainCookieRiko_DO", "Food"),
            new Def("FoodEitrPlainsCookieRiko_DO", "Food"),
            new Def("FoodEitrMistlandsCookieRiko_DO", "Food"),
            new Def("FoodEitrAshlandsCookieRiko_DO", "Food"),
            new Def("FoodEitrMoonCookieRiko_DO", "Food"),
            new Def("FoodEitrSunCookieRiko_DO", "Food")
        };

        internal static void Init(Harmony harmony)
        {
            // Applies only the nested patch class below, not every patch in the assembly.
            harmony.CreateClassProcessor(typeof(ObjectDBPatch)).Patch();
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDBPatch
        {
            private static void Postfix(ObjectDB __instance)
            {
                RegisterAll(__instance);
            }
        }

        private static void RegisterAll(ObjectDB objectDB)
        {
            if (objectDB == null) return;

            // Use the Feaster's PieceTable for the serving tray pieces
            GameObject feasterPrefab = objectDB.GetItemPrefab("Feaster");
            // Without the Feaster item there is no PieceTable to add to, so none of the foods get
            // registered.
            if (feasterPrefab == null)
            {
                Debug.LogWarning("[Magic Supremacy:ServingTrayFood] Feaster prefab not found.");
                return;
            }

            ItemDrop feasterItem = feasterPrefab.GetComponent<ItemDrop>();
            if (feasterItem == null)
            {
                Debug.LogError("[Magic Supremacy:ServingTrayFood] Feaster has no ItemDrop.");
                return;
            }

            PieceTable pieceTable = feasterItem.m_itemData.m_shared.m_buildPieces;
            if (pieceTable == null)
            {
                Debug.LogError("[Magic Supremacy:ServingTrayFood] Feaster has no PieceTable.");
                return;
            }

            foreach (Def def in Defs)
            {
                RegisterFood(objectDB, pieceTable, def);
            }
        }

        private static void RegisterFood(ObjectDB objectDB, PieceTable pieceTable, Def def)
        {
            GameObject prefab = objectDB.GetItemPrefab(def.PrefabName);
            // A missing prefab is logged as a warning and skipped, while missing components
            // further down are logged as errors.
            if (prefab == null)
            {
                Debug.LogWarning($"[Magic Supremacy:ServingTrayFood] Prefab '{def.PrefabName}' not found in ObjectDB.");
                return;
            }

            ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
            if (itemDrop == null)
            {
                Debug.LogError($"[Magic Supremacy:ServingTrayFood] Prefab '{def.PrefabName}' has no ItemDrop.");
                return;
            }

            // The prefab must already carry a Piece component; this code only reconfigures it and
            // never adds one.
            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null)
            {
                Debug.LogError($"[Magic Supremacy:ServingTrayFood] Prefab '{def.PrefabName}' has no Piece.");
                return;
            }

            // Expose it through the serving tray
            piece.m_category = PiecePrefabManager.GetCategory(def.Category);
            // This replaces any existing requirements, so placing the piece consumes exactly one
            // of the food item itself, and m_recover is set to true for that item.
            piece.m_resources = new[]
            {
                new Piece.Requirement
                {
                    m_resItem  = itemDrop,
                    m_amount   = 1,
                    m_recover  = true
                }
            };
            
            // The Contains check stops repeated ObjectDB.Awake runs from adding the same prefab
            // twice, while the category and requirement assignments above just overwrite
            // themselves with the same values.
            if (!pieceTable.m_pieces.Contains(prefab))
                pieceTable.m_pieces.Add(prefab);
        }
    }
}
