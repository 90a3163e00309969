// The start: does the mod loader's part and the game's part, and no more. It loads the plug-in
// through the loader replacement, wakes the game's databases, lets a local player live a few
// frames and shuts down. What the plug-in logs is printed by the loader's console listener.
// The first argument, if any, is the loader's root folder (default: BepInEx beside this program).
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

if (args.Length > 0) Paths.BepInExRootPath = Path.GetFullPath(args[0]);

// The mod loader: finds the [BepInPlugin] class and starts it (its Awake runs).
Chainloader.LoadPlugins(typeof(Magic_Supremacy.Magic_SupremacyPlugin).Assembly);

// The game: a local world (this process is its server), its prefab scene and item database,
// then the local player spawns from the parts of the game's player prefab.
new GameObject("_ZNet").AddComponent<ZNet>();
new GameObject("_NetScene").AddComponent<ZNetScene>();
var main = new GameObject("_GameMain");
main.AddComponent<ObjectDB>();
main.AddComponent<ZoneSystem>();
main.AddComponent<Hud>();
main.AddComponent<MessageHud>();
var body = new GameObject("Player");
body.AddComponent<Rigidbody>();
body.AddComponent<CapsuleCollider>();
body.AddComponent<ZNetView>();
body.AddComponent<ZSyncAnimation>();
body.AddComponent<CharacterAnimEvent>();
Player.m_localPlayer = body.AddComponent<Player>();
Engine.RunFrames(100);
Console.WriteLine($"ObjectDB holds {ObjectDB.instance.m_items.Count} items and {ObjectDB.instance.m_recipes.Count} recipes; " +
	$"ZNetScene holds {ZNetScene.instance.m_prefabs.Count} prefabs.");

// The game closes: the plug-in's OnDestroy saves its config.
Chainloader.Unload();
Console.WriteLine($"Config saved to {Path.Combine(Paths.ConfigPath, "Solrirex.Magic_Supremacy.cfg")}");
