// Stand-in for the game's own classes (global namespace): the round, the network and HUD
// managers, enemies, traps, interactables, items and levels, with the fields the plug-in reads
// and writes and plain bodies for the methods it patches or calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

/// <summary>
/// Each manager publishes itself through a static Instance set in Awake, so Instance stays null
/// until its GameObject is active. The other classes reach one another through those instances,
/// mainly GameNetworkManager's localPlayerController. Methods marked NoInlining stay as real calls,
/// so patches placed on them take effect.
/// </summary>
public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    /// <summary>Leaves the lobby: the network shuts down.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect() => NetworkManager.Singleton?.Shutdown();
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public SelectableLevel[] levels;
    public PlayerControllerB[] allPlayerScripts;
    public Transform[] playerSpawnPositions;
    public Camera spectateCamera, activeCamera;
    public bool overrideSpectateCamera, shipIsLeaving, inShipPhase, spectateCameraInGameOverMode;
    public Collider shipInnerRoomBounds;
    public AdjacentRoomCullingModified occlusionCuller;
    public int collidersAndRoomMaskAndDefault = 1 << 0 | 1 << 8 | 1 << 9 | 1 << 11;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => Instance = this;

    /// <summary>
    /// Empty here, whereas the game's Start does the round's setup.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    /// <summary>Revives the dead players at their spawn positions and gives the local player its camera back.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReviveDeadPlayers()
    {
        shipIsLeaving = overrideSpectateCamera = spectateCameraInGameOverMode = false;
        for (int i = 0; i < allPlayerScripts.Length; i++)
        {
            PlayerControllerB p = allPlayerScripts[i];
            p.health = 100;
            if (!p.isPlayerDead) continue;
            p.isPlayerDead = false;
            p.isInsideFactory = false;
            p.transform.position = playerSpawnPositions[i].position;
            if (p.thisController != null) p.thisController.enabled = true;
            if (p.deadBody != null) Destroy(p.deadBody.gameObject);
            p.deadBody = null;
        }
        PlayerControllerB local = GameNetworkManager.Instance.localPlayerController;
        SwitchCamera(local.gameplayCamera);
    }

    /// <summary>The ship takes off; ShipHasLeft follows.</summary>
    public void ShipLeave()
    {
        shipIsLeaving = true;
        ShipHasLeft();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipHasLeft() => inShipPhase = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerDC(int playerObjectNumber, ulong clientId)
    {
        PlayerControllerB p = allPlayerScripts[playerObjectNumber];
        p.DiscardHeldObject();
        p.isPlayerControlled = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwitchCamera(Camera newCamera)
    {
        activeCamera = newCamera;
        spectateCamera.enabled = newCamera == spectateCamera;
        foreach (PlayerControllerB p in allPlayerScripts) p.gameplayCamera.enabled = newCamera == p.gameplayCamera;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSpectateCameraToGameOverMode(bool enableGameOver, PlayerControllerB localPlayer = null)
    {
        overrideSpectateCamera = false;
        spectateCameraInGameOverMode = enableGameOver;
    }
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
    public SelectableLevel testAllEnemiesLevel;
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }
    public TextMeshProUGUI holdButtonToEndGameEarlyText, holdButtonToEndGameEarlyVotesText;
    public Transform SpectateBoxesContainer;
    private void Awake() => Instance = this;
}

public class IngamePlayerSettings : MonoBehaviour
{
    public class Settings
    {
        public int lookSensitivity = 10;
        public bool invertYAxis;
    }

    public static IngamePlayerSettings Instance { get; private set; }
    public Settings settings = new Settings();
    public PlayerInput playerInput;
    private void Awake() => Instance = this;
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public GameObject[] insideAINodes, outsideAINodes;
    public bool GotNavMeshPositionResult;
    private void Awake() => Instance = this;

    public Vector3 GetNavMeshPosition(Vector3 pos, NavMeshHit navMeshHit = default, float sampleRadius = 5f, int areaMask = -1)
    {
        GotNavMeshPositionResult = NavMesh.SamplePosition(pos, out navMeshHit, sampleRadius, areaMask);
        return GotNavMeshPositionResult ? navMeshHit.position : pos;
    }

    /// <summary>Every enemy within range hears the noise.</summary>
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        foreach (EnemyAI enemy in FindObjectsOfType<EnemyAI>())
            if (Vector3.Distance(enemy.transform.position, noisePosition) <= noiseRange) enemy.DetectNoise(noisePosition, noiseLoudness, timesPlayedInSameSpot, noiseID);
    }
}

public class TimeOfDay : NetworkBehaviour
{
    public bool insideLighting;
    public Light sunDirect, sunIndirect;

    private void Update() => SetInsideLightingDimness();

    /// <summary>Lighting follows the local player, or the spectated player while dead.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInsideLightingDimness(bool doFadeLight = false, bool overrideIndoors = false)
    {
        PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
        PlayerControllerB followed = local != null && local.isPlayerDead && local.spectatedPlayerScript != null ? local.spectatedPlayerScript : local;
        insideLighting = followed != null && followed.isInsideFactory;
        sunDirect.enabled = sunIndirect.enabled = !insideLighting;
    }
}

/// <summary>The radar: switches its target's night-vision radar lights on.</summary>
public class ManualCameraRenderer : NetworkBehaviour
{
    public PlayerControllerB targetedPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (targetedPlayer == null) return;
        if (targetedPlayer.nightVisionRadar != null) targetedPlayer.nightVisionRadar.enabled = true;
        if (targetedPlayer.deadBody != null && targetedPlayer.deadBody.nightVisionRadar != null) targetedPlayer.deadBody.nightVisionRadar.enabled = true;
    }
}

public class DungeonTile : MonoBehaviour
{
    public Vector3 size = new Vector3(20f, 8f, 20f);
    public DungeonTile[] neighbours = new DungeonTile[0];
    public bool visible;
    public Bounds Bounds => new Bounds(transform.position, size);
}

/// <summary>Inside culling: only the tile that holds the target and its neighbours are visible.</summary>
public class AdjacentRoomCullingModified : MonoBehaviour
{
    public List<DungeonTile> allTiles = new List<DungeonTile>();
    private DungeonTile currentTile;
    private bool dirty = true;
    private List<DungeonTile> visibleTiles = new List<DungeonTile>();
    private List<DungeonTile> oldVisibleTiles = new List<DungeonTile>();

    public Transform TargetOverride { get; set; }
    public bool Ready => allTiles.Count > 0;
    public DungeonTile CurrentTile => currentTile;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
        Transform target = TargetOverride != null ? TargetOverride
            : local == null ? null : local.isPlayerDead ? StartOfRound.Instance.spectateCamera.transform : local.gameplayCamera.transform;
        if (target == null) return;
        if (dirty || currentTile == null || !currentTile.Bounds.Contains(target.position))
        {
            currentTile = allTiles.FirstOrDefault(t => t.Bounds.Contains(target.position));
            RefreshVisibility();
            dirty = false;
        }
    }

    private void RefreshVisibility()
    {
        oldVisibleTiles.Clear();
        oldVisibleTiles.AddRange(visibleTiles);
        visibleTiles.Clear();
        if (currentTile != null)
        {
            visibleTiles.Add(currentTile);
            visibleTiles.AddRange(currentTile.neighbours);
        }
        // Only each tile's visible flag changes here, whereas the game's culler also switches the
        // tiles' renderers off and on.
        foreach (DungeonTile t in allTiles) t.visible = visibleTiles.Contains(t);
    }

    public void SetToStartTile()
    {
        currentTile = allTiles.FirstOrDefault();
        dirty = true;
    }
}

public class Item : ScriptableObject
{
    public string itemName;
    public bool isScrap, canBeGrabbedBeforeGameStart, twoHanded, twoHandedAnimation, holdButtonUse;
    public int creditsWorth, minValue, maxValue;
    public float weight = 1f;
    public string[] toolTips;
    public Vector3 positionOffset, rotationOffset;
}

/// <summary>What a shovel looks for on the colliders it hits.</summary>
public interface IHittable
{
    bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}

/// <summary>An item a player can pick up; a held one follows its holder.</summary>
public class GrabbableObject : NetworkBehaviour
{
    public bool grabbable = true, grabbableToEnemies = true, isHeld;
    public PlayerControllerB playerHeldBy;
    public Collider[] propColliders;
    public Item itemProperties;

    public virtual void GrabItem() { }

    public virtual void DiscardItem()
    {
        isHeld = false;
        playerHeldBy = null;
    }

    public virtual void ItemActivate(bool used, bool buttonDown = true) { }

    /// <summary>A hold-to-use item acts on press and on release; others on press only.</summary>
    public void UseItemOnClient(bool buttonDown = true)
    {
        if (buttonDown || itemProperties != null && itemProperties.holdButtonUse) ItemActivate(buttonDown, buttonDown);
    }

    private void LateUpdate()
    {
        if (!isHeld || playerHeldBy == null) return;
        transform.position = playerHeldBy.transform.position + Vector3.up * 1.1f + playerHeldBy.transform.forward * 0.4f;
        transform.rotation = playerHeldBy.transform.rotation;
    }
}

public class CaveDwellerPhysicsProp : GrabbableObject { }

public class ScanNodeProperties : MonoBehaviour
{
    public int maxRange, minRange, scrapValue, creatureScanID, nodeType;
    public bool requiresLineOfSight;
    public string headerText, subText;
}

public class DeadBodyInfo : MonoBehaviour
{
    public Light nightVisionRadar;
}

/// <summary>An enemy: its checks pick connected players by distance.</summary>
public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public bool isEnemyDead;
    public int noisesHeard;

    IEnumerable<PlayerControllerB> PlayersWithin(float range) =>
        StartOfRound.Instance.allPlayerScripts.Where(p => p.isPlayerControlled && Vector3.Distance(p.transform.position, transform.position) <= range)
            .OrderBy(p => Vector3.Distance(p.transform.position, transform.position));

    /// <summary>
    /// Only isPlayerControlled is checked here and both flags are ignored. The game's check also
    /// rejects dead players, rejects players in the ship when cannotBeInShip is set, and rejects
    /// players on the other side of the entrance unless overrideInsideFactoryCheck is set.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false) =>
        playerScript != null && playerScript.isPlayerControlled;

    /// <summary>
    /// Both single-player line-of-sight checks pick the nearest controlled player within range by
    /// distance alone and ignore width and proximityAwareness. The game's checks also require the
    /// player to be inside the width cone in front of the enemy and not hidden behind walls.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual PlayerControllerB CheckLineOfSightForPlayer(float width = 45f, int range = 60, int proximityAwareness = -1) =>
        PlayersWithin(range).FirstOrDefault();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual PlayerControllerB CheckLineOfSightForClosestPlayer(float width = 45f, int range = 60, int proximityAwareness = -1, float bufferDistance = 0f) =>
        PlayersWithin(range).FirstOrDefault();

    /// <summary>Every connected player within range, nearest first, or null when there is none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual PlayerControllerB[] GetAllPlayersInLineOfSight(float width = 45f, int range = 60, Transform eyeObject = null, float proximityCheck = -1f, int layerMask = -1)
    {
        PlayerControllerB[] seen = PlayersWithin(range).ToArray();
        return seen.Length > 0 ? seen : null;
    }

    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) => noisesHeard++;
}

public class CaveDwellerAI : EnemyAI
{
    public GameObject babyContainer;
    public AudioSource babyCryingAudio;
    public AudioClip[] scaredBabyVoiceSFX;
}

public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;
}

/// <summary>
/// The turret ignores radius and angleRangeCheck, and any controlled player within 30 units counts.
/// The game's turret casts rays within its sweep, so walls block them.
/// </summary>
public class Turret : NetworkBehaviour
{
    /// <summary>The nearest connected player within 30 units.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerControllerB CheckForPlayersInLineOfSight(float radius = 2f, bool angleRangeCheck = false) =>
        StartOfRound.Instance.allPlayerScripts.Where(p => p.isPlayerControlled && Vector3.Distance(p.transform.position, transform.position) <= 30f)
            .OrderBy(p => Vector3.Distance(p.transform.position, transform.position)).FirstOrDefault();
}

/// <summary>A collider that enters arms the mine; it explodes when that collider leaves.</summary>
public class Landmine : NetworkBehaviour
{
    public const float KillRange = 2.4f, DamageRange = 5f;
    public const int NonLethalDamage = 50;
    public bool mineActivated, hasExploded;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider other)
    {
        if (!hasExploded) mineActivated = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerExit(Collider other)
    {
        if (!mineActivated || hasExploded) return;
        hasExploded = true;
        SpawnExplosion(transform.position + Vector3.up * 0.3f, true, KillRange, DamageRange, NonLethalDamage);
    }

    /// <summary>Living players within killRange die; those within damageRange take nonLethalDamage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f, float damageRange = 1f, int nonLethalDamage = 50, float physicsForce = 0f, GameObject overridePrefab = null, bool goThroughCar = false)
    {
        // The effect flag, physicsForce and the prefab are ignored, and only players are hit. The
        // game's explosion also damages enemies in range and pushes rigidbodies.
        foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts.Where(p => !p.isPlayerDead))
        {
            float d = Vector3.Distance(p.transform.position, explosionPosition);
            if (d <= killRange) p.KillPlayer(Vector3.up);
            else if (d <= damageRange) p.DamagePlayer(nonLethalDamage);
        }
    }
}

/// <summary>Slams down (at most once a second) on whatever stays under it, killing a player or an enemy.</summary>
public class SpikeRoofTrap : MonoBehaviour
{
    public int slamCount;
    float _nextSlam;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerStay(Collider other)
    {
        if (Time.time < _nextSlam) return;
        _nextSlam = Time.time + 1f;
        slamCount++;
        other.GetComponent<PlayerControllerB>()?.KillPlayer(Vector3.down);
        EnemyAI enemy = other.GetComponentInParent<EnemyAI>();
        if (enemy != null) enemy.isEnemyDead = true;
    }
}

/// <summary>Kills a player who falls into it.</summary>
public class OutOfBoundsTrigger : MonoBehaviour
{
    public bool disableWhenRoundStarts;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider other)
    {
        if (disableWhenRoundStarts && !StartOfRound.Instance.inShipPhase) return;
        other.GetComponent<PlayerControllerB>()?.KillPlayer(Vector3.zero);
    }
}

/// <summary>Kills (or only damages, by 25) the local player who touches it.</summary>
public class KillLocalPlayer : MonoBehaviour
{
    public bool disallowKillingInShip, justDamage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider other)
    {
        PlayerControllerB p = other.GetComponent<PlayerControllerB>();
        if (p == null || p != GameNetworkManager.Instance.localPlayerController) return;
        if (disallowKillingInShip && StartOfRound.Instance.shipInnerRoomBounds.bounds.Contains(p.transform.position)) return;
        if (justDamage) p.DamagePlayer(25);
        else p.KillPlayer(Vector3.zero);
    }
}

public class InteractTrigger : MonoBehaviour
{
    public bool interactable = true, touchTrigger, isLadder;
    public Sprite hoverIcon, disabledHoverIcon;
    public string hoverTip = "", disabledHoverTip = "";
    public Transform ladderHorizontalPosition, bottomOfLadderPosition, topOfLadderPosition, ladderPlayerPositionNode;
    /// <summary>
    /// A plain delegate stands here, whereas the game's onInteract is a UnityEvent wired in the
    /// scene.
    /// </summary>
    public Action<PlayerControllerB> onInteract;

    public void Interact(Transform playerTransform)
    {
        if (interactable) onInteract?.Invoke(playerTransform != null ? playerTransform.GetComponent<PlayerControllerB>() : null);
    }
}

public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
    public int entranceId;
    public Transform entrancePoint;
    public EntranceTeleport exitScript;

    /// <summary>The exit is the teleport with the same id on the other side.</summary>
    public void FindExitPoint() =>
        exitScript = FindObjectsOfType<EntranceTeleport>().FirstOrDefault(e => e.entranceId == entranceId && e.isEntranceToBuilding != isEntranceToBuilding);

    /// <summary>
    /// Empty here, whereas the game plays the door sound at both ends of the teleport.
    /// </summary>
    public void PlayAudioAtTeleportPositions() { }
}

/// <summary>A door: its trigger opens and closes it, which takes its panel out of the way.</summary>
public class DoorLock : NetworkBehaviour
{
    public bool isLocked, isDoorOpened;
    public InteractTrigger doorTrigger;
    public Collider doorPanel;

    public void OpenOrCloseDoor(PlayerControllerB playerWhoTriggered)
    {
        isDoorOpened = !isDoorOpened;
        if (doorPanel != null) doorPanel.enabled = !isDoorOpened;
    }
}
