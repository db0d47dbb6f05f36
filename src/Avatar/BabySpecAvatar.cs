/*
 * Drives one player-owned baby avatar across the network. The owning client simulates movement,
 * ladders, door and entrance use and fall damage locally. The server holds health, death, respawn,
 * crying and release decisions and rebroadcasts them through ClientRpcs, and it accepts owner-side
 * ServerRpcs only when the sender matches OwnerPlayerClientId. Position reaches other clients at
 * 25 Hz: the server applies each SyncTransformServerRpc and forwards it for peers to interpolate
 * in Update. Every peer builds its own visual copy from the cached Maneater template at spawn,
 * then ActivateClientRpc applies scale, skin, name and spawn point before colliders and the
 * CharacterController are enabled. All timers compare against ServerNow, so cooldowns and the
 * respawn moment agree between machines.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BabySpec.Config;
using BabySpec.Networking;
using BabySpec.Patches;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace BabySpec.Avatar
{
    /// <summary>
    /// NetworkBehaviour attached to each BabySpec avatar prefab instance.
    /// Owns the owner client's vanilla Maneater mesh/animator/audio and CharacterController.
    /// Provides Lethal-Company-style ladder/interaction logic, NavMesh-based death + respawn,
    /// AI noise emission, and replicates position/health/skin/cry-state to all clients.
    /// </summary>
    public class BabySpecAvatar : NetworkBehaviour
    {
        /// <summary>
        /// Set from the network owner at spawn, then replaced by the id sent in ActivateOnServer
        /// and ActivateClientRpc. Every owner-only ServerRpc compares the sender against this
        /// value, and IsLocalControlledAvatar compares it with the local client id.
        /// </summary>
        public ulong OwnerPlayerClientId { get; private set; }
        public bool IsActiveAvatar { get; private set; }
        public bool IsStunnedDead { get; private set; }
        public bool IsCrying { get; private set; }
        /// <summary>
        /// Kept on the server and on every client. It changes on entrance use, follows the carrier
        /// while held, and takes the dropper's flag on release; respawn uses it to choose between
        /// inside and outside AI nodes.
        /// </summary>
        public bool IsInsideFactory { get; private set; }
        public bool IsBeingHeld => _grabbable != null && _grabbable.isHeld;
        public PlayerControllerB CarrierPlayer => _grabbable != null ? _grabbable.playerHeldBy : null;
        /// <summary>
        /// True only while held, when either SetRockingAnimation flagged rocking or the carrier's
        /// body animator has a non-zero RockBaby integer. Rocking started by the carrier's own
        /// animation therefore counts without any call into this class.
        /// </summary>
        public bool IsBeingRocked
        {
            get
            {
                if (!IsBeingHeld)
                    return false;
                if (_isBeingRocked)
                    return true;

                PlayerControllerB carrier = CarrierPlayer;
                return carrier != null &&
                       carrier.playerBodyAnimator != null &&
                       carrier.playerBodyAnimator.GetInteger("RockBaby") != 0;
            }
        }
        public bool IsClimbingLadder { get; private set; }
        public BabySkinType SkinType { get; private set; }

        /// <summary>
        /// Written only by SetRockingAnimation, which refuses it when not held, and cleared on
        /// drop.
        /// </summary>
        private bool _isBeingRocked;

        // Components
        private CharacterController _cc;
        /// <summary>
        /// Source of IsBeingHeld and CarrierPlayer; every use is null-checked, so an avatar without
        /// it is simply never held.
        /// </summary>
        private BabySpecGrabbable _grabbable;
        private BabySpecHurtbox _hurtbox;
        private Collider _hurtboxCollider;
        private Collider _grabCollider;
        private ScanNodeProperties _scanNode;

        // Visual
        private GameObject _visualRoot;
        private Transform _babyMeshContainer;
        private Animator _babyAnimator;
        private ParticleSystem _tearsParticle;
        private AudioSource _cryingAudio;
        private AudioSource _voiceAudio;
        private AudioClip[] _scaredVoiceClips;
        /// <summary>
        /// Objects the cosmetics bridge created for the current skin; they are destroyed and the
        /// list cleared before another skin is applied.
        /// </summary>
        private readonly List<GameObject> _cosmeticObjects = new List<GameObject>();
        /// <summary>
        /// Enabled, non-particle renderers under the visual root, cached so first-person mode can
        /// toggle them without searching. A renderer that is disabled when the list is rebuilt is
        /// never collected.
        /// </summary>
        private readonly List<Renderer> _firstPersonHideableRenderers = new List<Renderer>();

        // Local physical simulation
        private float _verticalVelocity = -7f; // pre-realized vanilla-style fall velocity
        /// <summary>
        /// Tracks the same running value as _verticalVelocity but without the -150 floor; landing
        /// reads it to pick the fall damage tier.
        /// </summary>
        private float _fallValueUncapped = -7f;
        /// <summary>
        /// Feeds the slope modifier; reset to straight up whenever the fall state is reset.
        /// </summary>
        private Vector3 _playerGroundNormal = Vector3.up;
        /// <summary>
        /// Reused buffer for the five ground-probe origins, so CalculateGroundNormal allocates
        /// nothing per frame.
        /// </summary>
        private readonly Vector3[] _testGroundPositions = new Vector3[5];
        /// <summary>
        /// Shown as the scan node header; replaced by the server-resolved name on activation.
        /// </summary>
        private string _ownerDisplayName = "Baby Maneater";

        /// <summary>
        /// Authoritative on the server; clients only receive copies through the activation and
        /// respawn RPCs.
        /// </summary>
        private int _currentHealth;
        /// <summary>
        /// Recorded at death from the damage call's flag; on respawn it lifts the search origin by
        /// 6 units and is then cleared.
        /// </summary>
        private bool _lastDeathNeedsUpwardNavSearch;
        /// <summary>
        /// Respawn moment in ServerNow units; the server respawns the avatar once ServerNow reaches
        /// it.
        /// </summary>
        private double _respawnAtServerTime;
        /// <summary>
        /// ApplyDamageOnServer ignores every hit before this time; it is set 0.5 s ahead on
        /// activation and on respawn.
        /// </summary>
        private double _invulnerableUntilServerTime;
        /// <summary>
        /// Throttle timestamps in ServerNow units for noise emission, interact presses (0.3 s) and
        /// carrier-escape requests (0.35 s); each throttle checks only its own stamp.
        /// </summary>
        private double _nextNoiseEmitServerTime;
        private double _nextInteractServerTime;
        private double _nextReleaseRequestServerTime;
        /// <summary>
        /// Set once an airborne _fallValueUncapped drops below -35; landing deals damage only while
        /// this is true.
        /// </summary>
        private bool _takingFallDamage;
        /// <summary>
        /// Distinguishes the two airborne states: a walk-off fall resets speed to -7 on its first
        /// airborne frame, while a jump keeps its launch speed. Landing clears both flags.
        /// </summary>
        private bool _isFallingFromJump;
        private bool _isFallingNoJump;
        /// <summary>
        /// Smoothed dot product of ground normal and input direction; while grounded a positive
        /// value adds extra downward speed.
        /// </summary>
        private float _slopeModifier;
        /// <summary>
        /// Last CharacterController contact point, written in OnControllerColliderHit. Vector3.zero
        /// means none, and CalculateGroundNormal sets it back to zero after using it.
        /// </summary>
        private Vector3 _controllerCollisionPoint;
        /// <summary>
        /// Fallback respawn origin for an avatar below -250; refreshed from NavMesh samples while
        /// grounded and on every teleport.
        /// </summary>
        private Vector3 _lastValidNavPosition;

        // Hover detection (client-side, per-frame)
        private InteractTrigger _hoveredTrigger;
        private EntranceTeleport _hoveredEntrance;
        private DoorLock _hoveredDoor;
        private const float SlopeModifierSpeed = 1f;
        private const int GroundNormalLayerMask = 301992705;
        /// <summary>
        /// Reflection handle for the player controller's non-public interactable mask; if it is
        /// null, GetVanillaInteractableMask uses its constant.
        /// </summary>
        private static readonly FieldInfo InteractableMaskField = AccessTools.Field(typeof(PlayerControllerB), "interactableObjectsMask");

        // Ladder state
        private InteractTrigger _activeLadder;
        /// <summary>
        /// Normalized position along the bottom-to-top segment: 0 is _ladderBottomPos and 1 is
        /// _ladderTopPos.
        /// </summary>
        private float _ladderProgress;
        private Vector3 _ladderBottomPos;
        private Vector3 _ladderTopPos;
        private Quaternion _ladderFacingRot;

        // Network sync state
        private double _nextSyncServerTime;
        /// <summary>
        /// Latest transform received for an avatar this client does not control; Update lerps
        /// toward it.
        /// </summary>
        private Vector3 _netTargetPos;
        private float _netTargetYaw;
        private bool _netIsRunning;
        /// <summary>
        /// False until a first target arrives, so Update does not pull a fresh avatar toward the
        /// zero vector.
        /// </summary>
        private bool _hasNetTarget;
        /// <summary>
        /// Set only after a successful build; a missing template leaves it false so the next call
        /// retries.
        /// </summary>
        private bool _visualsBuilt;

        /// <summary>
        /// Falls back to realtimeSinceStartup when no NetworkManager exists, so every throttle and
        /// respawn timer still advances.
        /// </summary>
        private static double ServerNow => NetworkManager.Singleton != null ? NetworkManager.Singleton.ServerTime.Time : Time.realtimeSinceStartup;

        /// <summary>
        /// Caches components that exist on the prefab; the hurtbox and scan node are searched in
        /// inactive children too. Visual components do not exist yet because EnsureVisualsBuilt
        /// creates them at spawn.
        /// </summary>
        private void Awake()
        {
            _cc = GetComponent<CharacterController>();
            _grabbable = GetComponent<BabySpecGrabbable>();
            _hurtbox = GetComponentInChildren<BabySpecHurtbox>(true);
            _hurtboxCollider = _hurtbox != null ? _hurtbox.GetComponent<Collider>() : null;
            _grabCollider = GetComponent<BoxCollider>();
            _scanNode = GetComponentInChildren<ScanNodeProperties>(true);
        }

        #region Network Lifecycle

        /// <summary>
        /// Registers the avatar with the network manager under its owner id, builds visuals on
        /// every peer, server included, and leaves the avatar inactive until ActivateClientRpc
        /// arrives.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            OwnerPlayerClientId = OwnerClientId;
            BabySpecNetworkManager.Instance?.RegisterAvatar(OwnerPlayerClientId, this);

            // Both server and clients build the vanilla mesh+visuals locally.
            // Server-side colliders are still required for server Physics.Raycast prompts.
            EnsureVisualsBuilt();
            SetAvatarActiveLocal(false);
        }

        /// <summary>
        /// Reverses the spawn registration and releases the camera if this client was viewing
        /// through the avatar.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            base.OnNetworkDespawn();
            BabySpecNetworkManager.Instance?.UnregisterAvatar(OwnerPlayerClientId, this);
            BabySpecCameraController.Instance?.UnbindLocalAvatar(this);
        }

        /// <summary>
        /// Does nothing after the first successful build. Otherwise clones the template's baby
        /// container under a new BabyVisualRoot, strips its colliders and collision-detect scripts,
        /// adjusts renderer layers, and adds two 3D audio sources: a looping cry and a voice source
        /// for one-shot scared lines.
        /// </summary>
        private void EnsureVisualsBuilt()
        {
            if (_visualsBuilt)
            {
                return;
            }

            // Each early return leaves _visualsBuilt false, so activation can retry the build
            // later.
            if (!BabySpecPrefabBuilder.EnsureManeaterTemplateCached())
            {
                return;
            }

            CaveDwellerAI template = BabySpecPrefabBuilder.CachedManeaterTemplate;
            // The template must expose a baby container to clone; without one nothing is created.
            if (template == null || template.babyContainer == null)
            {
                return;
            }

            _visualRoot = new GameObject("BabyVisualRoot");
            _visualRoot.transform.SetParent(transform, false);
            _visualRoot.transform.localPosition = Vector3.zero;
            _visualRoot.transform.localRotation = Quaternion.identity;
            // Scaling the root first means the clone takes the configured scale as soon as it is
            // parented.
            ApplyConfiguredScale();

            GameObject babyClone = UnityEngine.Object.Instantiate(template.babyContainer, _visualRoot.transform);
            babyClone.name = "BabyMeshContainer";
            babyClone.SetActive(true);
            babyClone.transform.localPosition = Vector3.zero;
            babyClone.transform.localRotation = Quaternion.identity;

            // Strip vanilla AI scripts/colliders from the clone (we drive movement ourselves)
            Collider[] colliders = babyClone.GetComponentsInChildren<Collider>(true);
            foreach (Collider c in colliders)
            {
                UnityEngine.Object.Destroy(c);
            }

            EnemyAICollisionDetect[] detects = babyClone.GetComponentsInChildren<EnemyAICollisionDetect>(true);
            foreach (EnemyAICollisionDetect d in detects)
            {
                UnityEngine.Object.Destroy(d);
            }

            // Strip renderers on layers 14 and 23; move the rest to the default layer.
            Renderer[] renderers = babyClone.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in renderers)
            {
                if (r == null)
                {
                    continue;
                }

                int layer = r.gameObject.layer;
                if (layer == 14 || layer == 23)
                {
                    UnityEngine.Object.Destroy(r);
                    continue;
                }

                // Disabled renderers and particle renderers keep their original layer.
                if (r.enabled && !(r is ParticleSystemRenderer))
                {
                    r.gameObject.layer = 0;
                }
            }

            _babyMeshContainer = babyClone.transform;
            // Only the first animator and first particle system found in the clone are kept; all
            // animation and crying visuals go through these two references.
            _babyAnimator = babyClone.GetComponentInChildren<Animator>(true);
            _tearsParticle = babyClone.GetComponentInChildren<ParticleSystem>(true);

            // The crying source is always added but configured only when the template has crying
            // audio; SetCryingVisuals skips it while its clip is null.
            _cryingAudio = _visualRoot.AddComponent<AudioSource>();
            if (template.babyCryingAudio != null)
            {
                _cryingAudio.clip = template.babyCryingAudio.clip;
                _cryingAudio.loop = true;
                _cryingAudio.spatialBlend = 1f;
                _cryingAudio.minDistance = 2f;
                _cryingAudio.maxDistance = 22f;
                _cryingAudio.volume = 0.75f;
                _cryingAudio.rolloffMode = AudioRolloffMode.Linear;
                _cryingAudio.playOnAwake = false;
            }

            _voiceAudio = _visualRoot.AddComponent<AudioSource>();
            // Same 3D falloff as the crying source: linear from 2 to 22 units.
            _voiceAudio.spatialBlend = 1f;
            _voiceAudio.minDistance = 2f;
            _voiceAudio.maxDistance = 22f;
            _voiceAudio.volume = 0.85f;
            _voiceAudio.rolloffMode = AudioRolloffMode.Linear;
            _voiceAudio.playOnAwake = false;

            _scaredVoiceClips = template.scaredBabyVoiceSFX;

            // Built last so the cached list covers every renderer the clone kept enabled.
            RebuildHideableRenderersList();
            _visualsBuilt = true;
        }

        /// <summary>
        /// Collects only renderers that are enabled right now, so callers must unhide the mesh
        /// first or hidden renderers drop out of the list for good.
        /// </summary>
        private void RebuildHideableRenderersList()
        {
            _firstPersonHideableRenderers.Clear();
            if (_visualRoot == null)
            {
                return;
            }

            Renderer[] renderers = _visualRoot.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r != null && r.enabled && !(r is ParticleSystemRenderer))
                {
                    _firstPersonHideableRenderers.Add(r);
                }
            }
        }

        /// <summary>
        /// Clamps the configured scale to 0.3–2 and sizes the visual root, CharacterController,
        /// grab box, hurtbox capsule and scan node from it. At scale 1: radius 0.22, height 0.52,
        /// skin width 0.033, center y 0.293, step offset 0.35. At scale 0.3: radius 0.066, height
        /// 0.156, skin 0.0099, step offset 0.136.
        /// </summary>
        private void ApplyConfiguredScale()
        {
            float scale = Mathf.Clamp(BabySpecConfig.BabyScale, 0.3f, 2f);

            if (_visualRoot != null)
            {
                _visualRoot.transform.localScale = Vector3.one * scale;
            }

            if (_cc != null)
            {
                float radius = Mathf.Max(0.04f, 0.22f * scale);
                // Height stays above the capsule diameter, so the controller is always a valid
                // capsule.
                float height = Mathf.Max(radius * 2f + 0.01f, 0.52f * scale);
                float skinWidth = Mathf.Clamp(radius * 0.15f, 0.008f, 0.06f);
                _cc.radius = radius;
                _cc.height = height;
                _cc.skinWidth = skinWidth;
                // The center sits half a height plus the skin width above the transform, so the
                // transform marks the feet.
                _cc.center = new Vector3(0f, height * 0.5f + skinWidth, 0f);
                // Step offset is capped at 0.35 and otherwise kept 0.02 below the height, with
                // 0.02 as a floor.
                _cc.stepOffset = Mathf.Min(0.35f, Mathf.Max(0.02f, height - 0.02f));
                _cc.slopeLimit = 60f;
            }

            if (_grabCollider is BoxCollider bc)
            {
                // At scale 1 the grab box is 0.5 by 0.5 by 0.58, with minimum sizes for small
                // scales; its center lifts it to rest on the feet.
                Vector3 size = new Vector3(
                    Mathf.Max(0.12f, 0.5f * scale),
                    Mathf.Max(0.12f, 0.5f * scale),
                    Mathf.Max(0.14f, 0.58f * scale));
                bc.size = size;
                bc.center = new Vector3(0f, size.y * 0.5f, 0f);
            }

            if (_hurtboxCollider is CapsuleCollider cap)
            {
                // At scale 1 the capsule hurtbox has radius 0.26 and height 0.6; the center puts
                // its base at the feet.
                float radius = Mathf.Max(0.06f, 0.26f * scale);
                float height = Mathf.Max(radius * 2f, 0.6f * scale);
                cap.radius = radius;
                cap.height = height;
                cap.center = new Vector3(0f, height * 0.5f, 0f);
            }

            if (_scanNode != null)
            {
                _scanNode.transform.localPosition = new Vector3(0f, Mathf.Max(0.1f, 0.45f * scale), 0f);
            }
        }

        /// <summary>
        /// Reapplies everything that depends on synced config values: size, scan visibility and
        /// grabbability.
        /// </summary>
        public void RefreshFromSyncedConfig()
        {
            ApplyConfiguredScale();
            UpdateScanNodeSettings();
            UpdateGrabInteractionState();
        }

        /// <summary>
        /// Grabbing is allowed only while active, alive and enabled by config. The tag, grab
        /// collider and grabbable flag all follow that result, and a carrier is forced to drop if
        /// grabbing turns off while the avatar is held.
        /// </summary>
        private void UpdateGrabInteractionState()
        {
            bool canServerInteract = IsActiveAvatar && !IsStunnedDead && BabySpecConfig.AllowGrabBaby;

            // The avatar exposes the vanilla physics prop tag only while it can be grabbed.
            gameObject.tag = canServerInteract
                ? "PhysicsProp"
                : "Untagged";

            if (_grabCollider != null)
            {
                _grabCollider.enabled = canServerInteract;
            }

            if (_grabbable != null)
            {
                _grabbable.grabbable = canServerInteract;
                if (!canServerInteract && _grabbable.isHeld)
                {
                    _grabbable.ForceCarrierDropLocal(false);
                }
            }
        }

        /// <summary>
        /// Skips the work when the same skin already has cosmetics. Otherwise unhides the mesh, so
        /// the renderer rebuild below can still collect it, then destroys the old cosmetics,
        /// records the skin, has the bridge build the new cosmetics on the mesh container and
        /// rebuilds the hide list.
        /// </summary>
        private void ApplySkinLocal(BabySkinType skin)
        {
            if (SkinType == skin && _cosmeticObjects.Count > 0)
            {
                // Already applied
                return;
            }

            // Restore mesh visibility before destroying cosmetics
            SetFirstPersonMeshHidden(false);

            foreach (GameObject obj in _cosmeticObjects)
            {
                if (obj != null)
                {
                    UnityEngine.Object.Destroy(obj);
                }
            }

            _cosmeticObjects.Clear();
            SkinType = skin;

            if (_babyMeshContainer != null)
            {
                // Needs the mesh container from EnsureVisualsBuilt; without it the skin is
                // recorded but nothing is attached.
                List<GameObject> created = BabyManeaterCosmeticsBridge.ApplySkin(_babyMeshContainer, skin);
                _cosmeticObjects.AddRange(created);

                // Re-collect renderers so first-person hide tracks the cosmetics too
                RebuildHideableRenderersList();
            }
        }

        /// <summary>
        /// Touches only the cached list, so renderers added since the last rebuild are not toggled.
        /// </summary>
        public void SetFirstPersonMeshHidden(bool hidden)
        {
            // Toggle .enabled directly on the cached renderers.
            for (int i = 0; i < _firstPersonHideableRenderers.Count; i++)
            {
                Renderer r = _firstPersonHideableRenderers[i];
                if (r != null)
                {
                    r.enabled = !hidden;
                }
            }
        }

        /// <summary>
        /// Server-only. Resets health to MaxHealth (at least 1), clears death and crying, grants
        /// 0.5 s of invulnerability and sends everything clients need in one ActivateClientRpc. The
        /// display name is resolved here so every client shows the same one.
        /// </summary>
        public void ActivateOnServer(ulong ownerClientId, BabySkinType skin, Vector3 spawnPos, bool isInsideFactory)
        {
            if (!IsServer)
            {
                return;
            }

            OwnerPlayerClientId = ownerClientId;
            _currentHealth = Mathf.Max(1, BabySpecConfig.MaxHealth);
            IsStunnedDead = false;
            IsCrying = false;
            IsInsideFactory = isInsideFactory;
            _lastValidNavPosition = spawnPos;
            // The grace window keeps hits that land right at spawn from counting.
            _invulnerableUntilServerTime = ServerNow + 0.5;

            string displayName = ResolveBabyDisplayName(ownerClientId);
            ActivateClientRpc(ownerClientId, (int)skin, spawnPos, isInsideFactory, displayName, _currentHealth);
        }

        /// <summary>
        /// Active avatars only: every client takes the avatar off any ladder and sets the sit pose.
        /// ResumeControlOnServer clears that pose again.
        /// </summary>
        public void PauseControlOnServer()
        {
            if (!IsServer || !IsActiveAvatar)
            {
                return;
            }

            PauseControlClientRpc();
        }

        public void ResumeControlOnServer()
        {
            if (!IsServer || !IsActiveAvatar)
            {
                return;
            }

            ResumeControlClientRpc();
        }

        /// <summary>
        /// The NetworkManager guard at the top of each ClientRpc drops calls that arrive while
        /// networking is not running. Sitting is skipped for dead or held avatars, whose animator
        /// states belong to the stun and carry poses.
        /// </summary>
        [ClientRpc]
        private void PauseControlClientRpc()
        {
            if (NetworkManager == null || !NetworkManager.IsListening)
            {
                return;
            }

            StopClimbingLadder(false);
            if (_babyAnimator != null && !IsStunnedDead && !IsBeingHeld)
            {
                _babyAnimator.SetBool("BabyRunning", false);
                _babyAnimator.SetBool("Sitting", true);
            }
        }

        /// <summary>
        /// Clears the sit pose everywhere; for the owner it also rebinds the camera and reapplies
        /// the interior flag to the local player.
        /// </summary>
        [ClientRpc]
        private void ResumeControlClientRpc()
        {
            if (NetworkManager == null || !NetworkManager.IsListening)
            {
                return;
            }

            if (_babyAnimator != null)
            {
                _babyAnimator.SetBool("Sitting", false);
            }

            if (IsLocalControlledAvatar())
            {
                BabySpecCameraController.Instance?.BindLocalAvatar(this);
                UpdateLocalInteriorState(IsInsideFactory);
            }
        }

        /// <summary>
        /// Ends any carry before hiding, so the carrier is released on every client first.
        /// </summary>
        public void DeactivateOnServer()
        {
            if (!IsServer)
            {
                return;
            }

            ForceReleaseIfHeldOnServer();
            DeactivateClientRpc();
        }

        /// <summary>
        /// Server-only: when the server sees the avatar held, every client is told to drop it from
        /// its carrier.
        /// </summary>
        public void ForceReleaseIfHeldOnServer()
        {
            if (!IsServer)
            {
                return;
            }

            if (_grabbable != null && _grabbable.isHeld)
            {
                ForceCarrierDropClientRpc();
            }
        }

        /// <summary>
        /// Runs on every client, host included. Order matters: visuals must exist before scale and
        /// skin, the grabbable is initialized with the resolved name, and the transform is
        /// teleported and set as the network target before SetAvatarActiveLocal enables colliders,
        /// so peers do not lerp in from an old position.
        /// </summary>
        [ClientRpc]
        private void ActivateClientRpc(ulong ownerClientId, int skinInt, Vector3 spawnPos, bool isInsideFactory, string displayName, int maxHealth)
        {
            if (NetworkManager == null || !NetworkManager.IsListening)
            {
                return;
            }

            OwnerPlayerClientId = ownerClientId;
            _ownerDisplayName = displayName;
            _currentHealth = maxHealth;
            IsInsideFactory = isInsideFactory;
            IsStunnedDead = false;
            IsCrying = false;
            _lastValidNavPosition = spawnPos;

            EnsureVisualsBuilt();
            ApplyConfiguredScale();
            ApplySkinLocal((BabySkinType)skinInt);

            if (_grabbable != null)
            {
                _grabbable.InitializeForAvatar(this, _ownerDisplayName);
            }

            UpdateScanNodeSettings();

            TeleportAvatarTransform(spawnPos);
            _netTargetPos = spawnPos;
            _hasNetTarget = true;
            SetAvatarActiveLocal(true);
            ResetAnimatorToIdle();

            if (IsLocalControlledAvatar())
            {
                BabySpecCameraController.Instance?.BindLocalAvatar(this);
                UpdateLocalInteriorState(isInsideFactory);
            }
        }

        [ClientRpc]
        private void DeactivateClientRpc()
        {
            if (NetworkManager == null || !NetworkManager.IsListening)
            {
                return;
            }

            StopClimbingLadder(false);

            if (_grabbable != null && _grabbable.isHeld)
            {
                _grabbable.ForceCarrierDropLocal(true);
            }

            SetCryingVisuals(false);
            SetAvatarActiveLocal(false);

            if (IsLocalControlledAvatar())
            {
                BabySpecCameraController.Instance?.UnbindLocalAvatar(this);
            }
        }

        /// <summary>
        /// IsActiveAvatar is set first because UpdateGrabInteractionState and
        /// UpdateScanNodeSettings read it. The CharacterController stays off while held and the
        /// hurtbox stays off while stunned.
        /// </summary>
        private void SetAvatarActiveLocal(bool active)
        {
            IsActiveAvatar = active;

            if (_visualRoot != null)
            {
                _visualRoot.SetActive(active);
            }

            if (_cc != null)
            {
                _cc.enabled = active && !IsBeingHeld;
            }

            if (_hurtboxCollider != null)
            {
                _hurtboxCollider.enabled = active && !IsStunnedDead;
            }

            UpdateGrabInteractionState();
            UpdateScanNodeSettings();
        }

        /// <summary>
        /// The scan node shows the owner name with no value and is visible only while active and
        /// allowed by config.
        /// </summary>
        private void UpdateScanNodeSettings()
        {
            if (_scanNode == null)
            {
                return;
            }

            _scanNode.headerText = _ownerDisplayName;
            _scanNode.subText = "";
            _scanNode.scrapValue = 0;
            bool scanEnabled = IsActiveAvatar && BabySpecConfig.ShowOnScan;
            _scanNode.gameObject.SetActive(scanEnabled);
        }

        /// <summary>
        /// Compares the stored owner id rather than network ownership, so it follows the id passed
        /// at activation.
        /// </summary>
        public bool IsLocalControlledAvatar()
        {
            return NetworkManager.Singleton != null && OwnerPlayerClientId == NetworkManager.Singleton.LocalClientId;
        }

        /// <summary>
        /// Finds the player whose actualClientId matches and returns "Baby " plus the username when
        /// it is non-blank; no match or a blank name gives the generic name.
        /// </summary>
        private static string ResolveBabyDisplayName(ulong clientId)
        {
            if (StartOfRound.Instance != null && StartOfRound.Instance.allPlayerScripts != null)
            {
                foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
                {
                    if (player == null)
                    {
                        continue;
                    }

                    if (player.actualClientId == clientId)
                    {
                        if (!string.IsNullOrWhiteSpace(player.playerUsername))
                        {
                            return "Baby " + player.playerUsername;
                        }
                    }
                }
            }

            return "Baby Maneater";
        }

        #endregion

        #region Local Movement / Input

        /// <summary>
        /// Per-frame control step for the owning client. The cases run in order: held (controller
        /// off, fall state reset, Jump asks the server for release), stunned (gravity only), on a
        /// ladder (TickLadderClimb), then normal walking. Walking reads Move, Sprint and Jump from
        /// the game's input actions, turns input by camera yaw, slides along walls, applies -7
        /// grounded speed, 13 jump speed and 38/s² gravity, and ends with NavMesh tracking, void
        /// death, noise and transform sync.
        /// </summary>
        public void TickLocalControl(float cameraYaw, bool allowInput)
        {
            if (!IsActiveAvatar || !IsLocalControlledAvatar())
            {
                return;
            }

            // Reapplied every frame so scale and scan settings follow synced config changes
            // without a respawn.
            ApplyConfiguredScale();
            UpdateScanNodeSettings();

            if (IsBeingHeld)
            {
                if (IsClimbingLadder)
                {
                    StopClimbingLadder(false);
                }

                // The carrier writes our position; freeze the local CC.
                if (_cc != null && _cc.enabled)
                {
                    _cc.enabled = false;
                }

                // Keep the fall state reset while held.
                _verticalVelocity = -7f;
                _fallValueUncapped = -7f;
                _takingFallDamage = false;
                _isFallingFromJump = false;
                _isFallingNoJump = false;
                _slopeModifier = 0f;
                _playerGroundNormal = Vector3.up;

                // Match carrier's interior flag.
                if (_grabbable.playerHeldBy != null && _grabbable.playerHeldBy.isInsideFactory != IsInsideFactory)
                {
                    IsInsideFactory = _grabbable.playerHeldBy.isInsideFactory;
                    UpdateLocalInteriorState(IsInsideFactory);
                }

                // Jump asks the server to release the baby from its carrier.
                if (allowInput &&
                    !IsStunnedDead &&
                    IsVanillaJumpPressedThisFrame() &&
                    ServerNow >= _nextReleaseRequestServerTime)
                {
                    _nextReleaseRequestServerTime = ServerNow + 0.35;
                    RequestEscapeCarrierServerRpc();
                }
                return;
            }

            if (IsStunnedDead)
            {
                if (IsClimbingLadder)
                {
                    StopClimbingLadder(false);
                }

                // A stunned avatar keeps falling but takes no input.
                if (_cc != null && _cc.enabled)
                {
                    ApplyGravityOnly();
                }
                return;
            }

            if (IsClimbingLadder)
            {
                TickLadderClimb(allowInput);
                return;
            }

            if (_cc == null)
            {
                return;
            }

            // Re-enabled here because holding, ladders and teleports can leave the controller off.
            if (!_cc.enabled)
            {
                _cc.enabled = true;
            }

            Vector2 moveInput = Vector2.zero;
            bool isSprinting = false;
            bool jumpPressed = false;
            if (allowInput && IngamePlayerSettings.Instance != null && IngamePlayerSettings.Instance.playerInput != null)
            {
                InputActionAsset actions = IngamePlayerSettings.Instance.playerInput.actions;
                if (actions != null)
                {
                    InputAction moveAction = actions.FindAction("Move", false);
                    if (moveAction != null)
                    {
                        moveInput = moveAction.ReadValue<Vector2>();
                    }

                    InputAction sprintAction = actions.FindAction("Sprint", false);
                    if (sprintAction != null)
                    {
                        isSprinting = sprintAction.IsPressed();
                    }

                    jumpPressed = IsVanillaJumpPressedThisFrame();
                }
            }

            Vector3 input = new Vector3(moveInput.x, 0f, moveInput.y);
            // Input is rotated by camera yaw; diagonal input longer than 1 is normalized, while
            // weaker analog input keeps its magnitude.
            Vector3 inputDir = Quaternion.Euler(0f, cameraYaw, 0f) * input;
            if (inputDir.sqrMagnitude > 1f)
            {
                inputDir.Normalize();
            }

            CalculateGroundNormal();
            // A positive dot means moving down the slope the normal leans toward. The modifier
            // approaches the dot at 1.45 per second in that case and at 0.5 per second otherwise.
            float dotProduct = Vector3.Dot(_playerGroundNormal, inputDir);
            if (dotProduct > 0.05f)
            {
                _slopeModifier = Mathf.MoveTowards(_slopeModifier, dotProduct, 1.45f * Time.deltaTime);
            }
            else
            {
                _slopeModifier = Mathf.MoveTowards(_slopeModifier, dotProduct, 0.5f * Time.deltaTime);
            }

            // Walk and sprint speeds come straight from config, in units per second.
            float speed = isSprinting ? BabySpecConfig.SprintSpeed : BabySpecConfig.WalkSpeed;
            Vector3 velocity = inputDir * speed;

            // Jumps start only from the ground: both speeds go to 13 and the jump flag is set, so
            // the walk-off reset below does not cancel the launch.
            if (_cc.isGrounded && jumpPressed)
            {
                _verticalVelocity = 13f;
                _fallValueUncapped = 13f;
                _isFallingFromJump = true;
                _isFallingNoJump = false;
                _takingFallDamage = false;
            }

            Vector3 horizontalDelta = velocity * Time.deltaTime;
            // Wall sliding is resolved before the move, so the CharacterController only sees the
            // corrected horizontal step.
            horizontalDelta = ResolveSolidObstacleCollision(horizontalDelta);
            Vector3 finalVelocity = horizontalDelta + Vector3.up * (_verticalVelocity * Time.deltaTime);
            _cc.Move(finalVelocity);

            bool grounded = _cc.isGrounded;
            if (!grounded)
            {
                // While airborne the speed loses 38 per second, clamped to -150..13, and the
                // uncapped value keeps falling. A walk-off starts at -7 and passes -35 after about
                // 0.74 s; a jump starts at 13 and passes -35 after about 1.26 s. Any landing after
                // that point deals damage.
                _verticalVelocity = Mathf.Clamp(_verticalVelocity - 38f * Time.deltaTime, -150f, 13f);
                _fallValueUncapped -= 38f * Time.deltaTime;
                if (!_isFallingFromJump && !_isFallingNoJump)
                {
                    _isFallingNoJump = true;
                    _verticalVelocity = -7f;
                    _fallValueUncapped = -7f;
                }

                if (_fallValueUncapped < -35f)
                {
                    _takingFallDamage = true;
                }
            }
            else
            {
                // Landing damage is read before the grounded reset below overwrites the fall
                // values.
                if (_isFallingNoJump || _isFallingFromJump)
                {
                    _isFallingNoJump = false;
                    _isFallingFromJump = false;
                    HandleLandingFallDamage();
                }

                // Grounded speed is -7 plus extra downward pull on descents: a slope modifier of
                // 0.3 gives -7 - 3.6 = -10.6, and a negative modifier adds nothing.
                float slopeDrag = Mathf.Clamp(12f * _slopeModifier, 0f, 100f);
                float groundedVerticalVelocity = -7f - slopeDrag;
                _verticalVelocity = groundedVerticalVelocity;
                _fallValueUncapped = groundedVerticalVelocity;
                _takingFallDamage = false;
            }

            // Face movement direction
            bool isMoving = velocity.sqrMagnitude > 0.05f;
            if (isMoving)
            {
                // Turns toward the input direction with a slerp factor of 14 × deltaTime per
                // frame.
                Quaternion faceRot = Quaternion.LookRotation(inputDir, Vector3.up);
                transform.rotation = Quaternion.Slerp(transform.rotation, faceRot, Time.deltaTime * 14f);
            }

            if (_babyAnimator != null)
            {
                _babyAnimator.SetBool("BabyRunning", isMoving);
            }

            // Track last valid NavMesh position for death fallback
            if (grounded && NavMesh.SamplePosition(transform.position, out NavMeshHit navHit, 2f, NavMesh.AllAreas))
            {
                _lastValidNavPosition = navHit.position;
            }

            // Below-level fall death routes through the hit pipeline
            if (transform.position.y < -350f)
            {
                // 9999 damage with the upward-search flag sends void falls through the normal
                // death path. The position is also below -250, so respawn starts from
                // _lastValidNavPosition raised by 6 units.
                RequestDamageServerRpc(9999, Vector3.zero, false, true);
                return;
            }

            // AI noise emission (periodic in RoundManager.PlayAudibleNoise)
            if (BabySpecConfig.EmitAINoise && (IsCrying || isMoving && isSprinting))
            {
                if (ServerNow >= _nextNoiseEmitServerTime)
                {
                    _nextNoiseEmitServerTime = ServerNow + (IsCrying ? 1.25 : 0.85);
                    EmitAINoiseServerRpc(transform.position, BabySpecConfig.AINoiseRange, IsCrying ? 0.85f : 0.45f);
                }
            }

            // Replicate transform to peers + server
            if (ServerNow >= _nextSyncServerTime)
            {
                _nextSyncServerTime = ServerNow + 0.04; // 25 Hz
                SyncTransformServerRpc(transform.position, transform.eulerAngles.y, isMoving);
            }
        }

        /// <summary>
        /// Removes the part of a horizontal step that would push into a wall. It casts a capsule
        /// matching the controller, radius inflated by up to 0.02, and ignores triggers, the
        /// avatar's own colliders and surfaces whose normal points more than half upward, which the
        /// CharacterController treats as floor. The nearest blocking normal is flattened and the
        /// inward component subtracted; a second pass handles a second wall, as in a corner.
        /// Example: a step of (0.1, 0, 0.1) against a wall with normal (-1, 0, 0) becomes (0, 0,
        /// 0.1).
        /// </summary>
        private Vector3 ResolveSolidObstacleCollision(Vector3 horizontalDelta)
        {
            if (_cc == null || horizontalDelta.sqrMagnitude < 1e-8f)
            {
                return horizontalDelta;
            }

            float radius = _cc.radius;
            float halfPointsToCenter = Mathf.Max(0f, _cc.height * 0.5f - radius);
            Vector3 center = transform.position + _cc.center;
            Vector3 point1 = center + Vector3.up * halfPointsToCenter;
            // The lower cast point is raised by up to 0.08, never above the center, so the cast's
            // underside sits above the controller's own. At scale 1 the half offset is only 0.04,
            // so both points meet at the center.
            Vector3 point2 = center - Vector3.up * Mathf.Max(0f, halfPointsToCenter - Mathf.Min(0.08f, halfPointsToCenter));
            float castRadiusInflate = Mathf.Min(0.02f, radius * 0.2f);

            Vector3 corrected = horizontalDelta;
            for (int pass = 0; pass < 2; pass++)
            {
                float requestedDistance = corrected.magnitude;
                if (requestedDistance < 0.00001f)
                {
                    break;
                }

                Vector3 checkDirection = corrected / requestedDistance;
                RaycastHit[] hits = Physics.CapsuleCastAll(
                    point1,
                    point2,
                    radius + castRadiusInflate,
                    checkDirection,
                    requestedDistance + 0.03f,
                    512,
                    QueryTriggerInteraction.Ignore);

                bool foundObstacle = false;
                float nearestObstacleDistance = float.MaxValue;
                Vector3 blockingNormal = Vector3.zero;
                for (int i = 0; i < hits.Length; i++)
                {
                    Collider hitCollider = hits[i].collider;
                    if (hitCollider == null ||
                        hitCollider.isTrigger ||
                        hitCollider.transform.IsChildOf(transform) ||
                        hits[i].normal.y > 0.5f)
                    {
                        continue;
                    }

                    if (hits[i].distance < nearestObstacleDistance)
                    {
                        nearestObstacleDistance = hits[i].distance;
                        blockingNormal = hits[i].normal;
                        foundObstacle = true;
                    }
                }

                if (!foundObstacle)
                {
                    break;
                }

                blockingNormal.y = 0f;
                // A flattened normal near zero means the hit faces almost straight down; such a
                // hit stops horizontal movement entirely.
                if (blockingNormal.sqrMagnitude > 0.00001f)
                {
                    blockingNormal.Normalize();
                    float pushInto = Vector3.Dot(corrected, blockingNormal);
                    if (pushInto < 0f)
                    {
                        corrected -= blockingNormal * pushInto;
                    }
                }
                else
                {
                    corrected = Vector3.zero;
                    break;
                }
            }

            return corrected;
        }

        /// <summary>
        /// Used while stunned. A grounded controller gets -2 to keep it pressed down; otherwise
        /// gravity applies at 35 per second with a -45 floor. No fall damage is tracked here.
        /// </summary>
        private void ApplyGravityOnly()
        {
            if (_cc.isGrounded)
            {
                _verticalVelocity = -2f;
            }
            else
            {
                _verticalVelocity = Mathf.Max(_verticalVelocity - 35f * Time.deltaTime, -45f);
            }

            _cc.Move(Vector3.up * (_verticalVelocity * Time.deltaTime));
        }

        /// <summary>
        /// Recorded only for the owner, the only peer that runs CalculateGroundNormal.
        /// </summary>
        private void OnControllerColliderHit(ControllerColliderHit hit)
        {
            if (IsLocalControlledAvatar())
            {
                _controllerCollisionPoint = hit.point;
            }
        }

        /// <summary>
        /// Casts five rays down from 0.75 of the controller height (at least 0.15): one at the
        /// center and one a radius away along ±x and ±z. Each reaches 0.3 below the feet, and the
        /// first hit's normal wins. If all five miss, a short ray from the last controller contact
        /// point is used, and that point is then cleared.
        /// </summary>
        private void CalculateGroundNormal()
        {
            if (_cc == null)
            {
                _playerGroundNormal = Vector3.up;
                return;
            }

            float radius = _cc.radius;
            float height = Mathf.Max(0.15f, _cc.height * 0.75f);
            float rayDistance = height + 0.3f;
            Vector3 rayStart = transform.position + Vector3.up * height;

            _testGroundPositions[0] = rayStart;
            _testGroundPositions[1] = rayStart + Vector3.right * radius;
            _testGroundPositions[2] = rayStart - Vector3.right * radius;
            _testGroundPositions[3] = rayStart + Vector3.forward * radius;
            _testGroundPositions[4] = rayStart - Vector3.forward * radius;

            for (int i = 0; i < _testGroundPositions.Length; i++)
            {
                if (Physics.Raycast(_testGroundPositions[i], Vector3.down, out RaycastHit hit, rayDistance, GroundNormalLayerMask, QueryTriggerInteraction.Ignore))
                {
                    _playerGroundNormal = hit.normal;
                    return;
                }

                _playerGroundNormal = Vector3.up;
            }

            // Reached only when all five rays missed, which has already left the normal at
            // straight up.
            if (_controllerCollisionPoint != Vector3.zero)
            {
                if (Physics.Raycast(_controllerCollisionPoint + Vector3.up * 0.3f, Vector3.down, out RaycastHit controllerHit, 1f, GroundNormalLayerMask, QueryTriggerInteraction.Ignore))
                {
                    _playerGroundNormal = controllerHit.normal;
                }
                else
                {
                    _playerGroundNormal = Vector3.up;
                }

                _controllerCollisionPoint = Vector3.zero;
            }
        }

        /// <summary>
        /// Picks a tier from the uncapped fall value: below -48.5 deals 100, below -45 deals 80,
        /// below -40 deals 50, and otherwise 30 if the capped speed is under -38. Example: landing
        /// at -42 deals 50. Damage is only requested; the server alone changes health.
        /// </summary>
        private void HandleLandingFallDamage()
        {
            if (!_takingFallDamage)
            {
                return;
            }

            int damage = 0;
            if (_fallValueUncapped < -48.5f)
            {
                damage = 100;
            }
            else if (_fallValueUncapped < -45f)
            {
                damage = 80;
            }
            else if (_fallValueUncapped < -40f)
            {
                damage = 50;
            }
            else if (_verticalVelocity < -38f)
            {
                damage = 30;
            }

            if (damage > 0)
            {
                Plugin.Log.LogInfo($"BabySpec fall damage: dmg={damage}, fallValueUncapped={_fallValueUncapped:F2}, verticalVel={_verticalVelocity:F2}, slopeMod={_slopeModifier:F2}");
                RequestDamageServerRpc(damage, Vector3.down, true, true);
            }
        }

        /// <summary>
        /// WasPressedThisFrame makes this a single-frame edge, so holding Jump triggers once.
        /// </summary>
        private static bool IsVanillaJumpPressedThisFrame()
        {
            InputAction jumpAction = IngamePlayerSettings.Instance?.playerInput?.actions?.FindAction("Jump", false);
            return jumpAction != null && jumpAction.WasPressedThisFrame();
        }

        /// <summary>
        /// Only a request: the server flips the crying state and broadcasts it, so IsCrying changes
        /// locally only when SetCryingClientRpc arrives.
        /// </summary>
        public void ToggleCryLocal()
        {
            if (IsStunnedDead)
            {
                return;
            }

            SetCryingServerRpc(!IsCrying);
        }

        /// <summary>
        /// A non-zero mask read from the player is used as is; a zero value, a missing field or a
        /// failed read gives the constant.
        /// </summary>
        private static int GetVanillaInteractableMask(PlayerControllerB player)
        {
            if (player != null && InteractableMaskField != null)
            {
                try
                {
                    int playerMask = (int)InteractableMaskField.GetValue(player);
                    if (playerMask != 0)
                    {
                        return playerMask;
                    }
                }
                catch
                {
                    // Fall through to the vanilla mask constant.
                }
            }

            return 2817;
        }

        /// <summary>
        /// Updates the local player's HUD prompt. It clears the hovered targets, then either shows
        /// the let-go hint on a ladder or raycasts from the camera for the nearest ladder trigger,
        /// entrance or door. Reach is measured from a point 0.35 above the avatar's feet, not from
        /// the camera.
        /// </summary>
        public void UpdateHoveredInteractTrigger(Camera cam)
        {
            PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
            if (localPlayer == null)
            {
                return;
            }

            _hoveredTrigger = null;
            _hoveredEntrance = null;
            _hoveredDoor = null;

            if (cam == null || !IsActiveAvatar || IsStunnedDead || IsBeingHeld)
            {
                ClearVanillaCursorPrompt(localPlayer);
                return;
            }

            string interactKey = BabySpecInputs.GetBindingDisplay(Plugin.Inputs.InteractKey, "E");

            if (IsClimbingLadder)
            {
                if (localPlayer.cursorIcon != null)
                {
                    localPlayer.cursorIcon.enabled = false;
                }

                if (localPlayer.cursorTip != null)
                {
                    localPlayer.cursorTip.text = "Let go : [" + interactKey + "]";
                }
                return;
            }

            // Reach is the local player's grab distance, or 3 units when that is 0.5 or less.
            float interactDistance = localPlayer.grabDistance > 0.5f ? localPlayer.grabDistance : 3f;
            Vector3 playerCenter = transform.position + Vector3.up * 0.35f;
            // In third person the ray is lengthened by the camera-to-body distance, so it still
            // reaches targets in front of the avatar.
            float rayLength = BabySpecCameraController.Instance != null && BabySpecCameraController.Instance.IsThirdPerson
                ? Vector3.Distance(cam.transform.position, playerCenter) + interactDistance
                : interactDistance;

            int mask = GetVanillaInteractableMask(localPlayer);
            RaycastHit[] hits = Physics.RaycastAll(new Ray(cam.transform.position, cam.transform.forward), rayLength, mask, QueryTriggerInteraction.Collide);
            // RaycastAll returns hits in no set order; sorting by distance lets the loop stop at
            // the first blocker.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

            foreach (RaycastHit hit in hits)
            {
                if (hit.collider == null || hit.collider.transform.IsChildOf(transform))
                {
                    continue;
                }

                // The first hit beyond reach of the body ends the search.
                if (Vector3.Distance(playerCenter, hit.point) > interactDistance)
                {
                    break;
                }

                // Each component is searched on the hit collider, then on its parents; entrances
                // and doors are also looked for under a found trigger.
                InteractTrigger trigger = hit.collider.GetComponent<InteractTrigger>() ?? hit.collider.GetComponentInParent<InteractTrigger>();
                EntranceTeleport entrance = hit.collider.GetComponent<EntranceTeleport>()
                                            ?? hit.collider.GetComponentInParent<EntranceTeleport>()
                                            ?? (trigger != null ? trigger.GetComponentInChildren<EntranceTeleport>() : null);
                DoorLock door = hit.collider.GetComponent<DoorLock>()
                                ?? hit.collider.GetComponentInParent<DoorLock>()
                                ?? (trigger != null ? trigger.GetComponentInChildren<DoorLock>() : null);

                // An irrelevant trigger collider is see-through and skipped; an irrelevant solid
                // collider blocks the ray and ends the search without a prompt.
                bool isRelevant = (trigger != null && trigger.isLadder) || entrance != null || door != null;
                if (!isRelevant)
                {
                    if (hit.collider.isTrigger)
                    {
                        continue;
                    }

                    break;
                }

                _hoveredTrigger = trigger;
                _hoveredEntrance = entrance;
                _hoveredDoor = door;
                ShowVanillaCursorPrompt(localPlayer, trigger, entrance, door, interactKey);
                return;
            }

            ClearVanillaCursorPrompt(localPlayer);
        }

        /// <summary>
        /// A trigger's interactable flag chooses its icon and tip; with no trigger, a locked door
        /// is the only non-interactable case. Entrances and doors get generated tips, any [LMB]
        /// text is replaced by the configured interact key, and the grab icon is used when no icon
        /// was chosen.
        /// </summary>
        private static void ShowVanillaCursorPrompt(PlayerControllerB localPlayer, InteractTrigger trigger, EntranceTeleport entrance, DoorLock door, string interactKey)
        {
            bool interactable = trigger != null ? trigger.interactable : (door == null || !door.isLocked);

            Sprite icon = null;
            string hoverTip = string.Empty;
            if (trigger != null)
            {
                icon = interactable ? trigger.hoverIcon : trigger.disabledHoverIcon;
                hoverTip = interactable ? trigger.hoverTip : trigger.disabledHoverTip;
            }
            else if (entrance != null)
            {
                hoverTip = entrance.isEntranceToBuilding ? "Enter : [" + interactKey + "]" : "Exit : [" + interactKey + "]";
            }
            else if (door != null)
            {
                hoverTip = door.isLocked ? "Locked" : "Use door : [" + interactKey + "]";
            }

            if (!string.IsNullOrEmpty(hoverTip))
            {
                hoverTip = hoverTip.Replace("[LMB]", "[" + interactKey + "]").Replace("[lmb]", "[" + interactKey + "]");
            }

            if (icon == null)
            {
                icon = localPlayer.grabItemIcon;
            }

            if (localPlayer.cursorIcon != null)
            {
                localPlayer.cursorIcon.sprite = icon;
                localPlayer.cursorIcon.enabled = icon != null;
            }

            if (localPlayer.cursorTip != null)
            {
                localPlayer.cursorTip.text = hoverTip ?? string.Empty;
            }
        }

        /// <summary>
        /// Hides the icon and empties the tip; a null player is ignored.
        /// </summary>
        public static void ClearVanillaCursorPrompt(PlayerControllerB localPlayer)
        {
            if (localPlayer == null)
            {
                return;
            }

            if (localPlayer.cursorIcon != null)
            {
                localPlayer.cursorIcon.enabled = false;
            }

            if (localPlayer.cursorTip != null)
            {
                localPlayer.cursorTip.text = string.Empty;
            }
        }

        /// <summary>
        /// Accepts one press per 0.3 s. On a ladder the press lets go; otherwise the hover raycast
        /// is refreshed and the first match wins in the order entrance, ladder, unlocked door. An
        /// entrance whose trigger is not interactable uses up the press without teleporting.
        /// </summary>
        public void TryInteractLocal(Camera cam)
        {
            if (cam == null || ServerNow < _nextInteractServerTime)
            {
                return;
            }

            _nextInteractServerTime = ServerNow + 0.3;

            if (IsClimbingLadder)
            {
                StopClimbingLadder(false);
                return;
            }

            UpdateHoveredInteractTrigger(cam);

            if (_hoveredEntrance != null)
            {
                if (_hoveredTrigger == null || _hoveredTrigger.interactable)
                {
                    UseEntranceLocal(_hoveredEntrance);
                }
                return;
            }

            if (_hoveredTrigger != null && _hoveredTrigger.isLadder && _hoveredTrigger.interactable)
            {
                StartClimbingLadder(_hoveredTrigger);
                return;
            }

            if (_hoveredDoor != null && !_hoveredDoor.isLocked)
            {
                ToggleDoorLocal(_hoveredDoor);
            }
        }

        #endregion

        #region Ladder Climbing

        /// <summary>
        /// Starting progress is the avatar's projection onto the ladder segment, clamped to 0..1:
        /// with the bottom at y 0, the top at y 4 and the avatar at y 1, progress is 0.25. The
        /// CharacterController is switched off because the ladder code writes the transform
        /// directly.
        /// </summary>
        private void StartClimbingLadder(InteractTrigger ladder)
        {
            if (ladder == null)
            {
                return;
            }

            _activeLadder = ladder;
            IsClimbingLadder = true;
            _verticalVelocity = 0f;
            _fallValueUncapped = -7f;
            _takingFallDamage = false;

            RefreshLadderEndpoints();

            Vector3 segment = _ladderTopPos - _ladderBottomPos;
            float segSqr = segment.sqrMagnitude;
            if (segSqr > 0.001f)
            {
                _ladderProgress = Mathf.Clamp01(Vector3.Dot(transform.position - _ladderBottomPos, segment) / segSqr);
            }
            else
            {
                _ladderProgress = 0f;
            }

            // Disable CC so we can drive Y ourselves while climbing
            if (_cc != null)
            {
                _cc.enabled = false;
            }

            transform.position = Vector3.Lerp(_ladderBottomPos, _ladderTopPos, _ladderProgress);
            transform.rotation = _ladderFacingRot;
        }

        /// <summary>
        /// Recomputed every climb frame from the ladder's marker transforms. Missing markers fall
        /// back to the trigger position and a point 3 units above it. Endpoints are snapped onto
        /// the vertical line through the horizontal marker unless the real endpoints lie more than
        /// 1.2 units apart horizontally. Facing is the player-position node's flattened forward; if
        /// that is vertical, the current rotation is kept.
        /// </summary>
        private void RefreshLadderEndpoints()
        {
            if (_activeLadder == null)
            {
                return;
            }

            Vector3 hPos = _activeLadder.ladderHorizontalPosition != null
                ? _activeLadder.ladderHorizontalPosition.position
                : _activeLadder.transform.position;
            Vector3 bottom = _activeLadder.bottomOfLadderPosition != null
                ? _activeLadder.bottomOfLadderPosition.position
                : hPos;
            Vector3 top = _activeLadder.topOfLadderPosition != null
                ? _activeLadder.topOfLadderPosition.position
                : hPos + Vector3.up * 3f;

            // Anchor onto the ladderHorizontalPosition vertical centerline.
            Vector3 anchoredBottom = _activeLadder.ladderHorizontalPosition != null
                ? new Vector3(hPos.x, bottom.y, hPos.z)
                : bottom;
            Vector3 anchoredTop = _activeLadder.ladderHorizontalPosition != null
                ? new Vector3(hPos.x, top.y, hPos.z)
                : top;

            Vector2 horizontalDelta = new Vector2(top.x - bottom.x, top.z - bottom.z);
            if (horizontalDelta.magnitude > 1.2f)
            {
                // Ladders whose endpoints are far apart horizontally keep the real endpoints.
                _ladderBottomPos = bottom;
                _ladderTopPos = top;
            }
            else
            {
                _ladderBottomPos = anchoredBottom;
                _ladderTopPos = anchoredTop;
            }

            Vector3 facing = _activeLadder.ladderPlayerPositionNode != null
                ? _activeLadder.ladderPlayerPositionNode.forward
                : _activeLadder.transform.forward;
            facing.y = 0f;
            _ladderFacingRot = facing.sqrMagnitude > 0.001f
                ? Quaternion.LookRotation(facing.normalized, Vector3.up)
                : transform.rotation;
        }

        /// <summary>
        /// Stops climbing if the ladder is deactivated or stops being interactable. Only the Move y
        /// axis is read, and Jump leaves with a hop. Climbing covers 4 units per second: on an
        /// 8-unit ladder, full input over a 0.02 s frame adds 0.01 progress.
        /// </summary>
        private void TickLadderClimb(bool allowInput)
        {
            if (_activeLadder == null || !_activeLadder.gameObject.activeInHierarchy || !_activeLadder.interactable)
            {
                StopClimbingLadder(false);
                return;
            }

            RefreshLadderEndpoints();

            float vertical = 0f;
            bool jumpPressed = false;
            if (allowInput && IngamePlayerSettings.Instance != null && IngamePlayerSettings.Instance.playerInput != null)
            {
                InputActionAsset actions = IngamePlayerSettings.Instance.playerInput.actions;
                if (actions != null)
                {
                    InputAction moveAction = actions.FindAction("Move", false);
                    if (moveAction != null)
                    {
                        vertical = moveAction.ReadValue<Vector2>().y;
                    }

                    jumpPressed = IsVanillaJumpPressedThisFrame();
                }
            }

            if (jumpPressed)
            {
                StopClimbingLadder(true);
                return;
            }

            // The 0.5 minimum keeps very short or zero-length ladders from producing huge progress
            // steps.
            float ladderLength = Mathf.Max(0.5f, Vector3.Distance(_ladderBottomPos, _ladderTopPos));
            if (Mathf.Abs(vertical) > 0.05f)
            {
                _ladderProgress += vertical * 4f * Time.deltaTime / ladderLength;
            }

            // Exiting requires input still held toward that end, so resting at an end does not
            // drop the avatar off. The exit point is that end's marker when present.
            if (_ladderProgress >= 1f && vertical > 0.05f)
            {
                // Reached the top — exit by hopping onto the topOfLadderPosition
                Vector3 exit = _activeLadder.topOfLadderPosition != null
                    ? _activeLadder.topOfLadderPosition.position
                    : (_ladderTopPos + Vector3.up * 0.2f);
                StopClimbingLadder(false, exit);
                return;
            }

            if (_ladderProgress <= 0f && vertical < -0.05f)
            {
                Vector3 exit = _activeLadder.bottomOfLadderPosition != null
                    ? _activeLadder.bottomOfLadderPosition.position
                    : _ladderBottomPos;
                StopClimbingLadder(false, exit);
                return;
            }

            _ladderProgress = Mathf.Clamp01(_ladderProgress);
            transform.position = Vector3.Lerp(_ladderBottomPos, _ladderTopPos, _ladderProgress);
            transform.rotation = Quaternion.Slerp(transform.rotation, _ladderFacingRot, Time.deltaTime * 12f);

            // Keeps fall damage from building up while on the ladder.
            _fallValueUncapped = -7f;
            _takingFallDamage = false;

            bool running = Mathf.Abs(vertical) > 0.05f;
            if (_babyAnimator != null)
            {
                _babyAnimator.SetBool("BabyRunning", running);
            }

            // Ladder motion replicates at the same 25 Hz as walking.
            if (ServerNow >= _nextSyncServerTime)
            {
                _nextSyncServerTime = ServerNow + 0.04;
                SyncTransformServerRpc(transform.position, transform.eulerAngles.y, running);
            }
        }

        /// <summary>
        /// Does nothing unless climbing, so callers may invoke it on every path. It re-enables the
        /// controller when the avatar is active and not held, optionally moves to an exit point,
        /// and starts a fall: a hop begins a jump fall at 7.5 upward, anything else a walk-off fall
        /// at -7.
        /// </summary>
        private void StopClimbingLadder(bool withHop, Vector3? exitPosition = default)
        {
            if (!IsClimbingLadder)
            {
                return;
            }

            IsClimbingLadder = false;
            _activeLadder = null;

            if (exitPosition.HasValue)
            {
                transform.position = exitPosition.Value;
            }

            if (_cc != null && IsActiveAvatar && !IsBeingHeld)
            {
                _cc.enabled = true;
            }

            _verticalVelocity = withHop ? 7.5f : -7f;
            _fallValueUncapped = _verticalVelocity;
            _takingFallDamage = false;
            _isFallingFromJump = withHop;
            _isFallingNoJump = !withHop;
            _slopeModifier = 0f;
        }

        #endregion

        #region Interactables

        /// <summary>
        /// Owner-side teleport through an entrance. It finds the exit if it is not known yet, plays
        /// the entrance audio, moves the avatar locally first, then tells the server, which
        /// rebroadcasts to peers. If no exit point can be found, nothing happens.
        /// </summary>
        private void UseEntranceLocal(EntranceTeleport entrance)
        {
            if (entrance.exitScript == null)
            {
                entrance.FindExitPoint();
            }

            if (entrance.exitScript == null || entrance.exitScript.entrancePoint == null)
            {
                return;
            }

            Vector3 destPos = entrance.exitScript.entrancePoint.position;
            bool goingToInterior = entrance.isEntranceToBuilding;

            entrance.PlayAudioAtTeleportPositions();

            IsInsideFactory = goingToInterior;
            TeleportAvatarTransform(destPos);
            _lastValidNavPosition = destPos;

            // Entering through the main entrance resets the occlusion culler to its start tile.
            if (goingToInterior && entrance.entranceId == 0 && StartOfRound.Instance != null && StartOfRound.Instance.occlusionCuller != null)
            {
                StartOfRound.Instance.occlusionCuller.SetToStartTile();
            }

            // Copies the new interior flag to the local player controller and asks for a culling
            // refresh before the server is told.
            UpdateLocalInteriorState(goingToInterior);
            TeleportEntranceServerRpc(destPos, goingToInterior);
        }

        /// <summary>
        /// Uses the door's trigger when it has one, otherwise toggles the door directly; both act
        /// for the local player controller.
        /// </summary>
        private static void ToggleDoorLocal(DoorLock door)
        {
            PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
            if (door.doorTrigger != null)
            {
                door.doorTrigger.Interact(localPlayer != null ? localPlayer.transform : null);
            }
            else
            {
                door.OpenOrCloseDoor(localPlayer);
            }
        }

        /// <summary>
        /// Copies the flag onto the local player controller, which may be absent, then requests a
        /// culling refresh either way.
        /// </summary>
        private void UpdateLocalInteriorState(bool inside)
        {
            PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
            if (localPlayer != null)
            {
                localPlayer.isInsideFactory = inside;
            }

            // Re-run culling after crossing between outside and inside.
            SpectatorPatches.RequestCullingRefresh();
        }

        #endregion

        #region Damage / Death / Respawn

        /// <summary>
        /// Runs on every peer while the avatar is active. The server watches for the respawn
        /// moment. Non-owning clients lerp position and yaw toward the last synced target with a
        /// factor of 16 × deltaTime and copy the running flag; held avatars are skipped because the
        /// carrier positions them.
        /// </summary>
        private void Update()
        {
            if (!IsActiveAvatar)
            {
                return;
            }

            if (IsServer && IsStunnedDead && ServerNow >= _respawnAtServerTime)
            {
                RespawnOnNearestNavMeshServer();
            }

            // Interpolated visuals for non-local avatars
            if (!IsLocalControlledAvatar() && !IsBeingHeld && _hasNetTarget)
            {
                transform.position = Vector3.Lerp(transform.position, _netTargetPos, Time.deltaTime * 16f);
                Quaternion target = Quaternion.Euler(0f, _netTargetYaw, 0f);
                transform.rotation = Quaternion.Slerp(transform.rotation, target, Time.deltaTime * 16f);

                if (_babyAnimator != null && !IsStunnedDead)
                {
                    _babyAnimator.SetBool("BabyRunning", _netIsRunning);
                }
            }
        }

        /// <summary>
        /// Any client may call this; ApplyDamageOnServer's checks alone decide whether the hit
        /// counts.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        public void RequestDamageServerRpc(int damage, Vector3 hitDirection, bool playHitSFX, bool searchNavMeshHigher = false)
        {
            ApplyDamageOnServer(damage, hitDirection, playHitSFX, searchNavMeshHigher);
        }

        /// <summary>
        /// Ignored unless this is the server and the avatar is active, alive and past its
        /// invulnerability window. Every hit removes at least 1 health, so zero or negative damage
        /// still costs 1. Example: health 3 and damage 2 leave 1 and play hit feedback; another 2
        /// brings it to -1, which is clamped to 0 and triggers the stunned death.
        /// </summary>
        public void ApplyDamageOnServer(int damage, Vector3 hitDirection, bool playHitSFX, bool searchNavMeshHigher = false)
        {
            if (!IsServer || !IsActiveAvatar || IsStunnedDead)
            {
                return;
            }

            if (ServerNow < _invulnerableUntilServerTime)
            {
                return;
            }

            _currentHealth -= Mathf.Max(1, damage);

            if (_currentHealth <= 0)
            {
                _currentHealth = 0;
                _lastDeathNeedsUpwardNavSearch = searchNavMeshHigher;
                TriggerStunnedDeathOnServer();
            }
            else
            {
                PlayHitFeedbackClientRpc(playHitSFX);
            }
        }

        /// <summary>
        /// Clears crying, releases any carrier and schedules respawn after StunDuration, with 0.5 s
        /// as the minimum; clients receive the same respawn time.
        /// </summary>
        private void TriggerStunnedDeathOnServer()
        {
            IsStunnedDead = true;
            IsCrying = false;
            ForceReleaseIfHeldOnServer();

            double stunDuration = Mathf.Max(0.5f, BabySpecConfig.StunDuration);
            _respawnAtServerTime = ServerNow + stunDuration;
            EnterStunnedDeathClientRpc(_respawnAtServerTime);
        }

        /// <summary>
        /// The respawn origin is the current position, or the last valid NavMesh position when the
        /// avatar is below -250; deaths flagged for upward search lift it by 6 units. Health
        /// refills and 0.5 s of invulnerability begin before clients are told.
        /// </summary>
        private void RespawnOnNearestNavMeshServer()
        {
            Vector3 safe = transform.position.y < -250f ? _lastValidNavPosition : transform.position;
            if (_lastDeathNeedsUpwardNavSearch)
            {
                safe += Vector3.up * 6f;
            }

            Vector3 respawnTarget = FindNearestNavMeshPosition(safe, IsInsideFactory);

            IsStunnedDead = false;
            _lastDeathNeedsUpwardNavSearch = false;
            _currentHealth = Mathf.Max(1, BabySpecConfig.MaxHealth);
            _invulnerableUntilServerTime = ServerNow + 0.5;
            _lastValidNavPosition = respawnTarget;

            RespawnFromStunClientRpc(respawnTarget, _currentHealth);
        }

        /// <summary>
        /// Vanilla NavMesh projection logic (parallels RoundManager.GotNavMeshPositionResult usage).
        /// </summary>
        public static Vector3 FindNearestNavMeshPosition(Vector3 origin, bool preferInside)
        {
            // First tries RoundManager projections at 5, 15 and 40 units, reading
            // GotNavMeshPositionResult right after each call as the success signal. Next comes the
            // closest AI node in the preferred list, or in the other list when that one is empty,
            // projected within 10 units or used raw. Without a RoundManager there is one NavMesh
            // sample within 15 units. The last fallbacks are the first player spawn position and
            // then the origin itself.
            if (RoundManager.Instance != null)
            {
                // Probe outward from origin first
                float[] probeDistances = { 5f, 15f, 40f };
                foreach (float probe in probeDistances)
                {
                    Vector3 candidate = RoundManager.Instance.GetNavMeshPosition(origin, default, probe, NavMesh.AllAreas);
                    if (RoundManager.Instance.GotNavMeshPositionResult)
                    {
                        return candidate;
                    }
                }

                // Fall back to vanilla AI nodes sorted by distance
                GameObject[] aiNodes = preferInside ? RoundManager.Instance.insideAINodes : RoundManager.Instance.outsideAINodes;
                if (aiNodes == null || aiNodes.Length == 0)
                {
                    aiNodes = preferInside ? RoundManager.Instance.outsideAINodes : RoundManager.Instance.insideAINodes;
                }

                if (aiNodes != null && aiNodes.Length > 0)
                {
                    GameObject closest = null;
                    float bestSqrDist = float.MaxValue;
                    foreach (GameObject node in aiNodes)
                    {
                        if (node == null)
                        {
                            continue;
                        }

                        float sq = (node.transform.position - origin).sqrMagnitude;
                        if (sq < bestSqrDist)
                        {
                            bestSqrDist = sq;
                            closest = node;
                        }
                    }

                    if (closest != null)
                    {
                        Vector3 candidate = RoundManager.Instance.GetNavMeshPosition(closest.transform.position, default, 10f, NavMesh.AllAreas);
                        if (RoundManager.Instance.GotNavMeshPositionResult)
                        {
                            return candidate;
                        }

                        // The node's raw position is returned when the 10-unit projection fails.
                        return closest.transform.position;
                    }
                }
            }
            else
            {
                if (NavMesh.SamplePosition(origin, out NavMeshHit hit, 15f, NavMesh.AllAreas))
                {
                    return hit.position;
                }
            }

            // Last-resort fallback: ship spawn
            if (StartOfRound.Instance != null && StartOfRound.Instance.playerSpawnPositions != null && StartOfRound.Instance.playerSpawnPositions.Length > 0)
            {
                return StartOfRound.Instance.playerSpawnPositions[0].position;
            }

            return origin;
        }

        /// <summary>
        /// Hit feedback is audio only: a random scared voice line when requested.
        /// </summary>
        [ClientRpc]
        private void PlayHitFeedbackClientRpc(bool playHitSFX)
        {
            if (NetworkManager == null || !NetworkManager.IsListening)
            {
                return;
            }

            if (playHitSFX)
            {
                PlayScaredVoiceOneShot();
            }
        }

        /// <summary>
        /// Mirrors the server's death on every client: crying and climbing stop, grabbing and the
        /// hurtbox are turned off, carry poses are cleared and FallOver is set. IsStunnedDead is
        /// set first so UpdateGrabInteractionState disables grabbing.
        /// </summary>
        [ClientRpc]
        private void EnterStunnedDeathClientRpc(double respawnServerTime)
        {
            if (NetworkManager == null || !NetworkManager.IsListening)
            {
                return;
            }

            IsStunnedDead = true;
            IsCrying = false;
            _respawnAtServerTime = respawnServerTime;

            StopClimbingLadder(false);
            SetCryingVisuals(false);
            UpdateGrabInteractionState();
            if (_hurtboxCollider != null)
            {
                _hurtboxCollider.enabled = false;
            }

            if (_babyAnimator != null)
            {
                _babyAnimator.SetBool("BabyRunning", false);
                _babyAnimator.SetBool("HoldingBaby", false);
                _babyAnimator.SetBool("Squirming", false);
                _babyAnimator.SetBool("FallOver", true);
            }

            PlayScaredVoiceOneShot();
        }

        /// <summary>
        /// Every client clears the stunned state, resets its fall model, teleports to the server's
        /// position and retargets interpolation there, then restores grab, hurtbox and controller
        /// state. The owner also requests a culling refresh.
        /// </summary>
        [ClientRpc]
        private void RespawnFromStunClientRpc(Vector3 respawnPos, int restoredHealth)
        {
            if (NetworkManager == null || !NetworkManager.IsListening)
            {
                return;
            }

            IsStunnedDead = false;
            _currentHealth = restoredHealth;

            _verticalVelocity = -7f;
            _fallValueUncapped = -7f;
            _takingFallDamage = false;
            _isFallingFromJump = false;
            _isFallingNoJump = false;
            _slopeModifier = 0f;
            _playerGroundNormal = Vector3.up;
            _lastValidNavPosition = respawnPos;

            TeleportAvatarTransform(respawnPos);
            _netTargetPos = respawnPos;
            _hasNetTarget = true;

            ResetAnimatorToIdle();
            UpdateGrabInteractionState();
            if (_hurtboxCollider != null)
            {
                _hurtboxCollider.enabled = IsActiveAvatar;
            }

            if (_cc != null)
            {
                _cc.enabled = IsActiveAvatar && !IsBeingHeld;
            }

            if (IsLocalControlledAvatar())
            {
                SpectatorPatches.RequestCullingRefresh();
            }
        }

        #endregion

        #region Carrier / Grabbable Hooks

        /// <summary>
        /// Called on pickup: the controller is disabled so that only the carrier moves the avatar,
        /// and the holding pose starts.
        /// </summary>
        public void OnPickedUpByPlayer(PlayerControllerB carrier)
        {
            if (_cc != null)
            {
                _cc.enabled = false;
            }

            if (_babyAnimator != null)
            {
                _babyAnimator.SetBool("BabyRunning", false);
                _babyAnimator.SetBool("HoldingBaby", true);
            }
        }

        /// <summary>
        /// Restores walking after release: clears rocking and carry poses, takes the dropper's
        /// inside/outside flag, enables the controller if active, and resets the fall model so the
        /// first airborne frame begins a walk-off fall at -7.
        /// </summary>
        public void OnDroppedByPlayer(PlayerControllerB dropper)
        {
            _isBeingRocked = false;

            if (_babyAnimator != null)
            {
                _babyAnimator.SetBool("HoldingBaby", false);
                _babyAnimator.SetBool("Squirming", false);
            }

            if (dropper != null)
            {
                IsInsideFactory = dropper.isInsideFactory;
            }

            if (_cc != null)
            {
                _cc.enabled = IsActiveAvatar;
            }

            _verticalVelocity = -7f;
            _fallValueUncapped = -7f;
            _takingFallDamage = false;
            _isFallingFromJump = false;
            _isFallingNoJump = false;
            _slopeModifier = 0f;
            _playerGroundNormal = Vector3.up;
        }

        /// <summary>
        /// Rocking is recorded only while held, and the animator's Squirming flag mirrors it.
        /// </summary>
        public void SetRockingAnimation(bool rocking)
        {
            _isBeingRocked = rocking && IsBeingHeld;

            if (_babyAnimator != null && IsBeingHeld)
            {
                _babyAnimator.SetBool("Squirming", _isBeingRocked);
            }
        }

        #endregion

        #region Self RPCs

        /// <summary>
        /// Only the owner may ask to be released; the request goes through the same forced drop as
        /// any server-side release.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void RequestEscapeCarrierServerRpc(ServerRpcParams rpcParams = default)
        {
            if (NetworkManager == null || !NetworkManager.IsListening)
            {
                return;
            }

            if (rpcParams.Receive.SenderClientId != OwnerPlayerClientId)
            {
                return;
            }

            ForceReleaseIfHeldOnServer();
        }

        [ClientRpc]
        private void ForceCarrierDropClientRpc()
        {
            if (NetworkManager == null || !NetworkManager.IsListening)
            {
                return;
            }

            if (_grabbable != null)
            {
                _grabbable.ForceCarrierDropLocal(false);
            }
        }

        /// <summary>
        /// Accepted only from the owner while alive. The server records the state and broadcasts
        /// it, and when crying starts it emits one noise at once, before the owner's periodic
        /// emission takes over.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void SetCryingServerRpc(bool crying, ServerRpcParams rpcParams = default)
        {
            if (NetworkManager == null || !NetworkManager.IsListening)
            {
                return;
            }

            if (rpcParams.Receive.SenderClientId != OwnerPlayerClientId || IsStunnedDead)
            {
                return;
            }

            IsCrying = crying;
            SetCryingClientRpc(crying);

            if (crying && BabySpecConfig.EmitAINoise && RoundManager.Instance != null)
            {
                RoundManager.Instance.PlayAudibleNoise(transform.position, BabySpecConfig.AINoiseRange, 0.85f);
            }
        }

        [ClientRpc]
        private void SetCryingClientRpc(bool crying)
        {
            if (NetworkManager == null || !NetworkManager.IsListening)
            {
                return;
            }

            IsCrying = crying;
            SetCryingVisuals(crying);
        }

        /// <summary>
        /// Particles and crying audio are started or stopped only when their current state differs
        /// from the request, so repeated calls change nothing.
        /// </summary>
        private void SetCryingVisuals(bool crying)
        {
            if (_babyAnimator != null)
            {
                _babyAnimator.SetBool("BabyCrying", crying);
            }

            if (_tearsParticle != null)
            {
                if (crying && !_tearsParticle.isPlaying)
                {
                    _tearsParticle.Play();
                }
                else if (!crying && _tearsParticle.isPlaying)
                {
                    _tearsParticle.Stop();
                }
            }

            if (_cryingAudio != null && _cryingAudio.clip != null)
            {
                if (crying && !_cryingAudio.isPlaying)
                {
                    _cryingAudio.Play();
                }
                else if (!crying && _cryingAudio.isPlaying)
                {
                    _cryingAudio.Stop();
                }
            }
        }

        /// <summary>
        /// Owner-only; the loudness comes from the caller and the range from the server's config.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void EmitAINoiseServerRpc(Vector3 pos, float range, float loudness, ServerRpcParams rpcParams = default)
        {
            if (NetworkManager == null || !NetworkManager.IsListening)
            {
                return;
            }

            if (rpcParams.Receive.SenderClientId != OwnerPlayerClientId)
            {
                return;
            }

            if (BabySpecConfig.EmitAINoise && RoundManager.Instance != null)
            {
                RoundManager.Instance.PlayAudibleNoise(pos, BabySpecConfig.AINoiseRange, loudness);
            }
        }

        /// <summary>
        /// Owner-only, and ignored while held. The server applies the transform to its own copy, so
        /// its colliders match the owner, then forwards the transform to clients.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void SyncTransformServerRpc(Vector3 pos, float yaw, bool isRunning, ServerRpcParams rpcParams = default)
        {
            if (NetworkManager == null || !NetworkManager.IsListening)
            {
                return;
            }

            if (rpcParams.Receive.SenderClientId != OwnerPlayerClientId || IsBeingHeld)
            {
                return;
            }

            transform.position = pos;
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            SyncTransformClientRpc(pos, yaw, isRunning);
        }

        /// <summary>
        /// Skipped by the owner, which has already moved, and while held, when the carrier
        /// positions the avatar.
        /// </summary>
        [ClientRpc]
        private void SyncTransformClientRpc(Vector3 pos, float yaw, bool isRunning)
        {
            if (NetworkManager == null || !NetworkManager.IsListening)
            {
                return;
            }

            if (IsLocalControlledAvatar() || IsBeingHeld)
            {
                return;
            }

            _netTargetPos = pos;
            _netTargetYaw = yaw;
            _netIsRunning = isRunning;
            _hasNetTarget = true;
        }

        /// <summary>
        /// Owner-only. The server moves its copy, updates the interior flag and the respawn
        /// fallback, then broadcasts.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void TeleportEntranceServerRpc(Vector3 destPos, bool isInside, ServerRpcParams rpcParams = default)
        {
            if (NetworkManager == null || !NetworkManager.IsListening)
            {
                return;
            }

            if (rpcParams.Receive.SenderClientId != OwnerPlayerClientId)
            {
                return;
            }

            IsInsideFactory = isInside;
            _lastValidNavPosition = destPos;
            TeleportAvatarTransform(destPos);
            TeleportEntranceClientRpc(destPos, isInside);
        }

        /// <summary>
        /// The owner takes only the interior flag, because it teleported before sending the
        /// request.
        /// </summary>
        [ClientRpc]
        private void TeleportEntranceClientRpc(Vector3 destPos, bool isInside)
        {
            if (NetworkManager == null || !NetworkManager.IsListening)
            {
                return;
            }

            IsInsideFactory = isInside;
            if (!IsLocalControlledAvatar())
            {
                TeleportAvatarTransform(destPos);
                _netTargetPos = destPos;
                _hasNetTarget = true;
            }
        }

        /// <summary>
        /// The CharacterController is disabled around the write because an enabled controller can
        /// override a direct transform.position change; it is re-enabled only if it was on before.
        /// The fall model and contact point are reset so no fall damage or slope carries across the
        /// jump.
        /// </summary>
        private void TeleportAvatarTransform(Vector3 position)
        {
            bool ccWasEnabled = _cc != null && _cc.enabled;
            if (_cc != null)
            {
                _cc.enabled = false;
            }

            transform.position = position;

            _verticalVelocity = -7f;
            _fallValueUncapped = -7f;
            _takingFallDamage = false;
            _isFallingFromJump = false;
            _isFallingNoJump = false;
            _slopeModifier = 0f;
            _playerGroundNormal = Vector3.up;
            _controllerCollisionPoint = Vector3.zero;

            if (_cc != null && ccWasEnabled)
            {
                _cc.enabled = true;
            }
        }

        /// <summary>
        /// Clears every animator bool this class sets, returning the mesh to its idle pose.
        /// </summary>
        private void ResetAnimatorToIdle()
        {
            if (_babyAnimator == null)
            {
                return;
            }

            _babyAnimator.SetBool("FallOver", false);
            _babyAnimator.SetBool("BabyRunning", false);
            _babyAnimator.SetBool("HoldingBaby", false);
            _babyAnimator.SetBool("BabyCrying", false);
            _babyAnimator.SetBool("Squirming", false);
            _babyAnimator.SetBool("Sitting", false);
        }

        /// <summary>
        /// Picks a random clip; the integer Random.Range excludes its upper bound, so every index
        /// is valid. Null entries are skipped silently.
        /// </summary>
        private void PlayScaredVoiceOneShot()
        {
            if (_voiceAudio == null || _scaredVoiceClips == null || _scaredVoiceClips.Length == 0)
            {
                return;
            }

            AudioClip clip = _scaredVoiceClips[UnityEngine.Random.Range(0, _scaredVoiceClips.Length)];
            if (clip != null)
            {
                _voiceAudio.PlayOneShot(clip);
            }
        }

        #endregion
    }
}
