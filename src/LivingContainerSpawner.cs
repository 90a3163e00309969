/*
 * Spawns Riko container creatures on the server, one definition per biome, and drives their whole
 * lifetime through flags stored on each ZDO. Every ZoneSystem.Update pass refreshes definitions
 * from config and builds origin points from players or peer positions. It stamps nearby loaded
 * Rikos as seen, destroys killed ones whose DestroyAt has passed, advances an incremental
 * empty-inventory watcher and a TTL purge, then counts down the spawn timers. Removal takes two
 * steps: first a Killed flag and a DestroyAt time are set, then whichever destroy pass reaches the
 * object deletes it. Harmony patches and small components restore state on load, size and fill
 * containers, and track loaded instances, pins and settling.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

/// <summary>
/// The class-level HarmonyPatch attribute lets Harmony pick up every method and nested class below
/// that carries its own patch attributes. All state here is static and shared between the server
/// loop, the patches and the nested components.
/// </summary>
[HarmonyPatch]
public static class LivingContainerSpawner
{
    // =========================
    // Log layout (Journal searchable)
    // Prefix examples:
    // [LC][Timing]
    // [LC][Spawn]
    // [LC][Dedicated]
    // [LC][Life]
    // [LC][Perf]
    // [LC][Watcher]
    // [LC][Watcher-Verbose]
    // [LC][State]
    // =========================
    private static void Log(string msg) { if (!DevLog.Enabled) return; Magic_Supremacy.Magic_SupremacyPlugin.Magic_SupremacyLogger.LogInfo("[LC] " + msg); }
    /// <summary>
    /// Each channel checks the master switch and its own flag before adding its tag and forwarding
    /// to Log. With DevLog.Enabled false, every call returns at once whatever the channel flags
    /// say.
    /// </summary>
    private static void LogTimers(string msg) { if (!DevLog.Enabled || !DevLog.SpawnTimers) return; Log("[Timing] " + msg); }
    private static void LogSpawn(string msg) { if (!DevLog.Enabled || !DevLog.SpawnAttempts) return; Log("[Spawn] " + msg); }
    private static void LogDed(string msg) { if (!DevLog.Enabled || !DevLog.Dedicated) return; Log("[Dedicated] " + msg); }
    private static void LogLife(string msg) { if (!DevLog.Enabled || !DevLog.Lifecycle) return; Log("[Life] " + msg); }
    private static void LogPerf(string msg) { if (!DevLog.Enabled || !DevLog.Perf) return; Log("[Perf] " + msg); }
    private static void LogWatcher(string msg) { if (!DevLog.Enabled || !DevLog.Watcher) return; Log("[Watcher] " + msg); }
    private static void LogWatcherVerbose(string msg) { if (!DevLog.Enabled || !DevLog.WatcherVerbose) return; Log("[Watcher-Verbose] " + msg); }
    private static void LogReset(string msg) { if (!DevLog.Enabled || !DevLog.StateReset) return; Log("[State] " + msg); }

    // 디버그 로그 정책(개발용)
    // Enabled = false 이면 모든 채널 로그 비활성화
    private static class DevLog
    {
        /// <summary>
        /// Master switch for all log channels; the per-channel flags below only matter while this
        /// is true.
        /// </summary>
        public const bool Enabled = false;
        public const bool SpawnTimers = true;
        public const bool SpawnAttempts = true;
        public const bool Dedicated = true;
        public const bool Lifecycle = true;     // 보라/삭제 라이프사이클
        public const bool Perf = true;          // 퍼포(메모리/성능) 로그
        public const bool Watcher = true;       // EmptyWatcher SUMMARY
        public const bool WatcherVerbose = false;
        public const bool StateReset = true;    // 서버 월드진입 상태 리셋
    }

    // Spawn
    private const float Riko_SeenRadius_Meters = 120.0f;
    /// <summary>
    /// Seconds between passes of UpdateLastSeenForLoadedRikos; NextSeenUpdateTime holds the
    /// Time.time of the next pass.
    /// </summary>
    private const float Riko_SeenUpdateInterval_Seconds = 12.0f;
    private static float NextSeenUpdateTime;

    // =========================
    // Bruteforce time (SERVER)
    // =========================
    private const float Riko_TTL_Minutes = 20.0f;
    /// <summary>
    /// TTL rule used by the purge: a live object is removed once at least 20 minutes have passed
    /// since its spawn time and at least 2 minutes since it was last seen. Both limits are
    /// converted to whole seconds where they are used.
    /// </summary>
    private const float Riko_Grace_Minutes = 2.0f;
    /// <summary>
    /// Purge rounds start at most every 45 s. The full destroy scan over all Riko ZDOs runs every
    /// 20 s, and the fast pass over the loaded registry runs every 0.2 s.
    /// </summary>
    private const float Riko_TtlScanInterval_Seconds = 45f;
    private const float Riko_DestroyScanInterval_Seconds = 20f;
    private const float Riko_LoadedDestroyCheckInterval_Seconds = 0.2f;
    /// <summary>
    /// Next-run times in Time.time seconds; zero after a reset makes each pass run on the first
    /// tick.
    /// </summary>
    private static float NextDestroyScanTime;
    private static float NextLoadedDestroyCheckTime;

    // =========================
    // Empty -> immediate destroy watcher (SERVER)
    // =========================
    private const float Riko_EmptyWatcherInterval_Seconds = 30f;
    /// <summary>
    /// Despite its place under the watcher heading, this gates the start of each TTL purge round;
    /// the watcher keeps its own _emptyWatcherNextRunTime.
    /// </summary>
    private static float NextTtlScanTime;

    // =========================
    // Lightweight registry (NO FindObjectsOfType scans)
    // =========================
    private const string ZdoKey_Killed = "MS_Riko_Killed";
    /// <summary>
    /// Keys of the per-object state kept in each Riko's ZDO. Killed is 1 once the object is marked
    /// for removal. SpawnTime and LastSeenTime hold seconds from GetNowSeconds, and DestroyAt holds
    /// seconds, 0 when unset. VfxPlayed and FinalDestroyCounted are once-only flags that guard the
    /// vanish effect and the world-count decrement.
    /// </summary>
    private const string ZdoKey_SpawnTime = "MS_Riko_SpawnTime";
    private const string ZdoKey_LastSeenTime = "MS_Riko_LastSeenTime";
    private const string ZdoKey_DestroyAt = "MS_Riko_DestroyAt";
    private const string ZdoKey_VfxPlayed = "MS_Riko_VfxPlayed";
    private const string ZdoKey_FinalDestroyCounted = "MS_Riko_FinalDestroyCounted";

    /// <summary>
    /// Built-in definitions, one per biome. ApplyConfig later overwrites the timer, chance, cap,
    /// distance and altitude fields from config, while biome, water, attempt count, destroy delay,
    /// VFX and pin settings stay as written. Index order matters because WorldChecks and both
    /// incremental scans walk this array by index.
    /// </summary>
    private static readonly LivingContainerDef[] Defs =
    {
        new LivingContainerDef
        {
            // Prefab names here are also the keys of DefByPrefab and, once GetRikoId strips the
            // shared prefix and suffix, of the config table.
            Prefab = "EncounterCreatureRikoBlackforest_DO",
            Biomes = Heightmap.Biome.BlackForest,
            CheckInterval = 360f,   // 6분마다 시도
            SpawnChance = 0.30f,
            MaxInWorld = 3,
            MinDistance = 18f,
            MaxDistance = 36f,
            MinAltitude = 0f,
            MaxAltitude = 2000f,
            AllowInWater = false,
            MaxSpawnAttempts = 15,
            DestroyDelay = 1,
            VfxPrefab = "fx_riko_disappear_DO",
            PinSprite = "PinRiko_DO",
            PinText = "",
            PinAnimate = false,
            PinDoubleSize = true
        },
        new LivingContainerDef
        {
            Prefab = "EncounterCreatureRikoSwamp_DO",
            Biomes = Heightmap.Biome.Swamp,
            CheckInterval = 360f,   // 6분마다 시도
            SpawnChance = 0.30f,
            MaxInWorld = 3,
            MinDistance = 18f,
            MaxDistance = 36f,
            MinAltitude = -1f,
            MaxAltitude = 2000f,
            AllowInWater = false,
            MaxSpawnAttempts = 18,
            DestroyDelay = 1f,
            VfxPrefab = "fx_riko_disappear_DO",
            PinSprite = "PinRiko_DO",
            PinText = "",
            PinAnimate = false,
            PinDoubleSize = true
        },
        new LivingContainerDef
        {
            Prefab = "EncounterCreatureRikoMountain_DO",
            Biomes = Heightmap.Biome.Mountain,
            CheckInterval = 360f,   // 6분마다 시도
            SpawnChance = 0.30f,
            MaxInWorld = 3,
            MinDistance = 18f,
            MaxDistance = 36f,
            MinAltitude = 10f,
            MaxAltitude = 2000f,
            AllowInWater = false,
            MaxSpawnAttempts = 15,
            DestroyDelay = 1f,
            VfxPrefab = "fx_riko_disappear_DO",
            PinSprite = "PinRiko_DO",
            PinText = "",
            PinAnimate = false,
            PinDoubleSize = true
        },
        new LivingContainerDef
        {
            Prefab = "EncounterCreatureRikoPlains_DO",
            Biomes = Heightmap.Biome.Plains,
            CheckInterval = 360f,   // 6분마다 시도
            SpawnChance = 0.30f,
            MaxInWorld = 3,
            MinDistance = 18f,
            MaxDistance = 36f,
            MinAltitude = 0f,
            MaxAltitude = 2000f,
            AllowInWater = false,
            MaxSpawnAttempts = 15,
            DestroyDelay = 1,
            VfxPrefab = "fx_riko_disappear_DO",
            PinSprite = "PinRiko_DO",
            PinText = "",
            PinAnimate = false,
            PinDoubleSize = true
        },
        new LivingContainerDef
        {
            Prefab = "EncounterCreatureRikoMistlands_DO",
            Biomes = Heightmap.Biome.Mistlands,
            CheckInterval = 360f,   // 6분마다 시도
            SpawnChance = 0.30f,
            MaxInWorld = 3,
            MinDistance = 15f,
            MaxDistance = 40f,
            MinAltitude = 12f,
            MaxAltitude = 2000f,
            AllowInWater = false,
            MaxSpawnAttempts = 18,
            DestroyDelay = 1f,
            VfxPrefab = "fx_riko_disappear_DO",
            PinSprite = "PinRiko_DO",
            PinText = "",
            PinAnimate = false,
            PinDoubleSize = true
        },
        new LivingContainerDef
        {
            Prefab = "EncounterCreatureRikoAshlands_DO",
            Biomes = Heightmap.Biome.AshLands,
            CheckInterval = 360f,   // 6분마다 시도
            SpawnChance = 0.30f,
            MaxInWorld = 3,
            MinDistance = 18f,
            MaxDistance = 36f,
            MinAltitude = 0f,
            MaxAltitude = 2000f,
            AllowInWater = false,
            MaxSpawnAttempts = 15,
            DestroyDelay = 1f,
            VfxPrefab = "fx_riko_disappear_DO",
            PinSprite = "PinRiko_DO",
            PinText = "",
            PinAnimate = false,
            PinDoubleSize = true
        }
    };

    /// <summary>
    /// Case-insensitive map from prefab name to definition, filled once by BuildDefCache. Every
    /// patch and pass uses it to decide whether an object is a Riko.
    /// </summary>
    private static readonly Dictionary<string, LivingContainerDef> DefByPrefab = new Dictionary<string, LivingContainerDef>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cached live (not killed) count per prefab. Full scans rebuild it, and it is adjusted in
    /// place: +1 on each spawn, −1 once per object on final destroy.
    /// </summary>
    private static readonly Dictionary<string, int> WorldCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-prefab Time.time before which GetAuthoritativeAliveCountForPrefab returns the cached
    /// count instead of rescanning.
    /// </summary>
    private static readonly Dictionary<string, float> NextAuthoritativeCountCheckTime = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last width, height and loot range written onto each prefab template, so
    /// ApplyContainerConfigToPrefab only rewrites the template when the config changes.
    /// </summary>
    private static readonly Dictionary<string, PrefabContainerTuning> AppliedPrefabTuning = new Dictionary<string, PrefabContainerTuning>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Points that spawn attempts and the seen check measure from; rebuilt every server tick and
    /// de-duplicated within 1 m.
    /// </summary>
    private static readonly List<Vector3> OriginPositions = new List<Vector3>(32);

    /// <summary>
    /// Reflected handle to ZNetPeer.m_refPos, read only when no Player objects exist on this
    /// process.
    /// </summary>
    private static readonly FieldInfo ZNetPeer_m_refPos_Field = AccessTools.Field(typeof(ZNetPeer), "m_refPos");
    /// <summary>
    /// Currently loaded Riko instances keyed by ZDO id. LivingContainerRegistryComponent maintains
    /// it, so the frequent passes never search the scene.
    /// </summary>
    private static readonly Dictionary<ZDOID, ZNetView> LoadedRikos = new Dictionary<ZDOID, ZNetView>(256);

    /// <summary>
    /// Remaining seconds until each definition's next spawn check, parallel to Defs by index.
    /// </summary>
    private static float[] WorldChecks;
    /// <summary>
    /// Time.time of the last spawn-timer tick; zero means the timers have not started for this
    /// session.
    /// </summary>
    private static float LastWorldUpdate;

    // =========================
    // TimerDebug / Gap detection (SERVER)
    // =========================
    private static float ServerWorldEnterTime = -1f; // Time.time at ZNet.Awake(IsServer)
    /// <summary>
    /// Also reused as the minimum gap between spawn-timer ticks, so the timers advance in steps of
    /// at least 5 s.
    /// </summary>
    private const float ConfigRefreshInterval_Seconds = 5f;
    /// <summary>
    /// TrySpawnWithFallbackOrigins tries at most three distinct origins per check and picks each
    /// one randomly up to 16 times before falling back to a linear search. ComputeQuickHash also
    /// reads OriginPickGuard as its head and tail byte count.
    /// </summary>
    private const int OriginMaxAttempts = 3;
    private const int OriginPickGuard = 16;
    /// <summary>
    /// Overdue checks a single definition may run in one tick; any larger backlog is dropped.
    /// </summary>
    private const int MaxCatchupChecksPerTick_PerDef = 2;
    /// <summary>
    /// Seconds between full recounts in EnsureWorldCounts_Cached; the 20 s value below separates
    /// forced per-prefab recounts in GetAuthoritativeAliveCountForPrefab.
    /// </summary>
    private const float WorldCountRescanInterval_Seconds = 90f;
    private static float NextConfigRefreshTime;
    private static float NextWorldCountRescanTime;
    private const float AuthoritativeCountRefreshInterval_Seconds = 20f;
    /// <summary>
    /// False until the first full recount of the session has run.
    /// </summary>
    private static bool WorldCountCacheInitialized;
    /// <summary>
    /// Counts calls to SweepRegistryInvalidEntriesIfNeeded; the sweep itself runs on every tenth
    /// call.
    /// </summary>
    private static int LoadedRegistryInvalidSweeps;
    /// <summary>
    /// Last values reported by LogDedicatedStateIfNeeded; -999 guarantees that the first report
    /// prints.
    /// </summary>
    private static int _dedLastPlayers = -999;
    private static int _dedLastPeers = -999;
    private static int _dedLastOriginPos = -999;
    /// <summary>
    /// Reused key list, so registry entries can be removed after enumerating the dictionary rather
    /// than during it.
    /// </summary>
    private static List<ZDOID> _registrySweepKeys;

    // =========================
    // TTL / killed purge scan state (SERVER)
    // =========================
    private static bool PurgeInProgress;
    /// <summary>
    /// Purge round progress: which definition and which ZDO sector the next call continues from.
    /// </summary>
    private static int PurgePrefabIndex;
    private static int PurgeSectorIndex;

    // =========================
    // Startup grace (SERVER)
    // =========================
    private const float ServerStartupGrace_Seconds = 10f;
    /// <summary>
    /// Makes the grace notice log only once per world entry.
    /// </summary>
    private static bool ServerGraceLogged = false;

    // =========================
    // Dedicated random placement filters
    // =========================
    private const float MaxAllowedWaterDepth_Center = 0.08f;
    /// <summary>
    /// Water-depth limits for the dry-ground check. The centre point may be at most 0.08 m below
    /// the water surface and each side point 0.12 m. At most one side point may exceed its limit.
    /// </summary>
    private const float MaxAllowedWaterDepth_Side = 0.12f;
    /// <summary>
    /// Side sample points sit 0.9 m from the centre along ±x and ±z.
    /// </summary>
    private const float DryAreaProbeRadius = 0.90f;
    private const int DryAreaAllowedWetSideSamples = 1;
    /// <summary>
    /// Rate limit for the no-ground log on dedicated servers, at most once every 15 s.
    /// </summary>
    private static float _dedNextNoGroundLogTime;
    private const float DedNoGroundLogInterval_Seconds = 15f;
    /// <summary>
    /// Unit offsets scaled by DryAreaProbeRadius; index 0 is the centre and is judged differently
    /// from the four sides.
    /// </summary>
    private static readonly Vector2[] DryAreaProbeOffsets =
    {
        new Vector2(0f, 0f),
        new Vector2(1f, 0f),
        new Vector2(-1f, 0f),
        new Vector2(0f, 1f),
        new Vector2(0f, -1f)
    };
    /// <summary>
    /// Next Time.time for the dedicated diagnostics report.
    /// </summary>
    private static float _dedNextHeartbeatTime;

    // =========================
    // Mistlands ceiling / roof blocker
    // =========================
    private const float MistlandsHeadroomHeight = 2.2f;
    /// <summary>
    /// Headroom capsule used on dedicated servers for Mistlands: radius 0.45 m, starting 0.15 m
    /// above the ground and reaching 2.2 m above that start.
    /// </summary>
    private const float MistlandsHeadroomRadius = 0.45f;
    private const float MistlandsCeilingCheckStart = 0.15f;

    // =========================
    // Loaded destroy async state (server stability)
    // =========================
    private static bool _emptyWatcherInProgress = false;
    /// <summary>
    /// Watcher round progress: the current definition index, the ZDO sector index, and the ZDOs
    /// gathered so far for that definition. All three persist across frames until that definition's
    /// scan completes.
    /// </summary>
    private static int _emptyWatcherPrefabIndex = 0;
    private static int _emptyWatcherSectorIndex = 0;
    private static readonly List<ZDO> _emptyWatcherZdos = new List<ZDO>(256);

    /// <summary>
    /// ZDOs gathered by the TTL purge for its current definition, kept across frames until the scan
    /// of that definition finishes.
    /// </summary>
    private static readonly List<ZDO> PurgeZdos = new List<ZDO>(256);
    // The full scans (world rescan, authoritative count, destroy scan) fill their own list, so they
    // never wipe what the incremental TTL purge has gathered between frames.
    private static readonly List<ZDO> ScanZdos = new List<ZDO>(256);

    /// <summary>
    /// Earliest Time.time at which a new watcher round may start; set to the start time plus 30 s
    /// whenever a round begins.
    /// </summary>
    private static float _emptyWatcherNextRunTime = 0f;

    // =========================
    // ZDOVar hash cache (safe fallback: compute once)
    // =========================
    private static int _hashInUse = 0;
    /// <summary>
    /// ZDO hashes of the in-use flag and the item blob, resolved once by EnsureZdoVarHashes; zero
    /// means not resolved yet.
    /// </summary>
    private static int _hashItems = 0;

    // =========================
    // Items cache (CPU/GC reduction) + independent wipe timer
    // =========================
    private struct ItemsCacheEntry
    {
        /// <summary>
        /// ItemsLen and QuickHash identify the byte blob the result was decoded from. IsEmpty and
        /// DecodedCount hold that result, with -2 when decoding threw. LastTouchTime drives expiry.
        /// </summary>
        public int ItemsLen;
        public int QuickHash;
        public bool IsEmpty;
        public int DecodedCount;
        public float LastTouchTime;
    }

    /// <summary>
    /// Empty-check results per ZDO id, reused for as long as the stored item bytes keep the same
    /// length and quick hash.
    /// </summary>
    private static readonly Dictionary<ZDOID, ItemsCacheEntry> _itemsCache = new Dictionary<ZDOID, ItemsCacheEntry>(512);
    private static float _itemsCacheNextCleanupTime = 0f;

    private const float ItemsCacheCleanupInterval_Seconds = 60f;
    /// <summary>
    /// Entries idle for more than 600 s are dropped. Above 4096 entries the cutoff drops to 210 s,
    /// and up to 512 further entries are removed.
    /// </summary>
    private const float ItemsCacheKeepSeconds = 600f; // 10분 동안 유지
    private const int ItemsCacheMaxSize = 4096;       // 안전 상한 (초과 시 일부 정리)

    /// <summary>
    /// Reused key buffer for removing cache entries after enumeration.
    /// </summary>
    private static List<ZDOID> _itemsCacheKeysTmp = null;

    // =========================
    // Lightweight registry helpers
    // =========================
    private static void RegisterLoadedRiko(ZDOID uid, ZNetView nv, string prefab)
    {
        // Adds the loaded instance for this ZDO id, or replaces an existing one; a null view is
        // ignored, so the registry never stores one.
        if (nv == null)
            return;

        LoadedRikos[uid] = nv;
        LogPerf($"registry ADD prefab={prefab} uid={uid} loaded={LoadedRikos.Count}");
    }

    /// <summary>
    /// Removing an id that is not present does nothing, so a repeated OnDestroy has no effect.
    /// </summary>
    private static void UnregisterLoadedRiko(ZDOID uid)
    {
        if (LoadedRikos.Remove(uid))
        {
            LogPerf($"registry REMOVE uid={uid} loaded={LoadedRikos.Count}");
        }
    }

    /// <summary>
    /// Adds the registry component at most once; its Awake registers the object and its OnDestroy
    /// later removes it.
    /// </summary>
    private static void EnsureRegistryComponent(GameObject go)
    {
        if (go == null)
            return;

        if (go.GetComponent<LivingContainerRegistryComponent>() != null)
            return;

        go.AddComponent<LivingContainerRegistryComponent>();
    }

    /// <summary>
    /// After ZNet.Awake on a server, clears all per-session state so a new world starts without
    /// timers, caches or scan progress left from the previous one. Any exception is swallowed, so
    /// the postfix cannot break ZNet's own startup.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
    private static void ZNet_Awake_Postfix()
    {
        try
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;

            ResetRuntimeState_Server("ZNet.Awake");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Resets every server-side timer, cache and incremental scan to its starting state, and stamps
    /// the world-entry time used by the startup grace. DefByPrefab and AppliedPrefabTuning are left
    /// as they are.
    /// </summary>
    private static void ResetRuntimeState_Server(string reason)
    {
        // 월드/루프 타이머
        WorldChecks = null;
        // A null WorldChecks and a zero LastWorldUpdate make the next tick rebuild the timers with
        // fresh jitter.
        LastWorldUpdate = 0f;

        // 캐시
        WorldCounts.Clear();
        // The next tick then runs a full recount before the cached counts are trusted.
        WorldCountCacheInitialized = false;
        NextWorldCountRescanTime = 0f;
        NextAuthoritativeCountCheckTime.Clear();
        // Registry entries from the previous world are dropped; instances loaded afterwards
        // register again through their component.
        LoadedRikos.Clear();
        LoadedRegistryInvalidSweeps = 0;
        NextSeenUpdateTime = 0f;
        NextDestroyScanTime = 0f;
        NextLoadedDestroyCheckTime = 0f;
        NextTtlScanTime = 0f;
        NextConfigRefreshTime = 0f;

        // Purge 스캔 상태
        PurgeInProgress = false;
        PurgePrefabIndex = 0;
        PurgeSectorIndex = 0;
        PurgeZdos.Clear();

        // EmptyWatcher
        _emptyWatcherInProgress = false;
        _emptyWatcherPrefabIndex = 0;
        _emptyWatcherSectorIndex = 0;
        _emptyWatcherZdos.Clear();
        _emptyWatcherNextRunTime = 0f;

        _itemsCache.Clear();
        _itemsCacheNextCleanupTime = 0f;

        // Start of the 10 s startup grace window.
        ServerWorldEnterTime = Time.time;
        ServerGraceLogged = false;

        // Origin는 다음 틱 때 새로 생성되지만, 혹시 모를 잔상 방지
        OriginPositions.Clear();

        // Resetting the -999 markers makes the next diagnostics report print.
        _dedNextNoGroundLogTime = 0f;
        _dedLastPlayers = -999;
        _dedLastPeers = -999;
        _dedLastOriginPos = -999;
        _dedNextHeartbeatTime = 0f;

        LogReset($"server RuntimeState RESET reason={reason} time={ServerWorldEnterTime:0.00} session={ZDOMan.GetSessionID()}");
    }

    /// <summary>
    /// Main server loop, run after every ZoneSystem.Update. The lifecycle passes run before the
    /// origin check, so killing, destroying and purging continue even when no origin points exist;
    /// only spawning needs origins. The spawn-timer section then runs at most once every 5 s.
    /// </summary>
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.Update))]
    [HarmonyPostfix]
    private static void ZoneSystem_Update_Postfix()
    {
        // Nothing runs when Riko is disabled in config, on clients, or before the scene, ZDO
        // manager and item database exist.
        if (!Magic_Supremacy.LivingContainerConfig.IsRikoEnabled())
            return;
        if (ZNet.instance == null || !ZNet.instance.IsServer())
            return;
        if (ZNetScene.instance == null || ZDOMan.instance == null || ObjectDB.instance == null)
            return;

        // Covers a world entered before the ZNet.Awake postfix could set the time.
        if (ServerWorldEnterTime < 0f)
            ServerWorldEnterTime = Time.time;

        float sinceEnter = Time.time - ServerWorldEnterTime;
        // True during the first 10 s after world entry; timers that expire in that window are
        // pushed back instead of spawning.
        bool grace = sinceEnter < ServerStartupGrace_Seconds;

        if (grace && !ServerGraceLogged)
        {
            ServerGraceLogged = true;
            LogTimers($"server StartupGrace ACTIVE seconds={ServerStartupGrace_Seconds:0.0} sinceEnter={sinceEnter:0.00}");
        }

        // The first call fills DefByPrefab; after that, config is re-applied to the definitions
        // every 5 s.
        BuildDefCache();
        if (Time.time >= NextConfigRefreshTime)
        {
            RefreshDefsFromConfig();
            NextConfigRefreshTime = Time.time + ConfigRefreshInterval_Seconds;
        }

        // Origins are rebuilt every tick from the current player list, or from peer positions when
        // the list is empty.
        List<Player> players = Player.GetAllPlayers();
        BuildOriginPositions(players);
        LogDedicatedStateIfNeeded(players);
        // Order of passes: seen stamps, fast destroys of due objects in the loaded registry, the
        // 20 s full destroy scan, one step of the empty watcher, then one step of the TTL purge.
        // Each pass has its own timer and returns early when not due.
        UpdateLastSeenForLoadedRikos();
        ProcessLoadedDestroyDueFast();
        ProcessScheduledDestroyForLoadedRikos();
        TryRunEmptyWatcher_Server();
		TryPurgeExpiredOrKilledRikoZDOs();

		// LastWorldUpdate is not touched on this early return, so when origins come back the next
		// delta includes the whole gap, and the catch-up limit then bounds it.
		if (OriginPositions.Count == 0)
            return;

        float now = Time.time;
        // The first tick with origins only starts the clock, creates jittered timers and runs the
        // initial recount. No spawn check happens until at least 5 s later.
        if (LastWorldUpdate <= 0f)
        {
            LastWorldUpdate = now;
            EnsureWorldChecksInitialized();
            EnsureWorldCounts_Cached(true);
            LogTimers($"server WorldTimers INIT sinceEnter={sinceEnter:0.00} note=FirstWorldTick");
            return;
        }

        float delta = now - LastWorldUpdate;
        // Gaps shorter than 5 s are left to build up into the next delta.
        if (delta < ConfigRefreshInterval_Seconds)
            return;

        LastWorldUpdate = now;

        EnsureWorldChecksInitialized();
        EnsureWorldCounts_Cached(false);

        LogTimers($"server WorldTick sinceEnter={sinceEnter:0.00} delta={delta:0.00} origins={OriginPositions.Count}");

        // Each definition counts down on its own. Example: a timer at 3 s receives a delta of 800
        // s and drops to -797. Two catch-up checks each add 360, reaching -77. Because it is still
        // overdue, it is set to 1 s and the rest of the backlog is dropped.
        for (int i = 0; i < Defs.Length; i++)
        {
            LivingContainerDef def = Defs[i];
            if (def == null)
                continue;

            float before = WorldChecks[i];
            WorldChecks[i] -= delta;
            float after = WorldChecks[i];

            // 타이머 로그는 과하면 다른 로그가 묻히므로,
            // 곧 만료(<5s)되거나 이번 tick에서 완료(<=0) 된 경우만 찍음
            if (before > 0f && (before < 5f || after <= 0f))
            {
                LogTimers($"server WorldTimer prefab={def.Prefab} before={before:0.00} after={after:0.00} delta={delta:0.00} interval={def.CheckInterval:0.0} grace={grace}");
            }

            if (WorldChecks[i] <= 0f)
            {
                // During grace the check is skipped and the timer restarts at the full interval,
                // which is at least 1 s.
                if (grace)
                {
                    WorldChecks[i] = Mathf.Max(1f, def.CheckInterval);
                    LogTimers($"server WorldTimer BLOCKED_BY_GRACE prefab={def.Prefab} setNext={WorldChecks[i]:0.00}");
                    continue;
                }

                int catchupChecks = MaxCatchupChecksPerTick_PerDef;
                float interval = Mathf.Max(1f, def.CheckInterval);

                int used = 0;
                // Each loop iteration is one spawn check whatever its outcome. The interval is
                // added after the check, so one overdue check leaves a timer of up to one
                // interval.
                while (WorldChecks[i] <= 0f && used < catchupChecks)
                {
                    TrySpawnWithFallbackOrigins(OriginPositions, def, sinceEnter, used);
                    WorldChecks[i] += interval;
                    used++;
                }

                if (WorldChecks[i] <= 0f)
                {
                    // interval is at least 1 s, so this always schedules the next check 1 s ahead.
                    WorldChecks[i] = Mathf.Min(1f, interval);
                    LogTimers($"server WorldTimer STILL_OVERDUE prefab={def.Prefab} cappedNext={WorldChecks[i]:0.00}");
                }
                else
                {
                    LogTimers($"server WorldTimer ADVANCED prefab={def.Prefab} nextIn={WorldChecks[i]:0.00} catchupUsed={used}");
                }
            }
        }
    }

    /// <summary>
    /// Creates the timers when they are missing or when the definition count differs. Each starts
    /// at its interval plus random jitter of up to 10% of that interval, capped at 30 s; with 360 s
    /// this gives 360 to 390 s, which spreads the definitions' first checks apart. A null
    /// definition gets 60 s as its base.
    /// </summary>
    private static void EnsureWorldChecksInitialized()
    {
        if (WorldChecks != null && WorldChecks.Length == Defs.Length)
            return;

        WorldChecks = new float[Defs.Length];

        for (int i = 0; i < WorldChecks.Length; i++)
        {
            LivingContainerDef def = Defs[i];
            float baseInterval = def != null ? Mathf.Max(1f, def.CheckInterval) : ItemsCacheCleanupInterval_Seconds;
            float jitterMax = Mathf.Min(Riko_EmptyWatcherInterval_Seconds, baseInterval * 0.10f);
            WorldChecks[i] = baseInterval + UnityEngine.Random.Range(0f, jitterMax);
        }

        LogTimers($"server WorldChecks CREATED count={WorldChecks.Length}");
    }

    /// <summary>
    /// Player positions are used whenever any players are listed. Only with an empty list does it
    /// fall back to peer reference positions read by reflection. Each of those also adds four
    /// points 24 m away along ±x and ±z, spreading spawn attempts around that position.
    /// </summary>
    private static void BuildOriginPositions(List<Player> players)
    {
        OriginPositions.Clear();

        // 우선: 실제 접속 Player 기준
        if (players != null && players.Count > 0)
        {
            for (int i = 0; i < players.Count; i++)
            {
                Player player = players[i];
                if (player == null)
                    continue;

                AddOriginPosition(player.transform.position);
            }
            return;
        }

        // 최후 fallback: peer refPos
        if (ZNet.instance == null)
            return;

        List<ZNetPeer> peers = null;
        try { peers = ZNet.instance.GetPeers(); } catch { }
        if (peers == null || peers.Count == 0)
            return;

        for (int i = 0; i < peers.Count; i++)
        {
            ZNetPeer peer = peers[i];
            if (peer == null)
                continue;

            Vector3 p = Vector3.zero;
            try
            {
                // A missing field or a non-Vector3 value leaves p at zero, and zero positions are
                // skipped as unknown.
                if (ZNetPeer_m_refPos_Field != null)
                {
                    object v = ZNetPeer_m_refPos_Field.GetValue(peer);
                    if (v is Vector3)
                    {
                        Vector3 vv = (Vector3)v;
                        p = vv;
                    }
                }
            }
            catch { }

            if (p == Vector3.zero)
                continue;

            AddOriginPosition(p);

            // simple ring candidates
            AddOriginPosition(p + new Vector3(24f, 0f, 0f));
            AddOriginPosition(p + new Vector3(-24f, 0f, 0f));
            AddOriginPosition(p + new Vector3(0f, 0f, 24f));
            AddOriginPosition(p + new Vector3(0f, 0f, -24f));
        }
    }

    /// <summary>
    /// Ignores the zero vector, which means an unknown position here. It also ignores any point
    /// within 1 m (squared distance below 1) of one already listed, so players standing together
    /// add a single origin.
    /// </summary>
    private static void AddOriginPosition(Vector3 pos)
    {
        if (pos == Vector3.zero)
            return;

        for (int i = 0; i < OriginPositions.Count; i++)
        {
            if ((OriginPositions[i] - pos).sqrMagnitude < 1f)
                return;
        }

        OriginPositions.Add(pos);
    }

    // =========================
    // Dedicated diagnostics
    // =========================
    private static void LogDedicatedStateIfNeeded(List<Player> players)
    {
        // Development diagnostics: at most every 15 s, it counts players, peers, and how many
        // peers report a non-zero reference position. It logs only when the player, peer or origin
        // counts have changed since the last report.
        if (!DevLog.Enabled)
            return;

        float now = Time.time;
        if (now < _dedNextHeartbeatTime)
            return;

        _dedNextHeartbeatTime = now + 15f; // 15초마다 1회

        int pCount = (players != null) ? players.Count : 0;
        int peerCount = 0;
        int refOk = 0;
        int zero = 0;
        int invalid = 0;

        try
        {
            if (ZNet.instance != null)
            {
                List<ZNetPeer> peers = ZNet.instance.GetPeers();
                if (peers != null)
                {
                    peerCount = peers.Count;
                    for (int i = 0; i < peers.Count; i++)
                    {
                        var peer = peers[i];
                        if (peer == null)
                        {
                            invalid++;
                            continue;
                        }

                        Vector3 p = Vector3.zero;
                        try
                        {
                            p = peer.m_refPos;
                        }
                        catch
                        {
                            invalid++;
                            continue;
                        }

                        if (p == Vector3.zero)
                            zero++;
                        else
                            refOk++;
                    }
                }
            }
        }
        catch
        {
            invalid++;
        }

        bool changed =
            pCount != _dedLastPlayers ||
            peerCount != _dedLastPeers ||
            OriginPositions.Count != _dedLastOriginPos;

        if (!changed)
            return;

        _dedLastPlayers = pCount;
        _dedLastPeers = peerCount;
        _dedLastOriginPos = OriginPositions.Count;

        // 값이 변했을 때만 출력
        LogDed($"server Dedicated rows players={pCount} peers={peerCount} origins={OriginPositions.Count} refOk={refOk} refZero={zero} invalid={invalid} dedicated={SafeIsDedicated()}");
    }

    /// <summary>
    /// Wraps IsDedicated and treats any exception as false, so callers then take the non-dedicated
    /// branch.
    /// </summary>
    private static bool SafeIsDedicated()
    {
        try { return ZNet.instance != null && ZNet.instance.IsDedicated(); }
        catch { return false; }
    }

    /// <summary>
    /// Runs one spawn check against up to three different origins and stops at the first success.
    /// Each origin is drawn randomly, skipping ones already tried and zero vectors, for up to 16
    /// draws, then found by a linear search; when none is left it returns false. An origin whose
    /// biome is known and does not match the definition is skipped without a spawn roll.
    /// </summary>
    private static bool TrySpawnWithFallbackOrigins(List<Vector3> origins, LivingContainerDef def, float sinceEnter, int catchup)
    {
        if (origins == null || origins.Count == 0 || def == null)
            return false;

        int originAttempts = 0;
        int usedIndex0 = -1;
        int usedIndex1 = -1;
        int usedIndex2 = -1;

        for (int attempt = 0; attempt < OriginMaxAttempts; attempt++)
        {
            int idx = -1;
            Vector3 origin = Vector3.zero;

            int guard = 0;
            while (idx < 0 && guard < OriginPickGuard)
            {
                guard++;
                int candidateIdx = UnityEngine.Random.Range(0, origins.Count);
                if (candidateIdx == usedIndex0 || candidateIdx == usedIndex1 || candidateIdx == usedIndex2)
                    continue;

                Vector3 candidateOrigin = origins[candidateIdx];
                if (candidateOrigin == Vector3.zero)
                    continue;

                idx = candidateIdx;
                origin = candidateOrigin;
            }

            if (idx < 0)
            {
                for (int i = 0; i < origins.Count; i++)
                {
                    if (i == usedIndex0 || i == usedIndex1 || i == usedIndex2)
                        continue;

                    Vector3 candidateOrigin = origins[i];
                    if (candidateOrigin == Vector3.zero)
                        continue;

                    idx = i;
                    origin = candidateOrigin;
                    break;
                }
            }

            // Having fewer than three usable origins ends the check early.
            if (idx < 0)
                return false;

            if (originAttempts == 0) usedIndex0 = idx;
            else if (originAttempts == 1) usedIndex1 = idx;
            else if (originAttempts == 2) usedIndex2 = idx;
            originAttempts++;

            Heightmap.Biome originBiome = GetBiomeSafe(origin);
            // A None biome passes, so an origin whose biome cannot be read still gets a try; each
            // candidate point is checked for biome again later.
            if (originBiome != Heightmap.Biome.None && (originBiome & def.Biomes) == 0)
            {
                LogSpawn($"server TrySpawn SKIP originBiomeMismatch "
                    + $"originPos=({origin.x:0.0},{origin.y:0.0},{origin.z:0.0}) "
                    + $"originBiome={originBiome} needed={def.Biomes} prefab={def.Prefab} "
                    + $"originAttempt={attempt + 1}/{OriginMaxAttempts}");
                continue;
            }

            LogSpawn($"server TrySpawn CALL originPos=({origin.x:0.0},{origin.y:0.0},{origin.z:0.0}) prefab={def.Prefab} sinceEnter={sinceEnter:0.00} catchup={catchup} originAttempt={attempt + 1}/{OriginMaxAttempts}");
            // Each origin gets its own chance roll inside TrySpawnAtPosition, so three matching
            // origins mean up to three rolls per check. Example: with SpawnChance 0.30, at least
            // one of three rolls passes with probability 1 − 0.7³ ≈ 0.66.
            if (TrySpawnAtPosition(origin, def))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Performs one spawn at one origin: a chance roll, a cap check against the live count, prefab
    /// lookup and container tuning, then up to MaxSpawnAttempts random points around the origin
    /// until one passes every placement test. The spawned object gets the registry, pin and
    /// stabilizer components, and its vanilla empty auto-destroy is turned off. Its ZDO then
    /// receives fresh lifecycle values.
    /// </summary>
    private static bool TrySpawnAtPosition(Vector3 origin, LivingContainerDef def)
    {
        if (def == null)
            return false;

        float rnd = UnityEngine.Random.value;
        // Random.value lies in [0,1], so a chance of 0.30 passes for rolls up to 0.30, and a
        // chance of 0 passes only on an exact zero roll.
        if (rnd > def.SpawnChance)
        {
            LogSpawn($"server TrySpawn FAIL chance prefab={def.Prefab} rnd={rnd:0.000} chance={def.SpawnChance:0.000}");
            return false;
        }

        // Killed objects are not counted, so ones waiting for their DestroyAt time no longer block
        // new spawns.
        int count = GetAuthoritativeAliveCountForPrefab(def.Prefab);
        if (count >= def.MaxInWorld)
        {
            LogSpawn($"server TrySpawn FAIL maxInWorld prefab={def.Prefab} count={count} max={def.MaxInWorld}");
            return false;
        }

        GameObject prefab = ZNetScene.instance.GetPrefab(def.Prefab);
        if (prefab == null)
        {
            LogSpawn($"server TrySpawn FAIL missingPrefab prefab={def.Prefab}");
            return false;
        }

        // Tuning is written onto the prefab template before instantiation, so the new instance
        // gets the configured size and loot range.
        ApplyContainerConfigToPrefab(def, prefab);

        int maxAttempts = Mathf.Max(1, def.MaxSpawnAttempts);

        int groundFail = 0;
        int biomeFail = 0;
        int waterFail = 0;
        int deepWaterFail = 0;
        int oceanFail = 0;
        int lavaFail = 0;
        int altitudeFail = 0;
        int overlapFail = 0;
        int mistlandsBlockedFail = 0;
        int instantiateFail = 0;

        for (int attempt = 0; attempt < maxAttempts; attempt++)
        {
            Vector3 candidate = PickPoint(origin, def.MinDistance, def.MaxDistance);

            Vector3 groundPoint;
            GroundFail fail;
            if (!TryGetRikoSpawnPoint(candidate, def, out groundPoint, out fail))
            {
                // Failure reasons are tallied only for the summary log.
                switch (fail)
                {
                    case GroundFail.WorldGenNoHeight:
                    case GroundFail.RaycastNoHit: groundFail++; break;
                    case GroundFail.WrongBiome: biomeFail++; break;
                    case GroundFail.InWater: waterFail++; break;
                    case GroundFail.WaterTooDeep: deepWaterFail++; break;
                    case GroundFail.OceanDepth: oceanFail++; break;
                    case GroundFail.Lava: lavaFail++; break;
                    case GroundFail.Altitude: altitudeFail++; break;
                    case GroundFail.Overlap: overlapFail++; break;
                    case GroundFail.MistlandsBlocked: mistlandsBlockedFail++; break;
                }

                LogSpawn($"server TrySpawn attempt={attempt + 1} FAIL prefab={def.Prefab} fail={fail} candidate=({candidate.x:0.0},{candidate.y:0.0},{candidate.z:0.0})");
                continue;
            }

            Quaternion rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            GameObject go = UnityEngine.Object.Instantiate<GameObject>(prefab, groundPoint, rotation);
            if (go == null)
            {
                instantiateFail++;
                LogSpawn($"server TrySpawn attempt={attempt + 1} FAIL instantiateNull prefab={def.Prefab}");
                continue;
            }

            EnsureRegistryComponent(go);
            AttachPinComponent(go, def);
            var container = go.GetComponent<Container>();
            // The watcher and the close handler manage empty removal, so the container's own empty
            // auto-destroy is switched off for this instance.
            if (container != null)
                container.m_autoDestroyEmpty = false;

            // Starts the settling routine, which re-grounds the object over the following frames.
            FixSpawnInsideGeometry(go);

            ZNetView nv = null;
            ZDO zdo = null;
            try
            {
                nv = go.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid())
                    zdo = nv.GetZDO();
            }
            catch { }

            if (zdo != null)
            {
                try
                {
                    // The server claims ownership before writing the initial lifecycle values.
                    // Spawn and last-seen times are set to now, and Killed, DestroyAt and both
                    // once-only flags are cleared.
                    EnsureServerOwnership(nv, zdo, "SpawnInitZdo");

                    long nowZdoInit = GetNowSeconds();
                    zdo.Set(ZdoKey_SpawnTime, nowZdoInit);
                    zdo.Set(ZdoKey_LastSeenTime, nowZdoInit);
                    zdo.Set(ZdoKey_Killed, 0);
                    zdo.Set(ZdoKey_DestroyAt, 0L);
                    zdo.Set(ZdoKey_VfxPlayed, 0);
                    zdo.Set(ZdoKey_FinalDestroyCounted, 0);
                }
                catch { }
            }

            int cachedNow;
            // The cache counts the new object at once, so later checks before the next recount see
            // the higher total.
            WorldCounts[def.Prefab] = WorldCounts.TryGetValue(def.Prefab, out cachedNow) ? cachedNow + 1 : 1;

            string uidDbg2 = zdo != null ? zdo.m_uid.ToString() : "null";
            LogSpawn($"server TrySpawn SUCCESS prefab={def.Prefab} uid={uidDbg2} pos=({groundPoint.x:0.0},{groundPoint.y:0.0},{groundPoint.z:0.0}) attempt={attempt + 1} worldCount={WorldCounts[def.Prefab]}");
            LogSpawn($"server TrySpawn SUMMARY prefab={def.Prefab} attempts={maxAttempts} "
                + $"groundFail={groundFail} biomeFail={biomeFail} waterFail={waterFail} deepWaterFail={deepWaterFail} oceanFail={oceanFail} lavaFail={lavaFail} altitudeFail={altitudeFail} overlapFail={overlapFail} mistBlockedFail={mistlandsBlockedFail} instFail={instantiateFail}");
            return true;
        }

        LogSpawn($"server TrySpawn SUMMARY prefab={def.Prefab} attempts={maxAttempts} "
            + $"groundFail={groundFail} biomeFail={biomeFail} waterFail={waterFail} deepWaterFail={deepWaterFail} oceanFail={oceanFail} lavaFail={lavaFail} altitudeFail={altitudeFail} overlapFail={overlapFail} mistBlockedFail={mistlandsBlockedFail} instFail={instantiateFail}");
        return false;
    }

    /// <summary>
    /// Turns a random candidate into a usable spawn point, or reports the first test that failed.
    /// In order: ground is found, the biome matches, it is not ocean (depth over 0.5), it is not
    /// lava for Ashlands definitions, and it is not too wet unless water is allowed or the ground
    /// is Swamp. Then come the altitude range, re-settling onto a collider on a dedicated server,
    /// Mistlands headroom, and a clear body capsule. The returned point is 0.03 m above the settled
    /// ground.
    /// </summary>
    private static bool TryGetRikoSpawnPoint(Vector3 candidate, LivingContainerDef def, out Vector3 spawnPos, out GroundFail fail)
    {
        spawnPos = candidate;
        fail = GroundFail.None;

        Vector3 groundPoint;
        GroundFail groundFail;
        if (!TryGetGroundPoint(candidate, out groundPoint, out groundFail))
        {
            fail = groundFail;
            return false;
        }

        Heightmap.Biome actualBiome = GetBiomeSafe(groundPoint);
        if ((actualBiome & def.Biomes) == 0)
        {
            fail = GroundFail.WrongBiome;
            return false;
        }

        bool isSwamp = (actualBiome & Heightmap.Biome.Swamp) != 0;

        Heightmap hm = Heightmap.FindHeightmap(groundPoint);
        if (hm != null)
        {
            float oceanDepth = hm.GetOceanDepth(groundPoint);
            if (oceanDepth > 0.5f)
            {
                fail = GroundFail.OceanDepth;
                return false;
            }
        }

        if ((def.Biomes & Heightmap.Biome.AshLands) != 0)
        {
            // World-generator lava data is tried first; the loaded heightmap is checked only when
            // that reports no lava. Both use the 0.4 threshold.
            bool isLava = IsAshlandsLavaByWorldGen(groundPoint, 0.4f);
            if (!isLava && hm != null)
                isLava = hm.IsLava(groundPoint, 0.4f);

            if (isLava)
            {
                fail = GroundFail.Lava;
                return false;
            }
        }

        // 물 허용이 아니면 늪 이외의 바이옴에서는 얕은 물/젖은 땅에도 스폰 금지
        float centerDepth;
        int wetSideSamples;
        // Swamp ground skips the wet-area check entirely.
        if (!def.AllowInWater && !isSwamp && IsAreaTooWetForRiko(groundPoint, out centerDepth, out wetSideSamples))
        {
            fail = GroundFail.WaterTooDeep;
            return false;
        }

        // Altitude is the ground's world y. Example with the built-in Mountain values, MinAltitude
        // 10 and MaxAltitude 2000: ground at y 8 fails, while y 40 passes.
        if (groundPoint.y < def.MinAltitude || groundPoint.y > def.MaxAltitude)
        {
            fail = GroundFail.Altitude;
            return false;
        }

        // 전용 서버에서는 1m 위에서 아래로 단단한 바닥을 다시 찾는다
        Vector3 settledPoint = groundPoint;
        // On a dedicated server the point is re-settled by casting 8 m down from 1 m above it, to
        // land on a collider rather than the raw generated height. With no collider below, the
        // generated height is kept.
        if (SafeIsDedicated() && !TryFindSolidBelow(groundPoint + Vector3.up * 1.0f, 8f, out settledPoint))
            settledPoint = groundPoint;

        // Dedicated servers use the wider test that rejects when 3 of 5 capsules are blocked;
        // elsewhere the narrower test needs all 5 blocked.
        if ((def.Biomes & Heightmap.Biome.Mistlands) != 0)
        {
            bool mistBlocked = SafeIsDedicated()
                ? IsMistlandsSpawnSpaceBlocked(settledPoint)
                : IsMistlandsSpawnSpaceBlocked_Local(settledPoint);

            if (mistBlocked)
            {
                fail = GroundFail.MistlandsBlocked;
                return false;
            }
        }

        // Final clearance test with a 0.2 m capsule from 0.25 m to 1.05 m above the point.
        if (IsBodyOverlapping(settledPoint))
        {
            fail = GroundFail.Overlap;
            return false;
        }

        // 생성 후 보정은 RikoSpawnStabilizer에서 담당
        spawnPos = settledPoint + Vector3.up * 0.03f;
        return true;
    }

    /// <summary>
    /// On a dedicated server the generated terrain height is used, replaced by a downward ray hit
    /// when there is one. With no generated height, a ray alone is tried, and if both fail the
    /// failure is logged at most every 15 s. Elsewhere only the ray is used. Each ray starts 200 m
    /// above the candidate and reaches 500 m down against SolidMask, ignoring triggers.
    /// </summary>
    private static bool TryGetGroundPoint(Vector3 candidate, out Vector3 groundPoint, out GroundFail fail)
    {
        groundPoint = candidate;
        fail = GroundFail.None;

        if (SafeIsDedicated())
        {
            float y;
            if (TryGetWorldGeneratorHeight(candidate.x, candidate.z, out y))
            {
                groundPoint = new Vector3(candidate.x, y, candidate.z);

                RaycastHit sampleHit;
                // A hit on a collider, such as a building piece, takes priority over the generated
                // height.
                if (Physics.Raycast(candidate + Vector3.up * 200f, Vector3.down, out sampleHit, 500f, SolidMask, QueryTriggerInteraction.Ignore))
                    groundPoint = sampleHit.point;

                return true;
            }

            RaycastHit hit;
            if (Physics.Raycast(candidate + Vector3.up * 200f, Vector3.down, out hit, 500f, SolidMask, QueryTriggerInteraction.Ignore))
            {
                groundPoint = hit.point;
                return true;
            }

            fail = GroundFail.WorldGenNoHeight;
            ThrottledNoGroundLog(candidate, fail);
            return false;
        }

        RaycastHit clientHit;
        if (!Physics.Raycast(candidate + Vector3.up * 200f, Vector3.down, out clientHit, 500f, SolidMask, QueryTriggerInteraction.Ignore))
        {
            fail = GroundFail.RaycastNoHit;
            return false;
        }

        groundPoint = clientHit.point;
        return true;
    }

    /// <summary>
    /// Reads the generated terrain height. Returns false when no generator exists, when the value
    /// is NaN or infinite, or when the call throws; the colour output is ignored.
    /// </summary>
    private static bool TryGetWorldGeneratorHeight(float x, float z, out float y)
    {
        y = 0f;
        try
        {
            if (WorldGenerator.instance == null)
                return false;

            Color c;
            float h = WorldGenerator.instance.GetHeight(x, z, out c);
            if (float.IsNaN(h) || float.IsInfinity(h))
                return false;

            y = h;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Gets the biome from the world generator first, then from a loaded heightmap, and returns
    /// None when both are unavailable or throw.
    /// </summary>
    private static Heightmap.Biome GetBiomeSafe(Vector3 pos)
    {
        try
        {
            if (WorldGenerator.instance != null)
                return WorldGenerator.instance.GetBiome(pos);
        }
        catch { }

        try
        {
            return Heightmap.FindBiome(pos);
        }
        catch { }

        return Heightmap.Biome.None;
    }

    /// <summary>
    /// True only when the generator places the point in AshLands and the alpha of the colour
    /// returned for the AshLands biome height exceeds lavaValue. Any failure counts as no lava.
    /// </summary>
    private static bool IsAshlandsLavaByWorldGen(Vector3 point, float lavaValue = 0.4f)
    {
        try
        {
            if (WorldGenerator.instance == null)
                return false;

            Heightmap.Biome bio = WorldGenerator.instance.GetBiome(point);
            if (bio != Heightmap.Biome.AshLands)
                return false;

            Color c;
            WorldGenerator.instance.GetBiomeHeight(Heightmap.Biome.AshLands, point.x, point.z, out c, false, true);
            return c.a > lavaValue;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Logs ground-sample failures on dedicated servers only, and at most once every 15 s.
    /// </summary>
    private static void ThrottledNoGroundLog(Vector3 candidate, GroundFail fail)
    {
        if (!DevLog.Enabled)
            return;

        if (!SafeIsDedicated())
            return;

        float now = Time.time;
        if (now < _dedNextNoGroundLogTime)
            return;

        _dedNextNoGroundLogTime = now + DedNoGroundLogInterval_Seconds;
        LogDed($"server GroundSample FAIL fail={fail} candidate=({candidate.x:0.0},{candidate.z:0.0})");
    }

    /// <summary>
    /// Samples five points: the centre and four points 0.9 m away along ±x and ±z. At each point
    /// the water depth is the nearest water volume's surface minus the generated ground height.
    /// Points with no water volume count as dry. A point with no generated height, or a centre
    /// deeper than 0.08 m, rejects at once; side points deeper than 0.12 m are counted, and two or
    /// more reject. Example: a centre at 0.05 m with sides at 0.2, 0.15, 0 and 0 gives two wet
    /// sides and rejects.
    /// </summary>
    private static bool IsAreaTooWetForRiko(Vector3 centerGround, out float centerDepth, out int wetSideSamples)
    {
        centerDepth = 0f;
        wetSideSamples = 0;

        for (int i = 0; i < DryAreaProbeOffsets.Length; i++)
        {
            Vector2 off = DryAreaProbeOffsets[i] * DryAreaProbeRadius;
            float x = centerGround.x + off.x;
            float z = centerGround.z + off.y;

            float groundY;
            if (!TryGetWorldGeneratorHeight(x, z, out groundY))
            {
                // 999 in the out value marks a centre that has no generated height.
                if (i == 0) centerDepth = 999f;
                return true;
            }

            float waterY;
            if (!TryGetWaterSurfaceY(new Vector3(x, groundY, z), out waterY))
                continue;

            float depthHere = waterY - groundY;

            if (i == 0)
            {
                centerDepth = depthHere;

                // 중앙이 너무 젖어 있으면 즉시 거절
                if (depthHere > MaxAllowedWaterDepth_Center)
                    return true;
            }
            else
            {
                // 주변 측정점이 젖어 있으면 카운트
                if (depthHere > MaxAllowedWaterDepth_Side)
                    wetSideSamples++;
            }
        }

        // 젖은 주변 측정점이 허용치를 넘으면 거절
        return wetSideSamples > DryAreaAllowedWetSideSamples;
    }

    /// <summary>
    /// Picks the water volume whose collider is nearest to the point, stopping early when the point
    /// lies on or inside one (within 0.001 m), then asks that volume for its surface height. No
    /// volumes, no colliders, or a surface query that throws all give false.
    /// </summary>
    private static bool TryGetWaterSurfaceY(Vector3 point, out float waterY)
    {
        waterY = 0f;

        List<WaterVolume> waterVolumes = WaterVolume.Instances;
        if (waterVolumes == null || waterVolumes.Count == 0)
            return false;

        WaterVolume best = null;
        float bestSqr = float.MaxValue;

        for (int i = 0; i < waterVolumes.Count; i++)
        {
            WaterVolume vol = waterVolumes[i];
            if (vol == null)
                continue;

            Collider col = null;
            try { col = vol.GetComponent<Collider>(); } catch { }
            if (col == null)
                continue;

            float sqr = (col.ClosestPoint(point) - point).sqrMagnitude;
            if (sqr < bestSqr)
            {
                bestSqr = sqr;
                best = vol;
                if (bestSqr <= 1e-6f)
                    break;
            }
        }

        if (best == null)
            return false;

        try
        {
            waterY = best.GetWaterSurface(point, 1f);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Dedicated-server Mistlands headroom test. A capsule of radius 0.45 m from 0.6 m to 2.35 m
    /// above the ground is checked first, and if it is clear the spot is open. Otherwise the same
    /// capsule is tested at the centre and shifted 0.45 m along ±x and ±z. The spot counts as
    /// blocked when at least three of those five hit solid geometry.
    /// </summary>
    private static bool IsMistlandsSpawnSpaceBlocked(Vector3 groundPoint)
    {
        // The lower sphere sits a radius above the check start, so the capsule stays clear of the
        // ground it stands on.
        Vector3 start = groundPoint + Vector3.up * (MistlandsCeilingCheckStart + MistlandsHeadroomRadius);
        Vector3 end = groundPoint + Vector3.up * (MistlandsCeilingCheckStart + MistlandsHeadroomHeight);

        if (!Physics.CheckCapsule(start, end, MistlandsHeadroomRadius, SolidMask, QueryTriggerInteraction.Ignore))
            return false;

        // The centre entry repeats the first test, so a blocked first test already supplies one of
        // the three needed.
        Vector3[] offsets =
        {
            Vector3.zero,
            new Vector3(MistlandsHeadroomRadius, 0f, 0f),
            new Vector3(-MistlandsHeadroomRadius, 0f, 0f),
            new Vector3(0f, 0f, MistlandsHeadroomRadius),
            new Vector3(0f, 0f, -MistlandsHeadroomRadius)
        };

        int blockedCount = 0;
        for (int i = 0; i < offsets.Length; i++)
        {
            Vector3 s = start + offsets[i];
            Vector3 e = end + offsets[i];

            if (Physics.CheckCapsule(s, e, MistlandsHeadroomRadius, SolidMask, QueryTriggerInteraction.Ignore))
                blockedCount++;
        }

        return blockedCount >= 3;
    }

    /// <summary>
    /// Test used off dedicated servers: a thinner 0.3 m capsule from 0.5 m to 2.05 m, and the spot
    /// is rejected only when all five positions are blocked.
    /// </summary>
    private static bool IsMistlandsSpawnSpaceBlocked_Local(Vector3 groundPoint)
    {
        Vector3 start = groundPoint + Vector3.up * (0.20f + 0.30f);
        Vector3 end = groundPoint + Vector3.up * (0.20f + 1.85f);

        if (!Physics.CheckCapsule(start, end, 0.30f, SolidMask, QueryTriggerInteraction.Ignore))
            return false;

        Vector3[] offsets =
        {
            Vector3.zero,
            new Vector3(0.30f, 0f, 0f),
            new Vector3(-0.30f, 0f, 0f),
            new Vector3(0f, 0f, 0.30f),
            new Vector3(0f, 0f, -0.30f)
        };

        int blockedCount = 0;
        for (int i = 0; i < offsets.Length; i++)
        {
            Vector3 s = start + offsets[i];
            Vector3 e = end + offsets[i];

            if (Physics.CheckCapsule(s, e, 0.30f, SolidMask, QueryTriggerInteraction.Ignore))
                blockedCount++;
        }

        return blockedCount >= 5;
    }


    /// <summary>
    /// Cheap check that gates new watcher and purge rounds: true for any loaded Riko or any
    /// positive cached count. An unloaded object missing from the cache does not start those rounds
    /// until a recount finds it.
    /// </summary>
    private static bool HasAnyKnownRikoInWorld()
    {
        if (LoadedRikos.Count > 0)
            return true;

        foreach (KeyValuePair<string, int> kv in WorldCounts)
        {
            if (kv.Value > 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Runs a full recount once per session on the first call, then every 90 s on calls where
    /// initial is false. When the cache is already set up, a call with initial true does nothing.
    /// </summary>
    private static void EnsureWorldCounts_Cached(bool initial)
    {
        float now = Time.time;

        // 첫 진입 시에는 비용 한 번 내서 초기화
        if (!WorldCountCacheInitialized)
        {
            RescanWorldCounts_GlobalZdo("init");
            WorldCountCacheInitialized = true;
            NextWorldCountRescanTime = now + WorldCountRescanInterval_Seconds;
            return;
        }

        // 매 틱마다 스캔하지 않음 (CPU 절감)
        if (initial)
            return;

        if (now < NextWorldCountRescanTime)
            return;

        // 주기마다만 드문드문 스캔
        RescanWorldCounts_GlobalZdo("timer");
        NextWorldCountRescanTime = now + WorldCountRescanInterval_Seconds;
    }
    // =========================
    // Global ZDO scan helpers (NO World.Traverse / FindObjectsOfType)
    // =========================
    private static void RescanWorldCounts_GlobalZdo(string reason)
    {
        // Rebuilds every definition's live count by walking all of its ZDOs in one go, with up to
        // 10000 iterative calls per prefab. Killed objects are excluded. If any scan throws, the
        // counts are rebuilt from loaded instances only and the remaining prefabs are not scanned.
        WorldCounts.Clear();

        if (ZDOMan.instance == null)
            return;

        int prefabCount = 0;
        int scannedZdoCount = 0;

        for (int i = 0; i < Defs.Length; i++)
        {
            LivingContainerDef def = Defs[i];
            if (def == null || string.IsNullOrEmpty(def.Prefab))
                continue;

            int state = 0;
            ScanZdos.Clear();

            bool done = false;
            int guard = 0;

            try
            {
                while (!done && guard < 10000)
                {
                    // Each call appends one more slice of matching ZDOs and advances state; true
                    // means the prefab has been fully walked.
                    done = ZDOMan.instance.GetAllZDOsWithPrefabIterative(def.Prefab, ScanZdos, ref state);
                    guard++;
                }
            }
            catch
            {
                // Global scan 실패 시: Loaded registry fallback (월드 순회/FindObjects 없음)
                EnsureWorldCounts_LoadedFallback();
                ScanZdos.Clear();
                LogPerf($"WorldCounts RESCAN_FALLBACK reason={reason} note=iterativeFailed");
                return;
            }

            int alive = 0;
            for (int z = 0; z < ScanZdos.Count; z++)
            {
                ZDO zdo = ScanZdos[z];
                if (zdo == null)
                    continue;

                int killed = 0;
                try { killed = zdo.GetInt(ZdoKey_Killed, 0); } catch { }
                if (killed != 1)
                    alive++;
            }

            WorldCounts[def.Prefab] = alive;

            prefabCount++;
            scannedZdoCount += ScanZdos.Count;
        }

        ScanZdos.Clear();

        LogPerf($"WorldCounts RESCAN_OK reason={reason} prefabs={prefabCount} scannedZdos={scannedZdoCount}");
    }

    /// <summary>
    /// Fallback count built from the loaded registry only: each valid instance of a known prefab
    /// that is not killed adds one. Objects in unloaded areas are left out of this count.
    /// </summary>
    private static void EnsureWorldCounts_LoadedFallback()
    {
        WorldCounts.Clear();

        foreach (KeyValuePair<ZDOID, ZNetView> kv in LoadedRikos)
        {
            ZNetView nv = kv.Value;
            if (nv == null || !nv.IsValid())
                continue;

            string prefab = Utils.GetPrefabName(nv.gameObject.name);
            if (string.IsNullOrEmpty(prefab) || !DefByPrefab.ContainsKey(prefab))
                continue;

            ZDO zdo = null;
            try { zdo = nv.GetZDO(); } catch { }

            if (zdo != null)
            {
                int killed = 0;
                try { killed = zdo.GetInt(ZdoKey_Killed, 0); } catch { }
                if (killed == 1)
                    continue;
            }

            int cur;
            WorldCounts[prefab] = WorldCounts.TryGetValue(prefab, out cur) ? cur + 1 : 1;
        }
    }
    /// <summary>
    /// Returns the live count used by the cap check. Within 20 s of the last scan of this prefab,
    /// the cached value is returned. Otherwise all of its ZDOs are scanned, killed ones are
    /// excluded, and the result replaces the cache. A failed scan returns the cached value and
    /// still waits 20 s before the next try. An empty name counts as 0.
    /// </summary>
    private static int GetAuthoritativeAliveCountForPrefab(string prefabName)
    {
        if (string.IsNullOrEmpty(prefabName))
            return 0;

        int cached;
        if (!WorldCounts.TryGetValue(prefabName, out cached))
            cached = 0;

        if (ZDOMan.instance == null)
            return cached;

        float now = Time.time;
        float nextCheck;
        if (NextAuthoritativeCountCheckTime.TryGetValue(prefabName, out nextCheck) && now < nextCheck)
            return cached;

        int state = 0;
        ScanZdos.Clear();

        bool done = false;
        int guard = 0;
        try
        {
            while (!done && guard < 10000)
            {
                done = ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefabName, ScanZdos, ref state);
                guard++;
            }
        }
        catch
        {
            NextAuthoritativeCountCheckTime[prefabName] = now + AuthoritativeCountRefreshInterval_Seconds;
            int fallback = cached;
            LogPerf($"WorldCounts AUTHORITATIVE_FALLBACK prefab={prefabName} cached={fallback} note=iterativeFailed");
            ScanZdos.Clear();
            return fallback;
        }

        int alive = 0;
        for (int i = 0; i < ScanZdos.Count; i++)
        {
            ZDO zdo = ScanZdos[i];
            if (zdo == null)
                continue;

            int killed = 0;
            try { killed = zdo.GetInt(ZdoKey_Killed, 0); } catch { }
            if (killed != 1)
                alive++;
        }

        ScanZdos.Clear();

        WorldCounts[prefabName] = alive;
        NextAuthoritativeCountCheckTime[prefabName] = now + AuthoritativeCountRefreshInterval_Seconds;
        LogPerf($"WorldCounts AUTHORITATIVE prefab={prefabName} count={alive}");
        return alive;
    }

    /// <summary>
    /// Called on each seen pass and fast-destroy pass; every tenth call removes registry entries
    /// whose view is gone or invalid. Keys are collected first because a Dictionary cannot be
    /// modified during foreach.
    /// </summary>
    private static void SweepRegistryInvalidEntriesIfNeeded()
    {
        LoadedRegistryInvalidSweeps++;
        if (LoadedRegistryInvalidSweeps < 10)
            return;

        LoadedRegistryInvalidSweeps = 0;

        if (LoadedRikos.Count == 0)
            return;

        if (_registrySweepKeys == null)
            _registrySweepKeys = new List<ZDOID>(128);

        _registrySweepKeys.Clear();

        foreach (KeyValuePair<ZDOID, ZNetView> kv in LoadedRikos)
        {
            ZNetView nv = kv.Value;
            if (nv == null || !nv.IsValid())
                _registrySweepKeys.Add(kv.Key);
        }

        for (int i = 0; i < _registrySweepKeys.Count; i++)
            LoadedRikos.Remove(_registrySweepKeys[i]);

        if (_registrySweepKeys.Count > 0)
            LogPerf($"registry SWEEP removed={_registrySweepKeys.Count} remaining={LoadedRikos.Count}");
    }

    // =========================
    // Registry-based lifecycle (SERVER)
    // =========================
    private static void UpdateLastSeenForLoadedRikos()
    {
        // Every 12 s, writes the current time into LastSeenTime for each loaded, known, non-killed
        // Riko within 120 m of any origin, comparing squared distances against 14400. The TTL
        // purge reads this stamp for its idle limit.
        float now = Time.time;
        if (now < NextSeenUpdateTime)
            return;
        NextSeenUpdateTime = now + Riko_SeenUpdateInterval_Seconds;

        if (LoadedRikos.Count == 0)
            return;

        if (OriginPositions.Count == 0)
            return;

        // 120m 반경, squared distance
        float seenRadiusSqr = Riko_SeenRadius_Meters * Riko_SeenRadius_Meters;
        long nowS = GetNowSeconds();

        // Prevent pile-up: occasional sweep
        SweepRegistryInvalidEntriesIfNeeded();

        foreach (KeyValuePair<ZDOID, ZNetView> kv in LoadedRikos)
        {
            ZNetView nv = kv.Value;
            if (nv == null || !nv.IsValid())
                continue;

            string prefab = Utils.GetPrefabName(nv.gameObject.name);
            if (string.IsNullOrEmpty(prefab) || !DefByPrefab.ContainsKey(prefab))
                continue;

            ZDO zdo = null;
            try { zdo = nv.GetZDO(); } catch { }

            if (zdo != null)
            {
                int killed = 0;
                try { killed = zdo.GetInt(ZdoKey_Killed, 0); } catch { }
                if (killed == 1)
                    continue;
            }

            Vector3 pos = nv.transform.position;
            bool seen = false;

            for (int j = 0; j < OriginPositions.Count; j++)
            {
                if ((OriginPositions[j] - pos).sqrMagnitude <= seenRadiusSqr)
                {
                    seen = true;
                    break;
                }
            }

            if (seen)
            {
                try
                {
                    if (zdo != null)
                        zdo.Set(ZdoKey_LastSeenTime, nowS);
                }
                catch { }
            }
        }

        LogPerf($"SeenUpdate tick interval={Riko_SeenUpdateInterval_Seconds:0.0} loaded={LoadedRikos.Count} origins={OriginPositions.Count}");
    }

    /// <summary>
    /// Destroys a killed object once its DestroyAt has passed, where 0 counts as now. When the
    /// object is present in the scene it goes through its loaded view; otherwise its ZDO is
    /// destroyed directly.
    /// </summary>
    private static void TryDestroyKilledRikoFromZdo(ZDO zdo, string prefabName, long nowS, string reason)
    {
        if (zdo == null || string.IsNullOrEmpty(prefabName))
            return;

        long destroyAt = 0L;
        try { destroyAt = zdo.GetLong(ZdoKey_DestroyAt, 0L); } catch { }
        if (destroyAt <= 0L)
            destroyAt = nowS;

        if (nowS < destroyAt)
            return;

        GameObject loadedGo = null;
        try
        {
            if (ZNetScene.instance != null)
                loadedGo = ZNetScene.instance.FindInstance(zdo.m_uid);
        }
        catch
        {
            loadedGo = null;
        }

        if (loadedGo != null)
        {
            ZNetView loadedNv = null;
            try { loadedNv = loadedGo.GetComponent<ZNetView>(); } catch { }
            if (loadedNv != null && loadedNv.IsValid())
            {
                DestroyKilledLoadedRiko(loadedNv, prefabName, reason, false);
                return;
            }
        }

        ForceDestroyZDO_AndEnqueue(zdo, prefabName, reason + " notLoaded");
    }

    /// <summary>
    /// Fast path, run every 0.2 s over the loaded registry only, so a loaded object that is killed
    /// and due is removed within about 0.2 s of its DestroyAt instead of waiting for the 20 s scan.
    /// playFx is false on this path.
    /// </summary>
    private static void ProcessLoadedDestroyDueFast()
    {
        float now = Time.time;
        if (now < NextLoadedDestroyCheckTime)
            return;
        NextLoadedDestroyCheckTime = now + Riko_LoadedDestroyCheckInterval_Seconds;

        if (LoadedRikos.Count == 0)
            return;

        long nowS = GetNowSeconds();
        SweepRegistryInvalidEntriesIfNeeded();

        foreach (KeyValuePair<ZDOID, ZNetView> kv in LoadedRikos)
        {
            ZNetView nv = kv.Value;
            if (nv == null || !nv.IsValid())
                continue;

            ZDO zdo = null;
            try { zdo = nv.GetZDO(); } catch { }
            if (zdo == null)
                continue;

            int killed = 0;
            try { killed = zdo.GetInt(ZdoKey_Killed, 0); } catch { }
            if (killed != 1)
                continue;

            // killed == 1 인 객체만 빠른 경로 체크
            long destroyAt = 0L;
            try { destroyAt = zdo.GetLong(ZdoKey_DestroyAt, 0L); } catch { }
            if (destroyAt <= 0L)
                destroyAt = nowS;

            if (nowS < destroyAt)
                continue;

            string prefab = Utils.GetPrefabName(nv.gameObject.name);
            if (string.IsNullOrEmpty(prefab) || !DefByPrefab.ContainsKey(prefab))
                continue;

            DestroyKilledLoadedRiko(nv, prefab, "LoadedFastDue", false);
        }
    }

    /// <summary>
    /// Every 20 s, and only while at least one Riko is loaded, scans all ZDOs of every definition
    /// and destroys killed ones whose DestroyAt has passed, whether loaded or not. A prefab whose
    /// scan throws is skipped for this round.
    /// </summary>
    private static void ProcessScheduledDestroyForLoadedRikos()
    {
        float now = Time.time;
        if (now < NextDestroyScanTime)
            return;
        NextDestroyScanTime = now + Riko_DestroyScanInterval_Seconds;

        if (ZNet.instance == null || !ZNet.instance.IsServer())
            return;

        if (ZDOMan.instance == null)
            return;

        // loaded 객체가 하나도 없으면 싸게 종료한다.
        if (LoadedRikos.Count == 0)
            return;

        long nowS = GetNowSeconds();

        int scannedPrefabs = 0;
        int scannedZdos = 0;
        int dueCount = 0;

        for (int i = 0; i < Defs.Length; i++)
        {
            LivingContainerDef def = Defs[i];
            if (def == null || string.IsNullOrEmpty(def.Prefab))
                continue;

            int state = 0;
            ScanZdos.Clear();

            bool done = false;
            int guard = 0;
            try
            {
                while (!done && guard < 10000)
                {
                    done = ZDOMan.instance.GetAllZDOsWithPrefabIterative(def.Prefab, ScanZdos, ref state);
                    guard++;
                }
            }
            catch
            {
                ScanZdos.Clear();
                continue;
            }

            scannedPrefabs++;
            scannedZdos += ScanZdos.Count;

            for (int z = 0; z < ScanZdos.Count; z++)
            {
                ZDO zdo = ScanZdos[z];
                if (zdo == null)
                    continue;

                int killed = 0;
                try { killed = zdo.GetInt(ZdoKey_Killed, 0); } catch { }
                if (killed != 1)
                    continue;

                long destroyAt = 0L;
                try { destroyAt = zdo.GetLong(ZdoKey_DestroyAt, 0L); } catch { }
                if (destroyAt <= 0L)
                    destroyAt = nowS;

                if (nowS < destroyAt)
                    continue;

                // killed == 1 이고 destroyAt이 지난 객체만 처리
                dueCount++;
                TryDestroyKilledRikoFromZdo(zdo, def.Prefab, nowS, "ScheduledDestroy due");
            }

            ScanZdos.Clear();
        }

        LogPerf($"DestroyScan tick interval={Riko_DestroyScanInterval_Seconds:0.0} " +
                $"prefabs={scannedPrefabs} scannedZdos={scannedZdos} dueKilled={dueCount}");
    }

    /// <summary>
    /// Incremental empty-inventory watcher. A round starts at most every 30 s and only when a Riko
    /// is known. Each call fetches one more slice of the current definition's ZDOs and processes
    /// them once that definition is complete. Objects that are not killed, not in use and empty are
    /// destroyed at once when unloaded. Loaded ones are marked killed with DestroyAt set to now
    /// plus the rounded-up delay, play the vanish effect, and are destroyed at once when the delay
    /// is 0.
    /// </summary>
    private static void TryRunEmptyWatcher_Server()
    {
        if (!Magic_Supremacy.LivingContainerConfig.IsRikoEnabled())
            return;
        if (ZNet.instance == null || !ZNet.instance.IsServer())
            return;
        if (ZDOMan.instance == null)
            return;

        if (!_emptyWatcherInProgress && !HasAnyKnownRikoInWorld())
            return;

        float now = Time.time;

        if (!_emptyWatcherInProgress && now < _emptyWatcherNextRunTime)
            return;

        // Cache cleanup and hash resolution run before any empty check in this call.
        CleanupItemsCacheIfNeeded();
        EnsureZdoVarHashes();

        BuildDefCache();

        // 새 워치 시작
        if (!_emptyWatcherInProgress)
        {
            _emptyWatcherInProgress = true;
            _emptyWatcherPrefabIndex = 0;
            _emptyWatcherSectorIndex = 0;
            _emptyWatcherZdos.Clear();
            _emptyWatcherNextRunTime = now + Riko_EmptyWatcherInterval_Seconds;
        }

        // 현재 진행 중인 prefab 찾기
        string currentPrefab = null;
        // Skips null or unnamed definitions; an index past the end finishes the round.
        while (_emptyWatcherPrefabIndex < Defs.Length)
        {
            LivingContainerDef def = Defs[_emptyWatcherPrefabIndex];
            if (def != null && !string.IsNullOrEmpty(def.Prefab))
            {
                currentPrefab = def.Prefab;
                break;
            }
            _emptyWatcherPrefabIndex++;
        }

        if (currentPrefab == null)
        {
            _emptyWatcherInProgress = false;
            return;
        }

        bool done;
        try
        {
            done = ZDOMan.instance.GetAllZDOsWithPrefabIterative(currentPrefab, _emptyWatcherZdos, ref _emptyWatcherSectorIndex);
        }
        catch
        {
            _emptyWatcherInProgress = false;
            _emptyWatcherZdos.Clear();
            return;
        }

        // Gathered ZDOs stay in _emptyWatcherZdos until this definition's walk finishes on a later
        // call.
        if (!done)
        {
            // 아직 같은 prefab의 다음 sector가 남아 있음
            return;
        }

        int totalZdos = 0;
        int skippedKilled = 0;
        int skippedInUse = 0;
        int skippedNotEmpty = 0;
        int markedKilled = 0;
        int immediateLoaded = 0;
        int immediateNotLoaded = 0;

        long nowS = GetNowSeconds();
        LivingContainerDef currentDef;
        bool hasCurrentDef = DefByPrefab.TryGetValue(currentPrefab, out currentDef);

        for (int i = 0; i < _emptyWatcherZdos.Count; i++)
        {
            ZDO zdo = _emptyWatcherZdos[i];
            if (zdo == null)
                continue;

            totalZdos++;

            int killed = 0;
            long destroyAt = 0L;

            try { killed = zdo.GetInt(ZdoKey_Killed, 0); } catch { }
            try { destroyAt = zdo.GetLong(ZdoKey_DestroyAt, 0L); } catch { }

            // 이미 죽임 상태면 추가 처리 불필요
            if (killed == 1)
            {
                skippedKilled++;
                continue;
            }

            // A set DestroyAt also counts as already scheduled for removal, even when Killed is
            // not 1.
            if (destroyAt > 0L)
            {
                skippedKilled++;
                continue;
            }

            // 사용 중이면 스킵
            int inUse = 0;
            try
            {
                // An unresolved in-use hash leaves inUse at 0, so this check has no effect.
                if (_hashInUse != 0)
                    inUse = zdo.GetInt(_hashInUse, 0);
            }
            catch
            {
                inUse = 0;
            }

            if (inUse != 0)
            {
                skippedInUse++;
                continue;
            }

            // items가 비었는지 확인
            int decodedCount;
            int itemsLen;
            string itemsPreview;
            if (!ZdoInventoryIsEmptyDecoded_Cached(currentPrefab, zdo, out decodedCount, out itemsLen, out itemsPreview))
            {
                skippedNotEmpty++;
                continue;
            }

            // 지연 파괴 설정 계산
            long delaySeconds = 0L;

            // The delay is rounded up to whole seconds: DestroyDelay 1 gives 1 s, 0.3 also gives 1
            // s, and 0 gives none.
            if (hasCurrentDef && currentDef != null && currentDef.DestroyDelay > 0f)
                delaySeconds = Mathf.CeilToInt(currentDef.DestroyDelay);

            long destroyAtCalc = nowS + delaySeconds;

            GameObject loadedGoEarly = null;
            try
            {
                if (ZNetScene.instance != null)
                    loadedGoEarly = ZNetScene.instance.FindInstance(zdo.m_uid);
            }
            catch
            {
                loadedGoEarly = null;
            }

            // Unloaded objects skip the mark and the effect and are destroyed at once.
            if (loadedGoEarly == null)
            {
                // 로드되지 않은 상태에서 비어 있으면 즉시 제거.
                // ZNetScene.FindInstance 단일 UID 조회만 사용하고 FindObjectsOfType/광역 스캔은 하지 않는다.
                ForceDestroyZDO_AndEnqueue(zdo, currentPrefab, "EmptyWatcher notLoaded immediate");
                immediateNotLoaded++;
                continue;
            }

            // The mark fails when ownership cannot be taken or a mark already exists; in that case
            // nothing more happens to this object this round.
            bool markedNow = TryMarkKilledIfNeeded(zdo, currentPrefab, destroyAtCalc, "EmptyWatcher", null);
            if (markedNow)
                markedKilled++;

            if (!markedNow)
                continue;

            ZNetView loadedNvSafe = null;
            try
            {
                loadedNvSafe = loadedGoEarly.GetComponent<ZNetView>();
            }
            catch
            {
                loadedNvSafe = null;
            }

            if (loadedNvSafe == null || !loadedNvSafe.IsValid())
                continue;

            TriggerLoadedRikoVanishWithFx(loadedNvSafe, currentPrefab, "EmptyWatcher loaded");
            immediateLoaded++;

            // With a positive delay, the fast loaded pass or the scheduled scan destroys the
            // object once DestroyAt arrives.
            if (delaySeconds <= 0L)
            {
                DestroyKilledLoadedRiko(loadedNvSafe, currentPrefab, "EmptyWatcher loaded delay=0", false);
            }

        }

        LogWatcher($"server EmptyWatcher SUMMARY prefab={currentPrefab} " +
            $"scanned={totalZdos} skippedKilled={skippedKilled} skippedInUse={skippedInUse} skippedNotEmpty={skippedNotEmpty} " +
            $"markedKilled={markedKilled} immediateLoaded={immediateLoaded} immediateZdo={immediateNotLoaded} " +
            $"cacheSize={_itemsCache.Count}");

        // 다음 prefab으로
        _emptyWatcherPrefabIndex++;
        // Moving to the next definition resets the sector cursor and the gathered list; the round
        // ends after the last definition.
        _emptyWatcherSectorIndex = 0;
        _emptyWatcherZdos.Clear();

        if (_emptyWatcherPrefabIndex >= Defs.Length)
        {
            _emptyWatcherInProgress = false;
            // 다음 interval은 이미 시작 시점에 잡아둠
        }
    }
    /// <summary>
    /// Resolves the two ZDO variable hashes once. It reads the ZDOVars static fields by reflection
    /// when they exist and are non-zero, and otherwise hashes the names with GetStableHashCode.
    /// Returns at once when both are already set.
    /// </summary>
    private static void EnsureZdoVarHashes()
    {
        if (_hashInUse != 0 && _hashItems != 0)
            return;

        // 1) ZDOVars 정적 해시 우선(있으면)
        try
        {
            var f = AccessTools.Field(typeof(ZDOVars), "s_inUse");
            if (f != null)
            {
                object v = f.GetValue(null);
                if (v is int)
                {
                    int iv = (int)v;
                    if (iv != 0) _hashInUse = iv;
                }
            }
        }
        catch { }

        try
        {
            var f = AccessTools.Field(typeof(ZDOVars), "s_items");
            if (f != null)
            {
                object v = f.GetValue(null);
                if (v is int)
                {
                    int iv = (int)v;
                    if (iv != 0) _hashItems = iv;
                }
            }
        }
        catch { }

        // 2) fallback: 문자열 해시 직접 계산
        if (_hashInUse == 0)
        {
            try { _hashInUse = "InUse".GetStableHashCode(); } catch { }
        }
        if (_hashItems == 0)
        {
            try { _hashItems = "items".GetStableHashCode(); } catch { }
        }
    }

    /// <summary>
    /// Cheap fingerprint for the items cache rather than a full hash. It mixes the length, up to 16
    /// leading bytes, and up to 16 trailing bytes not already taken from the head, using 31 as the
    /// multiplier. For a 20-byte blob it mixes bytes 0 to 15, then 19 down to 16. Empty or null
    /// input gives 0.
    /// </summary>
    private static int ComputeQuickHash(byte[] data)
    {
        // 완벽 해시가 목적이 아니라 "캐시 키" 용도
        // length + 앞/뒤 바이트 몇 개만 섞어서 빠르게 계산
        if (data == null || data.Length == 0)
            return 0;

        int h = 17;
        int len = data.Length;
        h = h * 31 + len;

        int headCount = Mathf.Min(OriginPickGuard, len);
        for (int i = 0; i < headCount; i++)
            h = h * 31 + data[i];

        int tailCount = Mathf.Min(OriginPickGuard, len - headCount);
        for (int i = 0; i < tailCount; i++)
            h = h * 31 + data[len - 1 - i];

        return h;
    }

    /// <summary>
    /// Decides whether a ZDO's stored inventory is empty; no item blob counts as not empty. A
    /// cached result is reused when the blob's length and quick hash match. Otherwise the blob is
    /// loaded into a throwaway Inventory sized from the prefab's config, or 4 by 1 when there is
    /// none, and its item count decides. A decoding exception is cached as not empty with count -2.
    /// itemsPreview is always returned empty.
    /// </summary>
    private static bool ZdoInventoryIsEmptyDecoded_Cached(string rootPrefabName, ZDO zdo, out int decodedCount, out int itemsLen, out string itemsPreview)
    {
        decodedCount = -1;
        itemsLen = -1;
        itemsPreview = "";

        if (zdo == null)
            return false;

        EnsureZdoVarHashes();

        byte[] bytes = null;
        try
        {
            if (_hashItems != 0)
                bytes = zdo.GetByteArray(_hashItems, null);
        }
        catch
        {
            bytes = null;
        }

        itemsLen = (bytes != null) ? bytes.Length : 0;

        if (bytes == null)
        {
            decodedCount = -1;
            return false;
        }

        int quick = ComputeQuickHash(bytes);

        ItemsCacheEntry cached;
        if (_itemsCache.TryGetValue(zdo.m_uid, out cached))
        {
            if (cached.ItemsLen == itemsLen && cached.QuickHash == quick)
            {
                // A cache hit refreshes the touch time, so entries in active use survive cleanup.
                cached.LastTouchTime = Time.time;
                _itemsCache[zdo.m_uid] = cached;

                decodedCount = cached.DecodedCount;
                return cached.IsEmpty;
            }
        }

        try
        {
            // 원본 ZDO를 건드리지 않기 위해 임시 인벤토리에 디코딩한 뒤 NrOfItems()로 판정한다.
            // 크기는 설정된 컨테이너 크기를 사용한다.
            int tmpWidth = 4;
            int tmpHeight = 1;

            Magic_Supremacy.LivingContainerConfig.RikoSpawnConfig cfg;
            if (Magic_Supremacy.LivingContainerConfig.RikoConfigs.TryGetValue(GetRikoId(rootPrefabName), out cfg))
            {
                try { tmpWidth = Mathf.Max(1, cfg.ContainerWidth.Value); } catch { tmpWidth = 4; }
                try { tmpHeight = Mathf.Max(1, cfg.ContainerHeight.Value); } catch { tmpHeight = 1; }
            }

            Inventory tmp = new Inventory("MS_Riko_tmp", null, tmpWidth, tmpHeight);

            ZPackage pkg = new ZPackage(bytes);
            tmp.Load(pkg);

            int n;
            try { n = tmp.NrOfItems(); }
            catch { n = 0; }
            decodedCount = n;

            bool empty = (n == 0);

            _itemsCache[zdo.m_uid] = new ItemsCacheEntry
            {
                ItemsLen = itemsLen,
                QuickHash = quick,
                IsEmpty = empty,
                DecodedCount = n,
                LastTouchTime = Time.time
            };

            return empty;
        }
        catch
        {
            decodedCount = -2;
            _itemsCache[zdo.m_uid] = new ItemsCacheEntry
            {
                ItemsLen = itemsLen,
                QuickHash = quick,
                IsEmpty = false,
                DecodedCount = -2,
                LastTouchTime = Time.time
            };
            return false;
        }
    }

    /// <summary>
    /// Runs at most every 60 s. Entries untouched for over 600 s are removed, or over 210 s when
    /// the cache holds more than 4096. If it is still above 4096 after that, up to 512 more entries
    /// are removed in dictionary enumeration order. Example: 4700 entries with 300 stale leaves
    /// 4400, and then 304 more are removed to reach 4096.
    /// </summary>
    private static void CleanupItemsCacheIfNeeded()
    {
        float now = Time.time;
        if (now < _itemsCacheNextCleanupTime)
            return;

        _itemsCacheNextCleanupTime = now + ItemsCacheCleanupInterval_Seconds;

        if (_itemsCache.Count == 0)
            return;

        float keepSeconds = (_itemsCache.Count > ItemsCacheMaxSize) ? 210f : ItemsCacheKeepSeconds;

        if (_itemsCacheKeysTmp == null)
            _itemsCacheKeysTmp = new List<ZDOID>(256);

        _itemsCacheKeysTmp.Clear();

        foreach (KeyValuePair<ZDOID, ItemsCacheEntry> kv in _itemsCache)
        {
            if (now - kv.Value.LastTouchTime > keepSeconds)
                _itemsCacheKeysTmp.Add(kv.Key);
        }

        for (int i = 0; i < _itemsCacheKeysTmp.Count; i++)
            _itemsCache.Remove(_itemsCacheKeysTmp[i]);

        if (_itemsCache.Count > ItemsCacheMaxSize)
        {
            _itemsCacheKeysTmp.Clear();

            int removeCount = Mathf.Min(_itemsCache.Count - ItemsCacheMaxSize, 512);
            foreach (KeyValuePair<ZDOID, ItemsCacheEntry> kv in _itemsCache)
            {
                _itemsCacheKeysTmp.Add(kv.Key);
                if (_itemsCacheKeysTmp.Count >= removeCount)
                    break;
            }

            for (int i = 0; i < _itemsCacheKeysTmp.Count; i++)
                _itemsCache.Remove(_itemsCacheKeysTmp[i]);
        }
    }

    #region Timer persistence helpers

    /// <summary>
    /// Makes the server the owner of a Riko before it writes or destroys. Returns true at once when
    /// the view already owns it; otherwise it claims through the view, and if that fails sets the
    /// ZDO owner to this session directly. Returns false on clients or when neither step succeeds,
    /// logging the final owner state.
    /// </summary>
    private static bool EnsureServerOwnership(ZNetView nv, ZDO zdo, string reason)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer())
            return false;

        bool owned = false;

        // 우선 ZNetView 기준으로 소유권 확보 시도
        try
        {
            if (nv != null && nv.IsValid())
            {
                if (nv.IsOwner())
                    return true;

                try { nv.ClaimOwnership(); } catch { }

                if (nv.IsOwner())
                    owned = true;
            }
        }
        catch { }

        // 최후의 수단: ZDO 직접 owner 부여
        try
        {
            if (!owned && zdo != null)
            {
                if (!zdo.IsOwner())
                    zdo.SetOwner(ZDOMan.GetSessionID());

                if (zdo.IsOwner())
                    owned = true;
            }
        }
        catch { }

        if (!owned)
        {
            bool nvOwner = false;
            bool zdoOwner = false;

            try { nvOwner = (nv != null && nv.IsValid() && nv.IsOwner()); } catch { }
            try { zdoOwner = (zdo != null && zdo.IsOwner()); } catch { }

            LogLife($"server Ownership FAIL reason={reason} uid={(zdo != null ? zdo.m_uid.ToString() : "null")} nvOwner={nvOwner} zdoOwner={zdoOwner}");
        }

        return owned;
    }

    /// <summary>
    /// Marks a ZDO for removal by setting Killed to 1 and DestroyAt to destroyAtS. Returns false
    /// without changes when the object is already killed or already has a DestroyAt, so an existing
    /// schedule is never moved, and when the server cannot take ownership. On success the object's
    /// items-cache entry is dropped, since the watcher skips marked objects from then on.
    /// </summary>
    private static bool TryMarkKilledIfNeeded(ZDO zdo, string prefab, long destroyAtS, string reason, ZNetView nvMaybe = null)
    {
        if (zdo == null || string.IsNullOrEmpty(prefab))
            return false;

        int killed = 0;
        long existingDestroyAt = 0L;
        try { killed = zdo.GetInt(ZdoKey_Killed, 0); } catch { }
        try { existingDestroyAt = zdo.GetLong(ZdoKey_DestroyAt, 0L); } catch { }

        // 이미 killed 상태면 덧씌우지 않음
        if (killed == 1)
            return false;

        // delayed vanish 중이면 destroyAt 덮어쓰기 금지
        if (existingDestroyAt > 0L)
            return false;

        // 소유권 확보 (서버 권한)
        if (!EnsureServerOwnership(nvMaybe, zdo, "MarkKilled(" + reason + ")"))
        {
            LogLife($"server MarkKilled SKIP_NOT_OWNER prefab={prefab} uid={zdo.m_uid} reason={reason}");
            return false;
        }

        try
        {
            zdo.Set(ZdoKey_Killed, 1);
            zdo.Set(ZdoKey_DestroyAt, destroyAtS);
        }
        catch
        {
            LogLife($"server MarkKilled SET_FAIL prefab={prefab} uid={zdo.m_uid} reason={reason}");
            return false;
        }

        // items 캐시 정리 (누수 방지)
        _itemsCache.Remove(zdo.m_uid);

        LogLife($"server MarkKilled OK prefab={prefab} uid={zdo.m_uid} destroyAt={destroyAtS} reason={reason}");
        return true;
    }

    /// <summary>
    /// Plays the vanish effect at most once per object. The VfxPlayed flag is set before spawning,
    /// so a spawn that fails is not retried. If reading or writing the flag throws, the effect is
    /// still attempted.
    /// </summary>
    private static bool TryPlayVfxOnce(ZDO zdo, LivingContainerDef def, GameObject go, string prefabName, string reason)
    {
        if (zdo == null || def == null || go == null)
            return false;

        try
        {
            if (zdo.GetInt(ZdoKey_VfxPlayed, 0) == 1)
                return false;

            zdo.Set(ZdoKey_VfxPlayed, 1);
        }
        catch
        {
        }

        bool spawned = SpawnVfx(def, go);
        LogLife($"server VFX PLAY prefab={prefabName} uid={zdo.m_uid} spawned={spawned} reason={reason}");
        return spawned;
    }

    /// <summary>
    /// Decrements the cached count once per object, guarded by the FinalDestroyCounted flag, and
    /// never below 0. The flag is set even when the prefab has no cache entry, in which case
    /// nothing is decremented. Example: a count of 2 becomes 1, and a second destroy path for the
    /// same object leaves it at 1.
    /// </summary>
    private static bool TryDecrementWorldCountOnFinalDestroy(ZDO zdo, string prefab, string reason)
    {
        if (zdo == null || string.IsNullOrEmpty(prefab))
            return false;

        try
        {
            if (zdo.GetInt(ZdoKey_FinalDestroyCounted, 0) == 1)
                return false;

            zdo.Set(ZdoKey_FinalDestroyCounted, 1);
        }
        catch
        {
        }

        int cur;
        if (!WorldCounts.TryGetValue(prefab, out cur))
            return false;

        int next = Mathf.Max(0, cur - 1);
        WorldCounts[prefab] = next;

        LogPerf($"WorldCounts FINAL_DEC prefab={prefab} {cur}->{next} reason={reason} uid={zdo.m_uid}");
        return true;
    }

    /// <summary>
    /// Plays the vanish effect on a loaded Riko without destroying it, after confirming server
    /// ownership and a known definition.
    /// </summary>
    private static void TriggerLoadedRikoVanishWithFx(ZNetView nv, string prefabName, string reason)
    {
        if (nv == null || !nv.IsValid())
            return;

        ZDO zdo = null;
        try { zdo = nv.GetZDO(); } catch { }

        if (!EnsureServerOwnership(nv, zdo, "TriggerLoadedVanish(" + reason + ")"))
            return;

        LivingContainerDef def;
        if (!DefByPrefab.TryGetValue(prefabName, out def) || def == null)
            return;

        bool vfxOk = TryPlayVfxOnce(zdo, def, nv.gameObject, prefabName, reason);
        LogLife($"server TriggerLoadedVanish prefab={prefabName} uid={(zdo != null ? zdo.m_uid.ToString() : "null")} ok={vfxOk} reason={reason}");
    }

    /// <summary>
    /// Final removal of a loaded Riko. It takes ownership, optionally plays the effect, decrements
    /// the count, then destroys the view; if destroying throws, the ZDO is destroyed directly.
    /// Without ownership nothing happens, and since the object stays killed, the next destroy pass
    /// tries again.
    /// </summary>
    private static void DestroyKilledLoadedRiko(ZNetView nv, string prefabName, string reason, bool playFx)
    {
        if (nv == null || !nv.IsValid())
            return;

        ZDO zdo = null;
        try { zdo = nv.GetZDO(); } catch { }

        if (!EnsureServerOwnership(nv, zdo, "DestroyLoaded(" + reason + ")"))
            return;

        LivingContainerDef def = null;
        DefByPrefab.TryGetValue(prefabName, out def);

        if (playFx && def != null)
            TryPlayVfxOnce(zdo, def, nv.gameObject, prefabName, reason);

        try
        {
            TryDecrementWorldCountOnFinalDestroy(zdo, prefabName, "LoadedDestroy(" + reason + ")");
            nv.Destroy();
            LogLife($"server LoadedDestroy OK prefab={prefabName} uid={(zdo != null ? zdo.m_uid.ToString() : "null")} playFx={playFx} reason={reason}");
        }
        catch
        {
            try
            {
                if (zdo != null)
                    ForceDestroyZDO_AndEnqueue(zdo, prefabName, "LoadedDestroyFallback(" + reason + ")");
            }
            catch { }
        }
    }

    /// <summary>
    /// Destroys the ZDO itself, for objects that are not loaded or whose view could not be
    /// destroyed. Ownership is taken for this session first; if the ZDO is still not owned, only a
    /// log is written. The items-cache entry is removed in every case.
    /// </summary>
    private static void ForceDestroyZDO_AndEnqueue(ZDO zdo, string prefabName, string reason)
    {
        if (zdo == null || ZDOMan.instance == null)
            return;

        try
        {
            if (!zdo.IsOwner())
                zdo.SetOwner(ZDOMan.GetSessionID());
        }
        catch { }

        try
        {
            if (zdo.IsOwner())
            {
                TryDecrementWorldCountOnFinalDestroy(zdo, prefabName, "DestroyZDO(" + reason + ")");
                ZDOMan.instance.DestroyZDO(zdo);
                LogLife($"server Enqueued DestroyZDO reason={reason} uid={zdo.m_uid}");
            }
            else
            {
                LogLife($"server DestroyZDO NOT_OWNER reason={reason} uid={zdo.m_uid}");
            }
        }
        catch { }

        _itemsCache.Remove(zdo.m_uid);
    }

    /// <summary>
    /// Incremental TTL and killed purge. A round starts at most every 45 s when a Riko is known and
    /// walks each definition's ZDOs one slice per call. Once a definition's list is complete,
    /// killed objects whose DestroyAt is unset or past are destroyed unless loaded, since the
    /// loaded passes handle those. Live objects get missing timestamps filled in, and live objects
    /// past both limits that are not loaded are marked and destroyed.
    /// </summary>
    private static void TryPurgeExpiredOrKilledRikoZDOs()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer())
            return;

        if (ZDOMan.instance == null)
            return;

        // 월드에 알려진 LC가 하나도 없으면 새 라운드는 시작하지 않음
        if (!PurgeInProgress && !HasAnyKnownRikoInWorld())
            return;

        float now = Time.time;

        // 새 스캔 라운드 시작
        if (PurgeInProgress == false)
        {
            if (now < NextTtlScanTime)
                return;

            NextTtlScanTime = now + Riko_TtlScanInterval_Seconds;
            PurgeInProgress = true;
            PurgePrefabIndex = 0;
            PurgeSectorIndex = 0;
            PurgeZdos.Clear();
        }

        // 현재 처리할 prefab 선택
        string prefab = null;
        while (PurgePrefabIndex < Defs.Length)
        {
            LivingContainerDef def = Defs[PurgePrefabIndex];
            if (def != null && !string.IsNullOrEmpty(def.Prefab))
            {
                prefab = def.Prefab;
                break;
            }
            PurgePrefabIndex++;
        }

        if (prefab == null)
        {
            // 할 일이 없음
            PurgeInProgress = false;
            return;
        }

        // 이번 프레임에 가져올 sector
        bool finishedPrefab = false;
        try
        {
            finishedPrefab = ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, PurgeZdos, ref PurgeSectorIndex);
        }
        catch
        {
            // 예외 나면 라운드 종료
            PurgeInProgress = false;
            return;
        }

        // 아직 이 prefab의 스캔이 진행 중이면 다음 프레임에 이어붙임
        // (finishedPrefab == false 이면 PurgeZdos 내용 유지)
        if (!finishedPrefab)
            return;

        // 여기 도달 = prefab 스캔 완료 -> PurgeZdos에 결과가 있음
        long nowS = GetNowSeconds();

        // 살아있는 객체: 스폰 후 TTL 경과 + 마지막으로 보인 뒤 grace 경과 시 제거
        long ttlSeconds = (long)(Riko_TTL_Minutes * 60.0f);
        // The limits come to 1200 s since spawn and 120 s since last seen. Example: an object
        // spawned 1500 s ago and last seen 200 s ago exceeds both and is purged, while one last
        // seen 60 s ago is kept.
        long graceSeconds = (long)(Riko_Grace_Minutes * 60.0f);

        for (int i = 0; i < PurgeZdos.Count; i++)
        {
            ZDO zdo = PurgeZdos[i];
            if (zdo == null)
                continue;

            int killed = 0;
            try { killed = zdo.GetInt(ZdoKey_Killed, 0); } catch { }

            if (killed == 1)
            {
                long killedAt = 0L;
                try { killedAt = zdo.GetLong(ZdoKey_DestroyAt, 0L); } catch { }

                // destroyAt 시각이 지난 경우 파괴
                if (killedAt <= 0L || nowS >= killedAt)
                {
                    // loaded 상태면 loaded 경로가 처리한다
                    try
                    {
                        // A loaded object is skipped here and left to the loaded destroy passes.
                        if (ZNetScene.instance.FindInstance(zdo.m_uid) != null)
                            continue;
                    }
                    catch { }

                    ForceDestroyZDO_AndEnqueue(zdo, prefab, "TTL killed=1 due");
                }
                continue;
            }

            // TTL 기준은 월드 시간이 아니라 실제 경과 시간(spawnTime / lastSeen)이다.
            // - ZDO에 값이 없으면 기준 시각만 기록하고 파괴하지 않는다.

            long spawnS = 0L;
            long lastSeenS = 0L;

            try
            {
                spawnS = zdo.GetLong(ZdoKey_SpawnTime, 0L);
                lastSeenS = zdo.GetLong(ZdoKey_LastSeenTime, 0L);
            }
            catch
            {
                continue;
            }

            // Objects without a spawn time get both stamps set to now and are judged on a later
            // round; a missing last-seen stamp is filled the same way. For such objects the clock
            // starts when the purge first sees them.
            if (spawnS <= 0L)
            {
                try { zdo.Set(ZdoKey_SpawnTime, nowS); } catch { }
                try { zdo.Set(ZdoKey_LastSeenTime, nowS); } catch { }
            }
            else if (lastSeenS <= 0L)
            {
                // Migration: 기존 zdo에 LastSeen이 없으면 지금 시각으로 기록
                try { zdo.Set(ZdoKey_LastSeenTime, nowS); } catch { }
            }
            else
            {
                long spawnS2 = nowS - spawnS;
                long idleS = nowS - lastSeenS;

                bool spawnExpired = spawnS2 >= ttlSeconds;
                bool idleExpired = idleS >= graceSeconds;

                if (spawnExpired && idleExpired)
                {
                    // loaded 상태면 건너뜀
                    try
                    {
                        if (ZNetScene.instance.FindInstance(zdo.m_uid) != null)
                            continue;
                    }
                    catch { }

                    // Marking sets Killed and DestroyAt on the ZDO before it is destroyed; the
                    // mark may be refused, but destruction goes ahead either way.
                    TryMarkKilledIfNeeded(zdo, prefab, nowS, "TTL expired", null);
                    ForceDestroyZDO_AndEnqueue(zdo, prefab, "TTL expired");
                }
            }
        }

        // 다음 호출에서 다음 prefab으로 진행
        PurgePrefabIndex++;
        // Advances to the next definition with a fresh cursor and list; after the last one the
        // round ends and the next round waits for NextTtlScanTime.
        PurgeSectorIndex = 0;
        PurgeZdos.Clear();

        if (PurgePrefabIndex >= Defs.Length)
        {
            PurgeInProgress = false;
        }
    }

    #endregion

    #region TimerDebug / Kill restore

    /// <summary>
    /// Runs whenever any networked object wakes and returns unless it is a Riko prefab. It attaches
    /// the pin and registry components. On the server it destroys a killed object whose DestroyAt
    /// is unset or past, with the effect, and keeps one that is still waiting. It then fills in a
    /// spawn time and the two once-only flags when they are absent.
    /// </summary>
    [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.Awake))]
    [HarmonyPostfix]
    private static void ZNetView_Awake_Postfix(ZNetView __instance)
    {
        // HARD CUT: disabled configs must NOT touch behavior/pins
        if (!Magic_Supremacy.LivingContainerConfig.IsRikoEnabled())
            return;
        if (__instance == null)
            return;

        GameObject go = __instance.gameObject;
        if (go == null)
            return;

        BuildDefCache();

        string prefabName = Utils.GetPrefabName(go.name);
        LivingContainerDef def;
        if (!DefByPrefab.TryGetValue(prefabName, out def))
            return;

        AttachPinComponent(go, def);
        EnsureRegistryComponent(go);

        ZDO zdo = null;
        try { zdo = __instance.GetZDO(); } catch { }

        if (zdo != null)
        {
            int killed = 0;
            long destroyAt = 0L;

            try { killed = zdo.GetInt(ZdoKey_Killed, 0); } catch { }
            try { destroyAt = zdo.GetLong(ZdoKey_DestroyAt, 0L); } catch { }

            // killed == 1 이면 destroyAt 시각까지 대기
            if (killed == 1 && (ZNet.instance != null && ZNet.instance.IsServer()))
            {
                long now = GetNowSeconds();

                // destroyAt=0 또는 도래 시각 도달이면 즉시 삭제
                if (destroyAt <= 0L || now >= destroyAt)
                {
                    DestroyKilledLoadedRiko(__instance, prefabName, "ZNetView.Awake killed due", true);
                    return;
                }

                // 아직 대기 시간이 남아있으면 삭제하지 않고 유지
                LogLife($"server KilledObject KEEP_UNTIL prefab={prefabName} uid={zdo.m_uid} now={now} destroyAt={destroyAt}");
            }

            // 스폰 시각 기록 (TTL 판단 기준)
            try
            {
                long nowS = GetNowSeconds();

                if (zdo.GetLong(ZdoKey_SpawnTime, 0L) <= 0L)
                    zdo.Set(ZdoKey_SpawnTime, nowS);

                // -1 serves as the default to tell an absent flag from a stored 0, so only missing
                // flags are written.
                if (zdo.GetInt(ZdoKey_VfxPlayed, -1) < 0)
                    zdo.Set(ZdoKey_VfxPlayed, 0);

                if (zdo.GetInt(ZdoKey_FinalDestroyCounted, -1) < 0)
                    zdo.Set(ZdoKey_FinalDestroyCounted, 0);
            }
            catch { }
        }
    }

    #endregion

    #region Container close -> remove if empty

    /// <summary>
    /// The prefix saves the open container into its out __state before Hide runs; Harmony passes
    /// the same value to the postfix, which processes it after Hide.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    private static class InventoryGui_Hide_Patch
    {
        private static void Prefix(InventoryGui __instance, out Container __state)
        {
            __state = (__instance != null) ? __instance.m_currentContainer : null;
        }

        private static void Postfix(Container __state)
        {
            if (__state != null)
                HandleContainerClosed(__state);
        }
    }
    /// <summary>
    /// Marks a Riko killed when it is closed with an empty inventory, on the server only. DestroyAt
    /// is now plus the delay rounded up to whole seconds. On a successful mark the effect plays
    /// once, and with no delay the object is destroyed at once. A non-empty inventory, an unknown
    /// prefab or a refused mark leaves it alone.
    /// </summary>
    private static void HandleContainerClosed(Container container)
    {
        if (container == null)
            return;

        if (ZNet.instance == null || !ZNet.instance.IsServer())
            return;

        BuildDefCache();

        GameObject go = container.gameObject;
        if (go == null)
            return;

        string prefabName = Utils.GetPrefabName(go.name);

        LivingContainerDef def;
        if (!DefByPrefab.TryGetValue(prefabName, out def))
            return;

        ZNetView nv = go.GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid())
            return;

        // 실제 items가 비었는지 반드시 확인
        Inventory inv = container.GetInventory();
        // The live Inventory object is checked here, unlike the watcher, which decodes the stored
        // ZDO blob.
        if (inv == null || inv.NrOfItems() != 0)
            return;

        // "비운 후" DestroyDelay(초)가 지나면 VFX + 파괴
        ZDO zdo = null;
        try { zdo = nv.GetZDO(); } catch { }
        if (zdo == null)
            return;

        long now = GetNowSeconds();

        long delaySeconds = 0L;
        if (def.DestroyDelay > 0f)
            delaySeconds = Mathf.CeilToInt(def.DestroyDelay);

        long destroyAt = now + delaySeconds;
        bool changed = TryMarkKilledIfNeeded(zdo, prefabName, destroyAt, "ContainerEmpty", nv);

        LogLife($"server ContainerEmpty MARK_KILLED prefab={prefabName} uid={zdo.m_uid} delay={def.DestroyDelay:0.00} destroyAt={destroyAt} now={now} changed={changed}");

        if (!changed)
            return;

        // 최초 1회 VFX 재생
        TriggerLoadedRikoVanishWithFx(nv, prefabName, "ContainerEmpty");

        // DestroyDelay = 0은 0.2초 검사 주기를 기다리지 않고 같은 틱에 즉시 제거한다.
        // 지연이 양수인 경우 loaded fast pass / scheduled destroy scan이 destroyAt 이후 지운다.
        if (delaySeconds <= 0L)
        {
            DestroyKilledLoadedRiko(nv, prefabName, "ContainerEmpty delay=0", false);
        }
    }

    #endregion

    #region Container capacity + default loot overrides

    /// <summary>
    /// Writes the configured width, height and default loot range onto the prefab template. Width
    /// and height are clamped to at least 1, loot counts to at least 0, and LootMax is raised to
    /// LootMin when lower. The write is skipped when the same values were already applied. Without
    /// a config entry or a Container, it returns without changes.
    /// </summary>
    private static void ApplyContainerConfigToPrefab(LivingContainerDef def, GameObject prefab)
    {
        if (def == null || prefab == null)
            return;

        Magic_Supremacy.LivingContainerConfig.RikoSpawnConfig cfg;
        if (!Magic_Supremacy.LivingContainerConfig.RikoConfigs.TryGetValue(GetRikoId(def), out cfg))
            return;

        Container container = prefab.GetComponent<Container>();
        if (container == null)
            return;

        PrefabContainerTuning desired = new PrefabContainerTuning
        {
            Width = Mathf.Max(1, cfg.ContainerWidth.Value),
            Height = Mathf.Max(1, cfg.ContainerHeight.Value),
            LootMin = Mathf.Max(0, cfg.ContainerLootMin.Value),
            LootMax = Mathf.Max(0, cfg.ContainerLootMax.Value)
        };

        if (desired.LootMax < desired.LootMin)
            desired.LootMax = desired.LootMin;

        PrefabContainerTuning current;
        if (AppliedPrefabTuning.TryGetValue(def.Prefab, out current) && current.Equals(desired))
            return;

        container.m_width = desired.Width;
        container.m_height = desired.Height;

        if (container.m_defaultItems != null)
        {
            container.m_defaultItems.m_dropMin = desired.LootMin;
            container.m_defaultItems.m_dropMax = desired.LootMax;
        }

        // Empty Watcher 수명과 충돌하지 않게 vanilla auto-destroy는 계속 끔
        container.m_autoDestroyEmpty = false;

        AppliedPrefabTuning[def.Prefab] = desired;
    }

    /// <summary>
    /// Runs before Container.Awake on every container and sets its width and height from config
    /// when its root object is a known Riko, so Awake sees the configured size. When set, the root
    /// override supplies the name.
    /// </summary>
    [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
    [HarmonyPrefix]
    private static void Container_Awake_ApplyRikoSize_Prefix(Container __instance)
    {
        if (__instance == null)
            return;

        GameObject go = __instance.m_rootObjectOverride != null ? __instance.m_rootObjectOverride.gameObject : __instance.gameObject;
        if (go == null)
            return;

        string prefabName = Utils.GetPrefabName(go.name);

        BuildDefCache();
        if (!DefByPrefab.ContainsKey(prefabName))
            return;

        Magic_Supremacy.LivingContainerConfig.RikoSpawnConfig cfg;
        if (!Magic_Supremacy.LivingContainerConfig.RikoConfigs.TryGetValue(GetRikoId(prefabName), out cfg))
            return;

        int width = Mathf.Max(1, cfg.ContainerWidth.Value);
        int height = Mathf.Max(1, cfg.ContainerHeight.Value);

        // Awake 직전에 설정된 크기로 고정한다.
        __instance.m_width = width;
        __instance.m_height = height;
    }

    /// <summary>
    /// Replaces the default drop list of a known Riko on the server owner before AddDefaultItems
    /// uses it. Each config line reads name,stackMin,stackMax,weight. Blank lines, lines starting
    /// with # or //, lines with fewer than four fields, unparsable numbers and unknown items are
    /// skipped. The weight is parsed with the invariant culture, so a dot is always the decimal
    /// separator. An empty LootTable leaves the table as it was.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Container), nameof(Container.AddDefaultItems))]
    private static void Container_AddDefaultItems_Prefix(Container __instance)
    {
        if (__instance == null)
            return;

        if (ZNet.instance == null || !ZNet.instance.IsServer())
            return;

        ZNetView nv = __instance.GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid() || !nv.IsOwner())
            return;

        string prefabName = Utils.GetPrefabName(nv.gameObject.name);

        BuildDefCache();
        if (!DefByPrefab.ContainsKey(prefabName))
            return;

        Magic_Supremacy.LivingContainerConfig.RikoSpawnConfig cfg;
        if (!Magic_Supremacy.LivingContainerConfig.RikoConfigs.TryGetValue(GetRikoId(prefabName), out cfg))
            return;

        DropTable table = __instance.m_defaultItems;
        if (table == null)
            return;

        string raw = cfg.LootTable?.Value ?? string.Empty;
        if (string.IsNullOrWhiteSpace(raw))
            return;

        string[] lines = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

        if (table.m_drops == null)
            table.m_drops = new List<DropTable.DropData>();

        // Clearing happens before parsing, so a non-empty LootTable whose lines are all invalid
        // leaves no drops.
        table.m_drops.Clear();

        foreach (string rawLine in lines)
        {
            string line = rawLine.Trim();

            // 빈 줄, 주석은 무시
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#") || line.StartsWith("//"))
                continue;

            string[] parts = line.Split(',');
            if (parts.Length < 4)
                continue;

            string itemName = parts[0].Trim();

            int stackMin;
            if (!int.TryParse(parts[1].Trim(), out stackMin))
                continue;

            int stackMax;
            if (!int.TryParse(parts[2].Trim(), out stackMax))
                continue;

            float weight;
            if (!float.TryParse(parts[3].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out weight))
                continue;

            GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(itemName);
            if (itemPrefab == null)
                continue;

            // Example: Coins,0,5,2.5 gives stackMin 1, stackMax 5 and weight 2.5. stackMax is
            // raised to the raw stackMin when smaller, and a negative weight becomes 0.
            DropTable.DropData d = new DropTable.DropData
            {
                m_item = itemPrefab,
                m_stackMin = Mathf.Max(1, stackMin),
                m_stackMax = Mathf.Max(stackMin, stackMax),
                m_weight = Mathf.Max(0f, weight),
                m_dontScale = false
            };

            table.m_drops.Add(d);
        }
    }
    #endregion

    #region Pin component (client)

    /// <summary>
    /// Adds or updates the pin component with the definition's pin settings; a definition without a
    /// pin sprite gets none.
    /// </summary>
    private static void AttachPinComponent(GameObject go, LivingContainerDef def)
    {
        if (go == null || def == null)
            return;

        if (string.IsNullOrEmpty(def.PinSprite))
            return;

        LivingContainerPinComponent pin = go.GetComponent<LivingContainerPinComponent>();
        if (pin == null)
            pin = go.AddComponent<LivingContainerPinComponent>();

        pin.PinSprite = def.PinSprite;
        pin.PinText = def.PinText ?? "";
        pin.PinAnimate = def.PinAnimate;
        pin.PinDoubleSize = def.PinDoubleSize;
    }

    /// <summary>
    /// Client-side minimap marker that follows its object. Update creates the pin once the minimap
    /// and the sprite are available, then moves it to the object's position every 5 s. When Riko is
    /// disabled in config, the pin is removed and the component destroys itself. The pin is not
    /// saved and is removed when the object is destroyed.
    /// </summary>
    private class LivingContainerPinComponent : MonoBehaviour
    {
        public string PinSprite;
        public string PinText;
        public bool PinAnimate;
        public bool PinDoubleSize;

        private Minimap.PinData _pin;

        private const float PinUpdateInterval_Seconds = 5f;
        private float _nextPinUpdateTime;

        void Update()
        {
            // HARD CUT: config disabled -> remove any pin & kill the component
            if (!Magic_Supremacy.LivingContainerConfig.IsRikoEnabled())
            {
                if (_pin != null && Minimap.instance != null)
                {
                    Minimap.instance.RemovePin(_pin);
                    _pin = null;
                }
                Destroy(this);
                return;
            }
            float now = Time.time;
            if (_pin != null)
            {
                if (now < _nextPinUpdateTime)
                    return;

                _nextPinUpdateTime = now + PinUpdateInterval_Seconds;
                _pin.m_pos = transform.position;
                return;
            }

            TryCreatePin();
        }

        /// <summary>
        /// Needs a sprite name, a minimap and the sprite in the plugin's loaded table; otherwise it
        /// returns, and Update tries again on the next frame.
        /// </summary>
        void TryCreatePin()
        {
            if (string.IsNullOrEmpty(PinSprite))
                return;

            if (Minimap.instance == null)
                return;

            if (Magic_Supremacy.Magic_SupremacyPlugin.PinSprites == null)
                return;

            Sprite icon;
            if (!Magic_Supremacy.Magic_SupremacyPlugin.PinSprites.TryGetValue(PinSprite, out icon) || icon == null)
                return;

            Minimap.PinData pin = Minimap.instance.AddPin(
                transform.position,
                Minimap.PinType.None,
                PinText ?? "",
                false,
                false,
                0L,
                default(Splatform.PlatformUserID)
            );

            pin.m_icon = icon;
            pin.m_animate = PinAnimate;
            pin.m_doubleSize = PinDoubleSize;
            pin.m_save = false;

            _pin = pin;
            _nextPinUpdateTime = Time.time + PinUpdateInterval_Seconds;
        }

        void OnDestroy()
        {
            if (_pin != null && Minimap.instance != null)
                Minimap.instance.RemovePin(_pin);
        }
    }

    #endregion

#region VFX

/// <summary>
/// Instantiates the vanish effect at the Riko's position and rotation. Returns false when there is
/// no effect name, scene, target or prefab, or when instantiation throws.
/// </summary>
private static bool SpawnVfx(LivingContainerDef def, GameObject go)
{
    if (def == null || string.IsNullOrEmpty(def.VfxPrefab))
        return false;

    if (ZNetScene.instance == null || go == null)
        return false;

    GameObject vfx = ZNetScene.instance.GetPrefab(def.VfxPrefab);
    if (vfx == null)
    {
        LogLife($"server VFX MISSING prefab={def.VfxPrefab}");
        return false;
    }

    try
    {
        // ZNetView가 있는 prefab은 네트워크로 동기화되고, 없으면 로컬에서만 재생된다.
        if (vfx.GetComponent<ZNetView>() != null)
        {
            bool ok = Object.Instantiate(vfx, go.transform.position, go.transform.rotation) != null;
            LogLife($"server VFX NET_SPAWN prefab={def.VfxPrefab} ok={ok}");
            return ok;
        }

        Object.Instantiate(vfx, go.transform.position, go.transform.rotation);
        LogLife($"server VFX LOCAL_SPAWN prefab={def.VfxPrefab} ok=true");
        return true;
    }
    catch (Exception ex)
    {
        LogLife($"server VFX SPAWN_FAIL prefab={def.VfxPrefab} error={ex.GetType().Name}");
        return false;
    }
}


#endregion

#region Spawn fix (adaptive spawn - no air float)

/// <summary>
/// Adds the stabilizer at most once and starts its settling routine; Init ignores repeated calls.
/// </summary>
private static void FixSpawnInsideGeometry(GameObject go)
{
    if (go == null)
        return;

    RikoSpawnStabilizer stabilizer = go.GetComponent<RikoSpawnStabilizer>();
    if (stabilizer == null)
        stabilizer = go.AddComponent<RikoSpawnStabilizer>();

    stabilizer.Init();
}

/// <summary>
/// One settling step. It lifts the object 0.35 m, looks for the first solid surface within 8 m
/// below a point 0.25 m higher still, and places the object 0.03 m above that hit; with no hit it
/// ends 0.10 m above where it started. If the body capsule then overlaps geometry, the object is
/// raised another 0.6 m.
/// </summary>
private static void StabilizeOnce(GameObject go)
{
    if (go == null)
        return;

    // 생성 직후 바닥 파고든 문제를 줄이기 위해
    // '위로 조금 띄운 뒤' 다시 아래로 안정화한다.
    Vector3 startPos = go.transform.position;
    go.transform.position = startPos + Vector3.up * 0.35f;

    Vector3 groundPoint;
    if (TryFindSolidBelow(go.transform.position + Vector3.up * 0.25f, 8f, out groundPoint))
    {
        go.transform.position = groundPoint + Vector3.up * 0.03f;
    }
    else
    {
        go.transform.position = startPos + Vector3.up * 0.10f;
    }

    if (IsBodyOverlapping(go.transform.position))
    {
        go.transform.position += Vector3.up * 0.6f;
    }
}

/// <summary>
/// Casts down from origin for up to maxDist against SolidMask. The hits are sorted by distance
/// because RaycastAll returns them unordered, and the nearest non-trigger collider is taken. The
/// result is lifted 0.02 m along that surface's normal. Returns false when nothing is hit.
/// </summary>
private static bool TryFindSolidBelow(Vector3 origin, float maxDist, out Vector3 ground)
{
    ground = origin;

    RaycastHit[] hits = Physics.RaycastAll(origin, Vector3.down, maxDist, SolidMask, QueryTriggerInteraction.Ignore);
    if (hits == null || hits.Length == 0)
        return false;

    Array.Sort(hits, delegate(RaycastHit a, RaycastHit b)
    {
        return a.distance.CompareTo(b.distance);
    });

    for (int i = 0; i < hits.Length; i++)
    {
        RaycastHit hit = hits[i];
        if (hit.collider == null) continue;
        if (hit.collider.isTrigger) continue;

        ground = hit.point + hit.normal * 0.02f;
        return true;
    }

    return false;
}

/// <summary>
/// Tests a capsule from 0.25 m to 1.05 m above basePos against SolidMask, with a radius of 0.2 m
/// taken from the Riko_LoadedDestroyCheckInterval_Seconds constant.
/// </summary>
private static bool IsBodyOverlapping(Vector3 basePos)
{
    Vector3 start = basePos + Vector3.up * 0.25f;
    Vector3 end = basePos + Vector3.up * 1.05f;
    float radius = Riko_LoadedDestroyCheckInterval_Seconds;

    return Physics.CheckCapsule(start, end, radius, SolidMask, QueryTriggerInteraction.Ignore);
}

/// <summary>
/// Settles a freshly spawned object three times: at once, on the next frame, and 0.35 s later; Init
/// starts the routine only once per object.
/// </summary>
private class RikoSpawnStabilizer : MonoBehaviour
{
    private bool _started;

    public void Init()
    {
        if (_started)
            return;

        _started = true;
        StartCoroutine(StabilizeRoutine());
    }

    private IEnumerator StabilizeRoutine()
    {
        StabilizeOnce(gameObject);
        yield return null;
        StabilizeOnce(gameObject);
        yield return new WaitForSeconds(0.35f);
        StabilizeOnce(gameObject);
    }
}

#endregion

    /// <summary>
    /// Picks a point at a random distance within the range, in a random horizontal direction, 2 m
    /// above the origin's height. Example: min 18, max 36 and a rolled radius of 25 place it 25 m
    /// away horizontally.
    /// </summary>
    private static Vector3 PickPoint(Vector3 o, float min, float max)
    {
        float r = UnityEngine.Random.Range(min, max);
        Vector2 dir = UnityEngine.Random.insideUnitCircle.normalized * r;
        return new Vector3(o.x + dir.x, o.y + 2f, o.z + dir.y);
    }

    /// <summary>
    /// Fills DefByPrefab once, applying config to each definition first; later calls return at
    /// once.
    /// </summary>
    private static void BuildDefCache()
    {
        if (DefByPrefab.Count > 0)
            return;

        for (int i = 0; i < Defs.Length; i++)
        {
            LivingContainerDef def = Defs[i];
            ApplyConfig(def);
            DefByPrefab[def.Prefab] = def;
        }
    }

    private static void RefreshDefsFromConfig()
    {
        for (int i = 0; i < Defs.Length; i++)
            ApplyConfig(Defs[i]);
    }

    /// <summary>
    /// Copies config into a definition with clamping. Interval is at least 1 s, chance lies in 0 to
    /// 1, the cap is at least 0, MinDistance is at least 0 with MaxDistance at least MinDistance,
    /// and MaxAltitude is at least MinAltitude. Example: MinDistance 18 with MaxDistance 10 gives a
    /// fixed 18 m. Definitions with no config entry keep their values.
    /// </summary>
    private static void ApplyConfig(LivingContainerDef def)
    {
        if (def == null)
            return;

        Magic_Supremacy.LivingContainerConfig.RikoSpawnConfig cfg;
        if (!Magic_Supremacy.LivingContainerConfig.RikoConfigs.TryGetValue(GetRikoId(def), out cfg))
            return;

        def.CheckInterval = Mathf.Max(1f, cfg.CheckInterval.Value);
        def.SpawnChance = Mathf.Clamp01(cfg.SpawnChance.Value);
        def.MaxInWorld = Mathf.Max(0, cfg.MaxInWorld.Value);
        def.MinDistance = Mathf.Max(0f, cfg.MinDistance.Value);
        def.MaxDistance = Mathf.Max(def.MinDistance, cfg.MaxDistance.Value);
        def.MinAltitude = cfg.MinAltitude.Value;
        def.MaxAltitude = Mathf.Max(def.MinAltitude, cfg.MaxAltitude.Value);
    }

    private static string GetRikoId(LivingContainerDef def)
    {
        if (def == null)
            return string.Empty;

        return GetRikoId(def.Prefab);
    }

    /// <summary>
    /// Strips the shared EncounterCreatureRiko prefix and _DO suffix to form the config key; for
    /// example, EncounterCreatureRikoSwamp_DO becomes Swamp. Names without both are returned
    /// unchanged, and null becomes empty.
    /// </summary>
    private static string GetRikoId(string prefabName)
    {
        string name = prefabName ?? string.Empty;

        const string prefix = "EncounterCreatureRiko";
        const string suffix = "_DO";

        if (!name.StartsWith(prefix, StringComparison.Ordinal) || !name.EndsWith(suffix, StringComparison.Ordinal))
            return name;

        return name.Substring(prefix.Length, name.Length - prefix.Length - suffix.Length);
    }

    /// <summary>
    /// 월드 시간이 아니라 ZNet 시각(없으면 UTC) 기준으로 초를 반환.
    /// </summary>
    private static long GetNowSeconds()
    {
        // Returns whole seconds from ZNet's time, as Ticks divided by 10,000,000; if that is not
        // positive or fails, UTC now is used instead. SpawnTime, LastSeenTime and DestroyAt all
        // come from here, so comparisons among them use this one clock.
        try
        {
            if (ZNet.instance != null)
            {
                DateTime rt = ZNet.instance.GetTime();
                long secs = rt.Ticks / 10000000L; // 1 tick = 100ns -> 1s = 10,000,000 ticks
                if (secs > 0)
                    return secs;
            }
        }
        catch { }

        // Fallback: 서버 장비 시간
        return DateTime.UtcNow.Ticks / 10000000L;
    }

    /// <summary>
    /// Settings for one Riko kind; DestroyDelay is in seconds and is rounded up wherever it is
    /// used.
    /// </summary>
    private class LivingContainerDef
    {
        public string Prefab;
        public Heightmap.Biome Biomes;

        public float CheckInterval;
        public float SpawnChance;

        public int MaxInWorld;
        public float MinDistance;
        public float MaxDistance;

        public float MinAltitude;
        public float MaxAltitude;

        public bool AllowInWater;
        public int MaxSpawnAttempts;

        // Empty -> wait -> vanish (seconds)
        public float DestroyDelay;

        public string VfxPrefab;

        public string PinSprite;
        public string PinText;
        public bool PinAnimate;
        public bool PinDoubleSize;
    }

    /// <summary>
    /// Last tuning applied to a prefab; Equals compares all four fields.
    /// </summary>
    private struct PrefabContainerTuning
    {
        public int Width;
        public int Height;
        public int LootMin;
        public int LootMax;

        public bool Equals(PrefabContainerTuning other)
        {
            return Width == other.Width
                && Height == other.Height
                && LootMin == other.LootMin
                && LootMax == other.LootMax;
        }
    }

    /// <summary>
    /// Reasons TryGetRikoSpawnPoint can reject a point, tallied per attempt in TrySpawnAtPosition.
    /// </summary>
    private enum GroundFail
    {
        None,
        WorldGenNoHeight,
        RaycastNoHit,
        WrongBiome,
        InWater,
        WaterTooDeep,
        OceanDepth,
        Lava,
        Altitude,
        Overlap,
        MistlandsBlocked
    }
    /// <summary>
    /// Layers treated as solid by every ground ray, headroom test and overlap test.
    /// </summary>
    private static readonly int SolidMask = LayerMask.GetMask(
        "terrain",
        "static_solid",
        "Default",
        "piece",
        "vehicle"
    );

    #region Lightweight registry component

    /// <summary>
    /// Adds its object to LoadedRikos on Awake when it is a valid Riko with a ZDO, and removes it
    /// when destroyed. An object that failed to register keeps the default id, so its OnDestroy
    /// does nothing.
    /// </summary>
    private class LivingContainerRegistryComponent : MonoBehaviour
    {
        private ZNetView _nview;
        private ZDOID _uid;
        private string _prefab;

        void Awake()
        {
            try
            {
                _nview = GetComponent<ZNetView>();
                if (_nview == null || !_nview.IsValid())
                    return;

                _prefab = Utils.GetPrefabName(gameObject.name);

                BuildDefCache();
                if (!DefByPrefab.ContainsKey(_prefab))
                    return;

                ZDO zdo = null;
                try { zdo = _nview.GetZDO(); } catch { }
                if (zdo == null)
                    return;

                _uid = zdo.m_uid;
                RegisterLoadedRiko(_uid, _nview, _prefab);
            }
            catch
            {
            }
        }

        void OnDestroy()
        {
            try
            {
                if (_uid != default(ZDOID))
                    UnregisterLoadedRiko(_uid);
            }
            catch
            {
            }
        }
    }

    #endregion
}
