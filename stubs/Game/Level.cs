// Stand-in for the game's scene: a small built-in level and the boot entry that loads the
// plug-ins, builds the level, starts the network as host and starts the round. Art is blank.
//   Outside (ground at y 0): players 0, 1, 2 at x 0, 3, -3; a wall at z -8; a ladder at
//   (-6, 0, 6) up to a platform at height 4; the main entrance at (6, 0, 6); the ship at (-20, 0, -20).
//   Inside (floor at y -100): the exit at (0, -100, -16); an unlocked door at (-4, -100, -10) and
//   a locked one at (4, -100, -10); two culling tiles, z -20..0 and 0..20.
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using LethalCompanyInputUtils;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;

/// <summary>
/// Everything is built from code in one pass before the host starts. The round object stays
/// inactive while its managers, players, time of day and HUD are filled in, so Unity runs its Awake
/// only after all of them exist. Players keeps spawn order, which makes Local player 0, the only
/// player whose camera starts enabled.
/// </summary>
public static class Game
{
    public const float InsideFloorY = -100f;
    public static PlayerControllerB[] Players { get; private set; }
    public static PlayerControllerB Local => Players[0];
    public static InputActionAsset Actions { get; private set; }

    /// <summary>Loads the input library's plug-in and then the given ones, builds the level, hosts and starts the round.</summary>
    public static void Boot(string configFolder, params Type[] plugins)
    {
        // The config folder is set directly here, whereas BepInEx derives it from the game's
        // folder and keeps the setter private.
        Paths.ConfigPath = configFolder;
        // Plug-ins are taken from this list in the order given, with the input library first,
        // whereas BepInEx finds them by scanning the plug-in assemblies on disk and orders them by
        // their declared dependencies.
        Chainloader.Load(new[] { typeof(LethalCompanyInputUtilsPlugin) }.Concat(plugins).ToArray());
        BuildLevel();
        NetworkManager.Singleton.StartHost();
        EngineLoop.Frame();
    }

    /// <summary>Hosts again after leaving the lobby, and starts the round.</summary>
    public static void Rehost()
    {
        NetworkManager.Singleton.StartHost();
        StartOfRound.Instance.Start();
    }

    static GameObject Obj(string name, Vector3 position, Transform parent = null, params Type[] components)
    {
        var go = new GameObject(name, components);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.position = position;
        return go;
    }

    static T Box<T>(string name, Vector3 center, Vector3 size, int layer, bool trigger, Transform parent = null) where T : Component
    {
        GameObject go = Obj(name, center, parent);
        go.layer = layer;
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.isTrigger = trigger;
        return typeof(T) == typeof(BoxCollider) ? box as T : go.AddComponent<T>();
    }

    static Light Lamp(string name, Transform parent, bool on)
    {
        var light = Obj(name, parent.position + Vector3.up * 1.6f, parent).AddComponent<Light>();
        light.enabled = on;
        light.gameObject.AddComponent<HDAdditionalLightData>();
        return light;
    }

    static void BuildLevel()
    {
        new GameObject("NetworkManager").AddComponent<NetworkManager>();
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        GameObject maneater = BuildManeaterPrefab();

        var settings = new GameObject("IngamePlayerSettings").AddComponent<IngamePlayerSettings>();
        settings.playerInput = settings.gameObject.AddComponent<PlayerInput>();
        Actions = settings.playerInput.actions = new InputActionAsset();
        Actions.actions.AddRange(new[] { new InputAction("Move", "<Keyboard>/wasd", true), new InputAction("Look", "<Mouse>/delta", true),
            new InputAction("Sprint", "<Keyboard>/leftShift", true), new InputAction("Jump", "<Keyboard>/space", true) });
        var menu = new GameObject("QuickMenu").AddComponent<QuickMenuManager>();

        // Geometry: layer 8 is floors, 9 walls and interactables, 13 the ship's room.
        Box<BoxCollider>("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(120f, 1f, 120f), 8, false);
        Box<BoxCollider>("Wall", new Vector3(0f, 1.5f, -8f), new Vector3(20f, 3f, 0.5f), 9, false);
        Box<BoxCollider>("LadderPlatform", new Vector3(-6f, 3.5f, 9f), new Vector3(4f, 1f, 6f), 8, false);
        Box<BoxCollider>("InsideFloor", new Vector3(0f, InsideFloorY - 0.5f, 0f), new Vector3(40f, 1f, 40f), 8, false);
        // Walkable ground is registered by hand as flat boxes of zero height that match the floors
        // above, whereas Unity bakes a navigation mesh from the scene's geometry.
        NavMesh.Areas.Add(new Bounds(Vector3.zero, new Vector3(120f, 0f, 120f)));
        NavMesh.Areas.Add(new Bounds(new Vector3(-6f, 4f, 9f), new Vector3(4f, 0f, 6f)));
        NavMesh.Areas.Add(new Bounds(new Vector3(0f, InsideFloorY, 0f), new Vector3(40f, 0f, 40f)));

        var ladder = Box<InteractTrigger>("Ladder", new Vector3(-6f, 2f, 6f), new Vector3(1f, 4f, 0.4f), 9, true);
        ladder.isLadder = true;
        ladder.hoverTip = "Climb : [LMB]";
        ladder.ladderHorizontalPosition = Obj("LadderHorizontal", new Vector3(-6f, 0f, 5.7f), ladder.transform).transform;
        ladder.bottomOfLadderPosition = Obj("LadderBottom", new Vector3(-6f, 0f, 5.4f), ladder.transform).transform;
        ladder.topOfLadderPosition = Obj("LadderTop", new Vector3(-6f, 4f, 7f), ladder.transform).transform;
        ladder.ladderPlayerPositionNode = Obj("LadderPlayerNode", new Vector3(-6f, 0f, 5.6f), ladder.transform).transform;

        Entrance("MainEntrance", new Vector3(6f, 1.5f, 6f), new Vector3(6f, 0f, 4.8f), true, "Enter : [LMB]");
        Entrance("MainExit", new Vector3(0f, InsideFloorY + 1.5f, -16f), new Vector3(0f, InsideFloorY, -14.8f), false, "Exit : [LMB]");
        Door("Door", new Vector3(-4f, InsideFloorY + 1.25f, -10f), false);
        Door("LockedDoor", new Vector3(4f, InsideFloorY + 1.25f, -10f), true);

        var culling = new GameObject("OcclusionCuller").AddComponent<AdjacentRoomCullingModified>();
        var tileA = Obj("TileA", new Vector3(0f, InsideFloorY + 3f, -10f)).AddComponent<DungeonTile>();
        var tileB = Obj("TileB", new Vector3(0f, InsideFloorY + 3f, 10f)).AddComponent<DungeonTile>();
        tileA.neighbours = new[] { tileB };
        tileB.neighbours = new[] { tileA };
        culling.allTiles.AddRange(new[] { tileA, tileB });

        var round = new GameObject("StartOfRound");
        round.SetActive(false);
        var start = round.AddComponent<StartOfRound>();
        var roundManager = round.AddComponent<RoundManager>();
        roundManager.outsideAINodes = new[] { Obj("OutsideNode0", new Vector3(0f, 0f, 15f)), Obj("OutsideNode1", new Vector3(-15f, 0f, 0f)) };
        roundManager.insideAINodes = new[] { Obj("InsideNode0", new Vector3(0f, InsideFloorY, -5f)), Obj("InsideNode1", new Vector3(0f, InsideFloorY, 10f)) };
        var level = ScriptableObject.CreateInstance<SelectableLevel>();
        level.PlanetName = "Test Moon";
        var enemyType = ScriptableObject.CreateInstance<EnemyType>();
        enemyType.enemyName = "Maneater";
        enemyType.enemyPrefab = maneater;
        level.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = enemyType, rarity = 10 });
        start.levels = new[] { level };
        menu.testAllEnemiesLevel = level;
        start.occlusionCuller = culling;
        start.shipInnerRoomBounds = Box<BoxCollider>("ShipInnerRoom", new Vector3(-20f, 2f, -20f), new Vector3(8f, 4f, 8f), 13, true);
        start.spectateCamera = new GameObject("SpectateCamera").AddComponent<Camera>();
        start.spectateCamera.enabled = false;
        var spawns = new[] { new Vector3(0f, 0f, 0f), new Vector3(3f, 0f, 0f), new Vector3(-3f, 0f, 0f) };
        start.playerSpawnPositions = spawns.Select((p, i) => Obj($"PlayerSpawn{i}", p).transform).ToArray();
        Players = spawns.Select((p, i) => Player(i, p, start, menu)).ToArray();
        start.allPlayerScripts = Players;
        start.activeCamera = Local.gameplayCamera;
        UnityEngine.Object.FindObjectOfType<GameNetworkManager>().localPlayerController = Local;

        var time = new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
        time.sunDirect = Obj("SunDirect", Vector3.up * 50f, time.transform).AddComponent<Light>();
        time.sunIndirect = Obj("SunIndirect", Vector3.up * 50f, time.transform).AddComponent<Light>();
        new GameObject("RadarCamera").AddComponent<ManualCameraRenderer>().targetedPlayer = Local;
        BuildHud();
        round.SetActive(true);
    }

    static PlayerControllerB Player(int index, Vector3 position, StartOfRound round, QuickMenuManager menu)
    {
        GameObject go = Obj($"Player{index}", position);
        go.layer = 3;
        var cc = go.AddComponent<CharacterController>();
        cc.radius = 0.4f;
        cc.center = Vector3.up;
        var p = go.AddComponent<PlayerControllerB>();
        p.thisController = cc;
        p.playersManager = round;
        p.quickMenuManager = menu;
        p.playerUsername = $"Player{index}";
        p.actualClientId = p.playerClientId = (ulong)index;
        p.gameplayCamera = Obj("Camera", position + Vector3.up * 1.6f, go.transform).AddComponent<Camera>();
        p.gameplayCamera.enabled = index == 0;
        p.nightVision = Lamp("NightVision", go.transform, true);
        p.nightVisionRadar = Lamp("NightVisionRadar", go.transform, true);
        p.playerBodyAnimator = Obj("Body", position, go.transform).AddComponent<Animator>();
        p.grabItemIcon = new Sprite { name = "GrabIcon" };
        return p;
    }

    static void Entrance(string name, Vector3 at, Vector3 point, bool toBuilding, string tip)
    {
        var entrance = Box<EntranceTeleport>(name, at, new Vector3(2f, 3f, 0.4f), 9, true);
        entrance.isEntranceToBuilding = toBuilding;
        entrance.entrancePoint = Obj("EntrancePoint", point, entrance.transform).transform;
        var trigger = entrance.gameObject.AddComponent<InteractTrigger>();
        trigger.hoverTip = tip;
    }

    static void Door(string name, Vector3 at, bool locked)
    {
        var door = Box<DoorLock>(name, at, new Vector3(1.5f, 2.5f, 0.3f), 9, true);
        door.isLocked = locked;
        door.doorPanel = Box<BoxCollider>("DoorPanel", at, new Vector3(1.5f, 2.5f, 0.2f), 9, false, door.transform);
        door.doorTrigger = door.gameObject.AddComponent<InteractTrigger>();
        door.doorTrigger.interactable = !locked;
        door.doorTrigger.hoverTip = "Use door : [LMB]";
        door.doorTrigger.disabledHoverTip = "Locked";
        door.doorTrigger.onInteract = p => door.OpenOrCloseDoor(p);
    }

    /// <summary>The Maneater: its baby container with bones, animator, tears, renderers and a collider; its baby item.</summary>
    static GameObject BuildManeaterPrefab()
    {
        // The enemy prefab is a live scene object kept under an inactive holder, whereas Unity
        // prefabs are assets. Because the holder is inactive, the prefab's components do not run
        // Awake while it waits to be spawned.
        var holder = new GameObject("Prefabs");
        holder.SetActive(false);
        GameObject root = Obj("CaveDweller", Vector3.zero, holder.transform);
        var ai = root.AddComponent<CaveDwellerAI>();
        GameObject baby = Obj("BabyContainer", Vector3.zero, root.transform);
        ai.babyContainer = baby;
        GameObject anim = Obj("BabyAnimContainer", Vector3.zero, baby.transform);
        anim.AddComponent<Animator>();
        Transform spine1 = Obj("Spine1", Vector3.up * 0.3f, anim.transform).transform;
        Obj("Spine3", Vector3.up * 0.45f, spine1);
        Transform leg = Obj("Spine2", Vector3.up * 0.25f, spine1).transform;
        foreach (string bone in new[] { "TopLeg_L", "TopLeg2_L", "TopFoot_L" }) leg = Obj(bone, leg.position - Vector3.right * 0.05f, leg).transform;
        Obj("BabyBody", Vector3.zero, baby.transform).AddComponent<SkinnedMeshRenderer>();
        Obj("RadarDot", Vector3.zero, baby.transform).AddComponent<MeshRenderer>().gameObject.layer = 14;
        Obj("ScanMesh", Vector3.zero, baby.transform).AddComponent<MeshRenderer>().gameObject.layer = 23;
        GameObject tears = Obj("Tears", Vector3.up * 0.4f, baby.transform);
        tears.AddComponent<ParticleSystem>();
        tears.AddComponent<ParticleSystemRenderer>();
        Box<EnemyAICollisionDetect>("BabyCollider", Vector3.up * 0.3f, Vector3.one * 0.5f, 19, true, baby.transform).mainScript = ai;
        ai.babyCryingAudio = Obj("BabyCryAudio", Vector3.zero, root.transform).AddComponent<AudioSource>();
        ai.babyCryingAudio.clip = new AudioClip("BabyCry");
        ai.scaredBabyVoiceSFX = new[] { new AudioClip("BabyScared0"), new AudioClip("BabyScared1") };
        var prop = Obj("CaveDwellerProp", Vector3.zero, root.transform).AddComponent<CaveDwellerPhysicsProp>();
        prop.itemProperties = ScriptableObject.CreateInstance<Item>();
        prop.itemProperties.itemName = "Maneater";
        prop.itemProperties.isScrap = true;
        prop.itemProperties.maxValue = 80;
        return root;
    }

    static void BuildHud()
    {
        var hud = new GameObject("HUD").AddComponent<HUDManager>();
        Transform deathScreen = Obj("DeathScreen", Vector3.zero, hud.transform, typeof(RectTransform)).transform;
        hud.SpectateBoxesContainer = Obj("SpectateBoxes", new Vector3(-300f, 0f, 0f), deathScreen, typeof(RectTransform)).transform;
        hud.holdButtonToEndGameEarlyText = Obj("HoldEndGameEarlyText", new Vector3(0f, -150f, 0f), deathScreen, typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        hud.holdButtonToEndGameEarlyText.gameObject.AddComponent<Image>();
        Obj("Icon", Vector3.zero, hud.holdButtonToEndGameEarlyText.transform);
        hud.holdButtonToEndGameEarlyText.text = "Vote to leave early : [Space] (hold)";
        hud.holdButtonToEndGameEarlyText.ForceMeshUpdate();
        hud.holdButtonToEndGameEarlyVotesText = Obj("VotesText", new Vector3(0f, -180f, 0f), deathScreen, typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        Local.cursorIcon = Obj("CursorIcon", Vector3.zero, hud.transform).AddComponent<Image>();
        Local.cursorTip = Obj("CursorTip", Vector3.zero, hud.transform).AddComponent<TextMeshProUGUI>();
    }
}
