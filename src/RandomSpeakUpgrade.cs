/*
 * Replaces RandomSpeak.Speak for the Riko encounter prefabs listed in PrefabConfigs, and other
 * creatures run the vanilla method. For a listed prefab, the prefix repeats the vanilla gating
 * checks (chance roll, local player, distance, item stand, time of day). It then picks a line
 * using state stored on the creature's ZDO. The first line spoken is a one-time greeting. After
 * that, lines come from a shuffled cycle of the biome's pool plus the general pool, and no line
 * repeats until the cycle is used up. The chosen localization token is shown through the same
 * effects and Chat.SetNpcText call that vanilla uses.
 */
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(RandomSpeak), "Speak")]
public static class RandomSpeakUpgrade
{
    /// <summary>
    /// These ZDO keys hold per-creature speech state across sessions and clients: whether the
    /// greeting was said, the current comma-separated cycle, and the next position in it.
    /// </summary>
    private const string ZdoGreetingKey   = "riko_greeted";
    private const string ZdoCycleKey      = "riko_cycle";
    private const string ZdoCycleIndexKey = "riko_cycle_index";

    // General pool is always shared
    private static readonly WeightedText[] GeneralTexts =
    {
        new WeightedText("$encounter_riko_general_text_1_DO",  0.05f),
        new WeightedText("$encounter_riko_general_text_2_DO",  0.05f),
        new WeightedText("$encounter_riko_general_text_3_DO",  0.05f),
        new WeightedText("$encounter_riko_general_text_4_DO",  0.05f),
        new WeightedText("$encounter_riko_general_text_5_DO",  0.05f),
        new WeightedText("$encounter_riko_general_text_6_DO",  0.05f),
        new WeightedText("$encounter_riko_general_text_7_DO",  0.05f),
        new WeightedText("$encounter_riko_general_text_8_DO",  0.05f),
        new WeightedText("$encounter_riko_general_text_9_DO",  0.05f),
        new WeightedText("$encounter_riko_general_text_10_DO", 0.05f),
        new WeightedText("$encounter_riko_general_text_11_DO", 0.05f),
        new WeightedText("$encounter_riko_general_text_12_DO", 0.05f),
    };

    // Per-biome local pools; index 0 is the META greeting (first speech)
    private static readonly WeightedText[] BlackforestLocalTexts =
    {
        new WeightedText("$encounter_riko_blackforest_text_1_DO", 1.0f),
        new WeightedText("$encounter_riko_blackforest_text_2_DO", 0.8f),
        new WeightedText("$encounter_riko_blackforest_text_3_DO", 0.8f),
        new WeightedText("$encounter_riko_blackforest_text_4_DO", 0.8f),
        new WeightedText("$encounter_riko_blackforest_text_5_DO", 0.8f),
    };

    private static readonly WeightedText[] SwampLocalTexts =
    {
        new WeightedText("$encounter_riko_swamp_text_1_DO", 1.0f),
        new WeightedText("$encounter_riko_swamp_text_2_DO", 0.8f),
        new WeightedText("$encounter_riko_swamp_text_3_DO", 0.8f),
        new WeightedText("$encounter_riko_swamp_text_4_DO", 0.8f),
        new WeightedText("$encounter_riko_swamp_text_5_DO", 0.8f),
    };

    private static readonly WeightedText[] MountainLocalTexts =
    {
        new WeightedText("$encounter_riko_mountain_text_1_DO", 1.0f),
        new WeightedText("$encounter_riko_mountain_text_2_DO", 0.8f),
        new WeightedText("$encounter_riko_mountain_text_3_DO", 0.8f),
        new WeightedText("$encounter_riko_mountain_text_4_DO", 0.8f),
        new WeightedText("$encounter_riko_mountain_text_5_DO", 0.8f),
    };

    private static readonly WeightedText[] PlainsLocalTexts =
    {
        new WeightedText("$encounter_riko_plains_text_1_DO", 1.0f),
        new WeightedText("$encounter_riko_plains_text_2_DO", 0.8f),
        new WeightedText("$encounter_riko_plains_text_3_DO", 0.8f),
        new WeightedText("$encounter_riko_plains_text_4_DO", 0.8f),
        new WeightedText("$encounter_riko_plains_text_5_DO", 0.8f),
    };

    private static readonly WeightedText[] MistlandsLocalTexts =
    {
        new WeightedText("$encounter_riko_mistlands_text_1_DO", 1.0f),
        new WeightedText("$encounter_riko_mistlands_text_2_DO", 0.8f),
        new WeightedText("$encounter_riko_mistlands_text_3_DO", 0.8f),
        new WeightedText("$encounter_riko_mistlands_text_4_DO", 0.8f),
        new WeightedText("$encounter_riko_mistlands_text_5_DO", 0.8f),
    };

    private static readonly WeightedText[] AshlandsLocalTexts =
    {
        new WeightedText("$encounter_riko_ashlands_text_1_DO", 1.0f),
        new WeightedText("$encounter_riko_ashlands_text_2_DO", 0.8f),
        new WeightedText("$encounter_riko_ashlands_text_3_DO", 0.8f),
        new WeightedText("$encounter_riko_ashlands_text_4_DO", 0.8f),
        new WeightedText("$encounter_riko_ashlands_text_5_DO", 0.8f),
    };

    /// <summary>
    /// A localization token with its relative weight in the draw order of BuildNewCycle.
    /// </summary>
    private struct WeightedText
    {
        public string text;
        public float weight;
        public WeightedText(string text, float weight)
        {
            this.text = text;
            this.weight = weight;
        }
    }

    // Per-prefab configs
    private class RikoPrefabConfig
    {
        public bool   useGreeting;
        public bool   useGeneral;
        /// <summary>
        /// Must hold at least one entry, because the greeting reads index 0 without a length check.
        /// </summary>
        public WeightedText[] localTexts;   // index 0 = greeting (first only); rest = biome pool
    }

    /// <summary>
    /// Keys are compared with the name from Utils.GetPrefabName, so they must be bare prefab names.
    /// </summary>
    private static readonly Dictionary<string, RikoPrefabConfig> PrefabConfigs = new Dictionary<string, RikoPrefabConfig>
    {
        {
            "EncounterCreatureRikoBlackforest_DO",
            new RikoPrefabConfig
            {
                useGreeting = true,
                useGeneral  = true,
                localTexts  = BlackforestLocalTexts,
            }
        },
        {
            "EncounterCreatureRikoSwamp_DO",
            new RikoPrefabConfig
            {
                useGreeting = true,
                useGeneral  = true,
                localTexts  = SwampLocalTexts,
            }
        },
        {
            "EncounterCreatureRikoMountain_DO",
            new RikoPrefabConfig
            {
                useGreeting = true,
                useGeneral  = true,
                localTexts  = MountainLocalTexts,
            }
        },
        {
            "EncounterCreatureRikoPlains_DO",
            new RikoPrefabConfig
            {
                useGreeting = true,
                useGeneral  = true,
                localTexts  = PlainsLocalTexts,
            }
        },
        {
            "EncounterCreatureRikoMistlands_DO",
            new RikoPrefabConfig
            {
                useGreeting = true,
                useGeneral  = true,
                localTexts  = MistlandsLocalTexts,
            }
        },
        {
            "EncounterCreatureRikoAshlands_DO",
            new RikoPrefabConfig
            {
                useGreeting = true,
                useGeneral  = true,
                localTexts  = AshlandsLocalTexts,
            }
        },
    };

    // Replaces vanilla Speak() only for Riko prefabs listed above.
    // All other creatures keep vanilla behaviour.
    private static bool Prefix(RandomSpeak __instance)
    {
        // Make sure repeating Speak() is running (same as vanilla)
        if (!__instance.IsInvoking())
        {
            // The repeating schedule is started before the prefab lookup, so it is in place for
            // every creature that reaches this prefix, listed or not.
            __instance.InvokeRepeating("Speak", Random.Range(0f, __instance.m_interval), __instance.m_interval);
        }

        var prefabName = Utils.GetPrefabName(__instance.gameObject);

        if (!PrefabConfigs.TryGetValue(prefabName, out var config))
        {
            // Not one of our special Riko prefabs → let vanilla code run
            return true;
        }

        // ==== Logic copied from vanilla RandomSpeak.Speak, adapted ====

        // 1) roll chance
        if (Random.value > __instance.m_chance)
        {
            // Returning false skips the vanilla Speak; for listed prefabs this prefix does all the
            // work, including deciding to stay silent.
            return false;
        }

        // 2) check player exists
        if (Player.m_localPlayer == null)
        {
            return false;
        }

        // 3) distance check
        if (Vector3.Distance(__instance.transform.position, Player.m_localPlayer.transform.position)
            > __instance.m_triggerDistance)
        {
            return false;
        }

        // 4) item stand check
        if (__instance.m_onlyOnItemStand &&
            !__instance.gameObject.GetComponentInParent<ItemStand>())
        {
            return false;
        }

        // 5) time-of-day check
        float dayFraction = EnvMan.instance.GetDayFraction();
        // The current day fraction is passed into the IsTimeAllowed helper.
        if (!IsTimeAllowed(__instance, dayFraction))
        {
            return false;
        }

        // 6) build text
        var nview = __instance.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid())
        {
            return false;
        }

        var zdo  = nview.GetZDO();
        string text;

        // The greeting flag is only set once every check above has passed, so a creature out of
        // range does not use up its greeting.
        bool firstSpeech = config.useGreeting && !zdo.GetBool(ZdoGreetingKey, false);

        if (firstSpeech)
        {
            // First-time greeting
            zdo.Set(ZdoGreetingKey, true);
            // The greeting skips the cycle entirely and does not advance the stored cycle index.
            text = config.localTexts[0].text;
        }
        else
        {
            text = GetNextFromCycle(zdo, config);
            if (string.IsNullOrEmpty(text))
            {
                // An empty resolved token means nothing is spoken on this call.
                return false;
            }
        }

        // 7) vanilla-style output: effects + chat
        __instance.m_speakEffects.Create(
            __instance.transform.position,
            __instance.transform.rotation,
            null,
            1f
        );

        Chat.instance.SetNpcText(
            __instance.gameObject,
            __instance.m_offset,
            __instance.m_cullDistance,
            __instance.m_ttl,
            __instance.m_topic,
            text,
            __instance.m_useLargeDialog
        );

        return false;
    }

    // ===== Cycle logic: no repeats until everything is shown =====

    private static string GetNextFromCycle(ZDO zdo, RikoPrefabConfig config)
    {
        // Both values come from the ZDO, so the cycle position persists per creature and is shared
        // through the network object.
        string cycle = zdo.GetString(ZdoCycleKey, "");
        int    idx   = zdo.GetInt(   ZdoCycleIndexKey, 0);

        if (string.IsNullOrEmpty(cycle))
        {
            cycle = BuildNewCycle(config);
            idx   = 0;
        }

        string[] tokens = cycle.Split(',');

        // Once every entry in the cycle has been used, a fresh shuffled cycle replaces it. With
        // four biome lines and twelve general lines, a cycle holds 16 entries.
        if (idx >= tokens.Length)
        {
            cycle = BuildNewCycle(config);
            idx   = 0;
            tokens = cycle.Split(',');
        }

        // Each token is an encoded pool index: 1–4 for biome lines, 100–111 for general lines. For
        // the cycle "3,104,2", index 1 parses to 104.
        int    globalIndex = int.Parse(tokens[idx]);

        // The index is advanced and the cycle is written back on every call, so a newly built
        // cycle is saved as soon as its first entry is used.
        zdo.Set(ZdoCycleIndexKey, idx + 1);
        zdo.Set(ZdoCycleKey,      cycle);

        return ResolveTextByIndex(globalIndex, config);
    }

    /// <summary>
    /// Builds a weighted random ordering without replacement of all eligible lines and returns it
    /// as a comma-separated string of encoded indices.
    /// </summary>
    private static string BuildNewCycle(RikoPrefabConfig config)
    {
        var indices = new List<int>();
        var weights = new List<float>();

        // local pool (start at 1 so the greeting is left out)
        for (int i = 1; i < config.localTexts.Length; i++)
        {
            indices.Add(i);
            weights.Add(config.localTexts[i].weight);
        }

        // optional general pool; we encode general indices as 100 + index
        if (config.useGeneral)
        {
            for (int i = 0; i < GeneralTexts.Length; i++)
            {
                // The +100 offset keeps general indices apart from local ones, which only works
                // while a biome pool has fewer than 100 entries.
                indices.Add(100 + i);
                weights.Add(GeneralTexts[i].weight);
            }
        }

        var order = new List<int>();

        // Each pass draws one remaining entry with probability weight/sum and removes it. In the
        // first pass the total is 4×0.8 + 12×0.05 = 3.8, so a biome line comes first about 3.2/3.8
        // ≈ 84% of the time.
        while (indices.Count > 0)
        {
            float sum = 0f;
            foreach (float w in weights) sum += w;

            float roll = Random.Range(0f, sum);
            float acc  = 0f;

            for (int i = 0; i < indices.Count; i++)
            {
                acc += weights[i];
                // The first entry whose running total reaches the roll is taken, which maps the
                // roll onto weight-sized slices of [0, sum].
                if (roll <= acc)
                {
                    order.Add(indices[i]);
                    indices.RemoveAt(i);
                    weights.RemoveAt(i);
                    break;
                }
            }
        }

        var sb = new StringBuilder();
        for (int i = 0; i < order.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append(order[i]);
        }

        return sb.ToString();
    }

    private static string ResolveTextByIndex(int index, RikoPrefabConfig config)
    {
        // Decodes the +100 offset: 104 maps to GeneralTexts[4], and 3 maps to localTexts[3].
        if (index >= 100)
        {
            return GeneralTexts[index - 100].text;
        }
        return config.localTexts[index].text;
    }

    /// <summary>
    /// Without inversion, speech is allowed when m_minTOD ≤ dayFraction ≤ m_maxTOD; for example,
    /// 0.25–0.75 allows 0.5, with both bounds inclusive. Inverted, it is allowed outside that
    /// window: dayFraction < m_minTOD or dayFraction > m_maxTOD.
    /// </summary>
    private static bool IsTimeAllowed(RandomSpeak rs, float dayFraction)
    {
        if (!rs.m_invertTod)
        {
            // Written as negated comparisons so that both bounds count as allowed.
            return !(dayFraction < rs.m_minTOD) && !(dayFraction > rs.m_maxTOD);
        }
        else
        {
            return dayFraction < rs.m_minTOD || dayFraction > rs.m_maxTOD;
        }
    }
}
