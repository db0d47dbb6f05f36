/*
 * Runs an optional "baby" spectating mode for the dead local player. While the player is dead and
 * the ship is not leaving, it shows a HUD hint. On a key press it asks the server for an avatar
 * near the death spot, takes over the game's spectate camera and steers that avatar with mouse
 * look. Update handles entering and leaving the dead state, binds the avatar once the server's
 * copy is found and passes yaw to it. LateUpdate then places the camera, the fallback factory
 * light and the controls text. Input callbacks pass through CanProcessSpectatorInput, and the
 * lights and cloned HUD text belong to the single Instance, which destroys them in OnDestroy.
 */
using System.Text;
using BabySpec.Config;
using BabySpec.Networking;
using BabySpec.Patches;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BabySpec.Avatar;

/// <summary>
/// Keeps one live instance per process, enforced in Awake; the component lives on its own
/// GameObject built by EnsureCreated.
/// </summary>
public class BabySpecCameraController : MonoBehaviour
{
    /// <summary>
    /// Set by EnsureCreated and Awake. OnDestroy clears it only while it still points at the
    /// instance being destroyed.
    /// </summary>
    public static BabySpecCameraController Instance { get; private set; }

    /// <summary>
    /// True from a successful EnterBabyMode until ExitBabyMode. Update forces an exit as soon as
    /// the local player is no longer dead or the ship starts leaving.
    /// </summary>
    public bool IsBabyModeActive { get; private set; } = false;
    /// <summary>
    /// Flipped by OnToggleCameraView. UpdateCameraTransform reads it to pick the eye height and the
    /// first-person or orbit placement.
    /// </summary>
    public bool IsThirdPerson { get; private set; } = true;
    /// <summary>
    /// Set by BindLocalAvatar, including the lookup in Update. Cleared by UnbindLocalAvatar for the
    /// same avatar, or by ExitBabyMode when it despawns the avatar.
    /// </summary>
    public BabySpecAvatar LocalAvatar { get; private set; } = null;

    /// <summary>
    /// The round's shared spectate camera, cached on entry and fetched again in LateUpdate if lost.
    /// While the avatar is active, its transform is written here every frame.
    /// </summary>
    private Camera _spectateCam;
    /// <summary>
    /// Degrees. Yaw accumulates without wrapping; pitch is clamped to -75..75 in UpdateMouseLook.
    /// EnterBabyMode seeds yaw from the camera's heading and sets pitch to 10.
    /// </summary>
    private float _yaw = 0f;
    private float _pitch = 0f;
    /// <summary>
    /// Lets Update call OnEnterSpectatorMode and OnLeaveSpectatorMode once per transition instead
    /// of every frame.
    /// </summary>
    private bool _isSpectating = false;
    /// <summary>
    /// When true, the active-mode text shrinks to a single "show" line. The flag survives leaving
    /// and re-entering the mode.
    /// </summary>
    private bool _controlsHidden = false;
    /// <summary>
    /// Clone of the vanilla end-early HUD text; stays null until EnsureControlsUI finds the HUD
    /// pieces it needs.
    /// </summary>
    private TextMeshProUGUI _controlsText = null;
    private Transform _deathUIRoot = null;

    // Death position recorded through RecordLocalDeath. Preferred as the
    // avatar spawn point over the corpse or player position.
    private bool _hasRecordedDeath = false;
    /// <summary>
    /// Written together by RecordLocalDeath and read on the next EnterBabyMode. The flag is cleared
    /// only in OnLeaveSpectatorMode, so each new death needs a new record.
    /// </summary>
    private Vector3 _recordedDeathPosition;
    private bool _recordedDeathInsideFactory;

    // Baby-mode lighting:
    //   toggleable personal directional lights, and a fallback light used
    //   inside the factory while the personal lights are off.
    private Light[] _babyLights = null;
    /// <summary>
    /// Requested state of the personal lights. UpdatePlayerDefaultLight turns the fallback light on
    /// only while this is false.
    /// </summary>
    private bool _lightEnabled = false;
    private Light _playerDefaultLight = null;
    /// <summary>
    /// These fields carry state between frames for UpdateCameraTransform. While the avatar is
    /// rocked, its own vertical motion is ignored and the camera height follows only the carrier.
    /// </summary>
    private bool _wasBeingRockedLastFrame = false;
    /// <summary>
    /// The avatar's height above its carrier, measured each frame it is held but not rocked. It
    /// becomes the locked offset when rocking starts.
    /// </summary>
    private bool _hasUnrockedCarrierYOffset = false;
    private float _unrockedCarrierYOffset = 0f;
    /// <summary>
    /// Offset above the carrier used while rocked. The world Y on the next line is used instead
    /// when there is no carrier.
    /// </summary>
    private float _lockedRockAvatarYOffset = 0f;
    private float _lockedRockAvatarWorldY = 0f;

    // 4 directional lights at different angles that light the scene from several sides
    private static readonly Vector3[] BabyLightDirections = new Vector3[]
    {
        new Vector3(50f, 0f, 0f),
        new Vector3(120f, 0f, 0f),
        new Vector3(50f, 90f, 0f),
        new Vector3(50f, -90f, 0f),
    };
    /// <summary>
    /// Metres at BabyScale 0.7, which UpdateCameraTransform scales by BabyScale/0.7. For example,
    /// scale 1.4 gives a multiplier of 2 and a third-person height of 1.1.
    /// </summary>
    private const float ThirdPersonDistance = 1.65f;
    private const float ThirdPersonHeight = 0.55f;
    private const float FirstPersonEyeHeight = 0.32f;

    /// <summary>
    /// AddComponent runs Awake right away, while Instance is still null. Awake therefore keeps the
    /// new component and builds its lights before the assignment below.
    /// </summary>
    public static void EnsureCreated()
    {
        if (Instance != null) return;
        
        GameObject cameraObj = new GameObject("BabySpecCameraController");
        Instance = cameraObj.AddComponent<BabySpecCameraController>();
    }

    private void Awake()
    {
        // A second component removes its own GameObject before CreateBabyLights, so a duplicate
        // never owns lights, and its OnDestroy only releases its own null fields.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        // The lights are created disabled; only SetBabyLightEnabled turns them on.
        CreateBabyLights();
    }

    // Create personal baby night-vision lights.
    // Multiple directional lights at different angles provide light from several sides.
    private void CreateBabyLights()
    {
        // One light per entry of BabyLightDirections, four in all.
        _babyLights = new Light[BabyLightDirections.Length];
        for (int i = 0; i < BabyLightDirections.Length; i++)
        {
            GameObject lightObj = new GameObject($"BabySpecLight{i}");
            // Hidden from the hierarchy and not saved; DestroyBabyLights removes these objects
            // explicitly.
            lightObj.hideFlags = HideFlags.HideAndDontSave;
            // A directional light depends only on its rotation, so the object is left at the
            // origin.
            lightObj.transform.eulerAngles = BabyLightDirections[i];

            Light l = lightObj.AddComponent<Light>();
            l.type = LightType.Directional;
            l.shadows = LightShadows.None;
            l.intensity = BabySpecConfig.LightIntensity;
            l.enabled = false;

            // Unity's HDRP lighting component for this light. Volumetric contribution is turned
            // off when the component is present.
            var hd = lightObj.AddComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>();
            if (hd != null)
            {
                hd.affectsVolumetric = false;
            }

            _babyLights[i] = l;
        }
    }

    /// <summary>
    /// Turning on is refused while the synced EnableNightVision setting is off. _lightEnabled
    /// records the final state even after DestroyBabyLights has nulled the array.
    /// </summary>
    private void SetBabyLightEnabled(bool enabled)
    {
        if (enabled && !BabySpecConfig.EnableNightVision)
        {
            enabled = false;
        }

        _lightEnabled = enabled;
        if (_babyLights == null)
        {
            return;
        }

        // Intensity is re-read on every call, so a changed LightIntensity applies on the next
        // toggle or config sync.
        float intensity = BabySpecConfig.LightIntensity;
        for (int i = 0; i < _babyLights.Length; i++)
        {
            if (_babyLights[i] != null)
            {
                _babyLights[i].intensity = intensity;
                _babyLights[i].enabled = enabled;
            }
        }
    }

    /// <summary>
    /// Re-applies the light state after a config sync. Lights that are on go off if night vision
    /// was disabled, or otherwise pick up the new intensity. Lights that are off stay off. The text
    /// is refreshed because its Toggle Light line depends on the same setting.
    /// </summary>
    public void OnSyncedConfigChanged()
    {
        if (!BabySpecConfig.EnableNightVision && _lightEnabled)
        {
            SetBabyLightEnabled(false);
        }
        else if (_lightEnabled)
        {
            SetBabyLightEnabled(true);
        }

        UpdateControlsText();
    }

    /// <summary>
    /// Builds the fallback light once. It first tries to clone the local player's nightVision
    /// object, stripped to Transform, Light and HDRP light data. If there is no player or
    /// nightVision, or the clone has no Light, it creates a fixed point light instead. Either way
    /// the light starts disabled.
    /// </summary>
    private void EnsurePlayerDefaultLight(PlayerControllerB localPlayer)
    {
        if (_playerDefaultLight != null)
        {
            return;
        }

        if (localPlayer != null && localPlayer.nightVision != null)
        {
            GameObject defaultLightObj = Instantiate(localPlayer.nightVision.gameObject);
            defaultLightObj.name = "BabySpecDefaultPlayerLight";
            // Detached to the scene root at unit scale, so the position written in
            // UpdatePlayerDefaultLight is a plain world position.
            defaultLightObj.transform.SetParent(null, false);
            defaultLightObj.transform.localScale = Vector3.one;

            for (int j = defaultLightObj.transform.childCount - 1; j >= 0; j--)
            {
                Destroy(defaultLightObj.transform.GetChild(j).gameObject);
            }

            // Destroy is deferred to the end of the frame. The GetComponent call below still sees
            // the Light, because the Light is never queued for removal.
            Component[] components = defaultLightObj.GetComponents<Component>();
            for (int i = 0; i < components.Length; i++)
            {
                if (components[i] != null &&
                    components[i] is not Transform &&
                    components[i] is not Light &&
                    components[i] is not UnityEngine.Rendering.HighDefinition.HDAdditionalLightData)
                {
                    Destroy(components[i]);
                }
            }

            defaultLightObj.hideFlags = HideFlags.HideAndDontSave;
            // The clone copies the active state of its source, which may be inactive; the light
            // needs an active object to show.
            defaultLightObj.SetActive(true);

            _playerDefaultLight = defaultLightObj.GetComponent<Light>();
            if (_playerDefaultLight != null)
            {
                _playerDefaultLight.enabled = false;
                var hd = defaultLightObj.GetComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>();
                if (hd != null) hd.enabled = true;
                Plugin.Log.LogInfo(
                        $"Cloned vanilla player nightVision light: type={_playerDefaultLight.type}, " +
                        $"intensity={_playerDefaultLight.intensity:F1}, range={_playerDefaultLight.range:F1}, " +
                        $"color={_playerDefaultLight.color}, hdUnit={(hd != null ? hd.lightUnit.ToString() : "none")}, " +
                        $"hdIntensity={(hd != null ? hd.intensity.ToString("F1") : "none")}");
                return;
            }

            // A clone without a Light is thrown away, and the code falls through to the
            // point-light fallback.
            Destroy(defaultLightObj);
        }

        GameObject fallbackLightObj = new GameObject("BabySpecDefaultPlayerLight");
        fallbackLightObj.hideFlags = HideFlags.HideAndDontSave;
        _playerDefaultLight = fallbackLightObj.AddComponent<Light>();
        _playerDefaultLight.type = LightType.Point;
        _playerDefaultLight.shadows = LightShadows.None;
        _playerDefaultLight.color = new Color(0.28f, 0.35f, 0.25f, 1f);
        _playerDefaultLight.range = 12f;
        _playerDefaultLight.intensity = 366.9317f;
        _playerDefaultLight.enabled = false;

        // Range and intensity are written both to the Light and to its HDRP data, with the unit
        // given explicitly as candela.
        var fallbackHd = fallbackLightObj.AddComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>();
        if (fallbackHd != null)
        {
            fallbackHd.affectsVolumetric = false;
            fallbackHd.SetIntensity(366.9317f, UnityEngine.Rendering.HighDefinition.LightUnit.Candela);
            fallbackHd.range = 12f;
        }
    }

    /// <summary>
    /// Builds the light on demand if needed. It lights only in active baby mode with an active
    /// avatar inside the factory and the personal lights off. LateUpdate calls it after
    /// UpdateCameraTransform, so it copies this frame's camera pose. Without a camera it sits at
    /// third-person height above the avatar.
    /// </summary>
    private void UpdatePlayerDefaultLight()
    {
        if (_playerDefaultLight == null)
        {
            EnsurePlayerDefaultLight(GameNetworkManager.Instance?.localPlayerController);
            if (_playerDefaultLight == null)
            {
                return;
            }
        }

        bool enableDefaultLight = IsBabyModeActive && LocalAvatar != null && LocalAvatar.IsActiveAvatar && LocalAvatar.IsInsideFactory && !_lightEnabled;
        // Setting enabled alone would not show a light whose GameObject was deactivated elsewhere.
        if (enableDefaultLight && !_playerDefaultLight.gameObject.activeSelf)
        {
            _playerDefaultLight.gameObject.SetActive(true);
        }
        _playerDefaultLight.enabled = enableDefaultLight;
        if (enableDefaultLight)
        {
            if (_spectateCam != null)
            {
                _playerDefaultLight.transform.position = _spectateCam.transform.position;
                _playerDefaultLight.transform.rotation = _spectateCam.transform.rotation;
            }
            else
            {
                _playerDefaultLight.transform.position = LocalAvatar.transform.position + Vector3.up * ThirdPersonHeight;
            }
        }
    }

    // Turn off every player's nightVision light and nightVisionRadar (and those of
    // their dead bodies) while in Baby mode so no conflicting vision lights remain.
    private static void DisableOtherPlayersNightVision()
    {
        // Called once per entry to baby mode. Without a round or player list it changes nothing.
        if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null)
        {
            return;
        }

        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
        {
            if (player == null)
            {
                continue;
            }

            if (player.nightVision != null && player.nightVision.enabled)
            {
                player.nightVision.enabled = false;
            }

            if (player.nightVisionRadar != null && player.nightVisionRadar.enabled)
            {
                player.nightVisionRadar.enabled = false;
            }

            // The corpse has its own nightVisionRadar, separate from the player's.
            if (player.deadBody != null && player.deadBody.nightVisionRadar != null && player.deadBody.nightVisionRadar.enabled)
            {
                player.deadBody.nightVisionRadar.enabled = false;
            }
        }
    }

    /// <summary>
    /// Clears _lightEnabled too, so UpdatePlayerDefaultLight will not treat destroyed personal
    /// lights as still on.
    /// </summary>
    private void DestroyBabyLights()
    {
        if (_babyLights != null)
        {
            for (int i = 0; i < _babyLights.Length; i++)
            {
                if (_babyLights[i] != null)
                {
                    Destroy(_babyLights[i].gameObject);
                }
            }
            _babyLights = null;
        }

        if (_playerDefaultLight != null)
        {
            Destroy(_playerDefaultLight.gameObject);
            _playerDefaultLight = null;
        }

        _lightEnabled = false;
    }

    /// <summary>
    /// Subscribes the same six performed callbacks that OnDisable removes, and enables the action
    /// set first if needed. If Plugin.Inputs is null when the component is enabled, nothing is
    /// subscribed.
    /// </summary>
    private void OnEnable()
    {
        if (Plugin.Inputs == null)
        {
            return;
        }

        if (!Plugin.Inputs.Enabled)
        {
            Plugin.Inputs.Enable();
        }

        Plugin.Inputs.ToggleBabyMode.performed += OnToggleBabyMode;
        Plugin.Inputs.ToggleCameraView.performed += OnToggleCameraView;
        Plugin.Inputs.CryKey.performed += OnCryPressed;
        Plugin.Inputs.InteractKey.performed += OnInteractPressed;
        Plugin.Inputs.ToggleControlsKey.performed += OnToggleControls;
        Plugin.Inputs.ToggleLightKey.performed += OnToggleLight;
    }

    private void OnDisable()
    {
        if (Plugin.Inputs == null)
        {
            return;
        }

        Plugin.Inputs.ToggleBabyMode.performed -= OnToggleBabyMode;
        Plugin.Inputs.ToggleCameraView.performed -= OnToggleCameraView;
        Plugin.Inputs.CryKey.performed -= OnCryPressed;
        Plugin.Inputs.InteractKey.performed -= OnInteractPressed;
        Plugin.Inputs.ToggleControlsKey.performed -= OnToggleControls;
        Plugin.Inputs.ToggleLightKey.performed -= OnToggleLight;
    }

    /// <summary>
    /// The identity check stops a duplicate destroyed in Awake from clearing the real singleton.
    /// </summary>
    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
        DestroyBabyLights();
        DestroyControlsUI();
    }

    /// <summary>
    /// Passes only for a dead local player who is not typing in chat, has no quick menu open, in a
    /// round whose ship is not leaving. localPlayer is filled in even when the method returns
    /// false.
    /// </summary>
    private static bool CanProcessSpectatorInput(out PlayerControllerB localPlayer)
    {
        localPlayer = GameNetworkManager.Instance?.localPlayerController;
        if (localPlayer == null || !localPlayer.isPlayerDead)
        {
            return false;
        }
        if (localPlayer.isTypingChat)
        {
            return false;
        }
        if (localPlayer.quickMenuManager != null && localPlayer.quickMenuManager.isMenuOpen)
        {
            return false;
        }
        if (StartOfRound.Instance == null || StartOfRound.Instance.shipIsLeaving)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Exiting here is the only path that passes restoreClassicSpectator true and hands the camera
    /// back to vanilla spectating.
    /// </summary>
    private void OnToggleBabyMode(InputAction.CallbackContext ctx)
    {
        if (!ctx.performed || !CanProcessSpectatorInput(out PlayerControllerB localPlayer))
        {
            return;
        }

        if (IsBabyModeActive)
        {
            ExitBabyMode(restoreClassicSpectator: true);
        }
        else
        {
            EnterBabyMode(localPlayer);
        }
    }

    /// <summary>
    /// Flips the view, hides the avatar mesh in first person and updates the "Camera (3P/1P)" text
    /// line.
    /// </summary>
    private void OnToggleCameraView(InputAction.CallbackContext ctx)
    {
        if (!ctx.performed || !IsBabyModeActive || !CanProcessSpectatorInput(out _))
        {
            return;
        }

        IsThirdPerson = !IsThirdPerson;
        UpdateAvatarFirstPersonVisibility();
        UpdateControlsText();
    }

    /// <summary>
    /// Crying is ignored while the avatar is inactive or stunned.
    /// </summary>
    private void OnCryPressed(InputAction.CallbackContext ctx)
    {
        if (!ctx.performed || !IsBabyModeActive || !CanProcessSpectatorInput(out _))
        {
            return;
        }

        if (LocalAvatar != null && LocalAvatar.IsActiveAvatar && !LocalAvatar.IsStunnedDead)
        {
            LocalAvatar.ToggleCryLocal();
        }
    }

    /// <summary>
    /// Interaction is also blocked while the avatar is held. It receives the spectate camera as
    /// placed in the last LateUpdate.
    /// </summary>
    private void OnInteractPressed(InputAction.CallbackContext ctx)
    {
        if (!ctx.performed || !IsBabyModeActive || !CanProcessSpectatorInput(out _))
        {
            return;
        }

        if (LocalAvatar != null && LocalAvatar.IsActiveAvatar && !LocalAvatar.IsStunnedDead && !LocalAvatar.IsBeingHeld)
        {
            LocalAvatar.TryInteractLocal(_spectateCam);
        }
    }

    private void OnToggleControls(InputAction.CallbackContext ctx)
    {
        if (!ctx.performed || !IsBabyModeActive || !CanProcessSpectatorInput(out _))
        {
            return;
        }

        _controlsHidden = !_controlsHidden;
        UpdateControlsText();
    }

    /// <summary>
    /// With night vision disabled by config, the light is forced off instead of toggled.
    /// </summary>
    private void OnToggleLight(InputAction.CallbackContext ctx)
    {
        if (!ctx.performed || !IsBabyModeActive || !CanProcessSpectatorInput(out _))
        {
            return;
        }

        if (!BabySpecConfig.EnableNightVision)
        {
            SetBabyLightEnabled(false);
            return;
        }

        SetBabyLightEnabled(!_lightEnabled);
    }

    /// <summary>
    /// Only stores the values. DetermineInitialSpawnPosition prefers them on the next
    /// EnterBabyMode.
    /// </summary>
    public void RecordLocalDeath(Vector3 deathPosition, bool isInsideFactory)
    {
        _hasRecordedDeath = true;
        _recordedDeathPosition = deathPosition;
        _recordedDeathInsideFactory = isInsideFactory;
    }

    /// <summary>
    /// Ignored when already active, when there is no player, or when the player is alive. Entry
    /// also needs the network manager to be spawned. The avatar is not bound here: Update binds it
    /// once GetAvatar returns an active avatar for the local client.
    /// </summary>
    public void EnterBabyMode(PlayerControllerB localPlayer)
    {
        if (IsBabyModeActive || localPlayer == null || !localPlayer.isPlayerDead)
        {
            return;
        }

        if (BabySpecNetworkManager.Instance == null)
        {
            Plugin.Log.LogWarning("Cannot enter BabySpec mode: BabySpecNetworkManager is not spawned yet.");
            return;
        }

        Plugin.Log.LogInfo("Entering BabySpec Baby Maneater mode.");
        BabySpec.Compat.PoltergeistCompat.PausePoltergeist();
        _spectateCam = StartOfRound.Instance.spectateCamera;
        if (_spectateCam == null)
        {
            return;
        }

        // Spawn the avatar at the player's death position, snapped to NavMesh.
        Vector3 initialPosition = DetermineInitialSpawnPosition(localPlayer, out bool spawnInsideFactory);
        // The raw death or corpse position is snapped to the NavMesh, using the inside/outside
        // flag chosen with it.
        Vector3 spawnPosition = BabySpecAvatar.FindNearestNavMeshPosition(initialPosition, spawnInsideFactory);

        IsBabyModeActive = true;
        StartOfRound.Instance.overrideSpectateCamera = true;
        // The world pose is kept, so the first LateUpdate moves the camera from where vanilla
        // spectating left it.
        _spectateCam.transform.SetParent(null, true);

        DisableOtherPlayersNightVision();
        EnsurePlayerDefaultLight(localPlayer);

        // Yaw starts from the camera's current heading so the view does not jump sideways; a
        // positive pitch tilts the view slightly downward.
        _yaw = _spectateCam.transform.eulerAngles.y;
        _pitch = 10f;

        // Ask the server to spawn the avatar at the chosen position.
        BabySpecNetworkManager.Instance.SetBabyModeServerRpc(true, false, spawnPosition, spawnInsideFactory);

        // Same culling refresh request that BindLocalAvatar makes when the avatar arrives.
        SpectatorPatches.RequestCullingRefresh();

        EnsureControlsUI();
        UpdateControlsText();
    }

    /// <summary>
    /// Called from Update when the dead, in-round state begins. It shows the one-line
    /// mode-selection hint.
    /// </summary>
    public void OnEnterSpectatorMode()
    {
        _isSpectating = true;
        EnsureControlsUI();
        UpdateControlsText();
    }

    /// <summary>
    /// Called when the player is no longer dead or the ship leaves. Clearing the recorded death
    /// stops a later death from reusing this spawn point.
    /// </summary>
    public void OnLeaveSpectatorMode()
    {
        _isSpectating = false;
        _hasRecordedDeath = false;
        // Despawn the avatar with the death screen.
        ExitBabyMode(restoreClassicSpectator: false, despawnAvatar: true);
        if (_controlsText != null)
        {
            _controlsText.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Can be called when the mode is already off: state and lights are reset every time. The
    /// server is told only if the mode was active or a despawn is requested, and only while
    /// connected. Update and OnLeaveSpectatorMode pass restoreClassicSpectator false; only the
    /// toggle key passes true.
    /// </summary>
    public void ExitBabyMode(bool restoreClassicSpectator, bool despawnAvatar = false)
    {
        bool wasActive = IsBabyModeActive;
        IsBabyModeActive = false;
        _wasBeingRockedLastFrame = false;
        _hasUnrockedCarrierYOffset = false;
        SetBabyLightEnabled(false);
        if (_playerDefaultLight != null)
        {
            _playerDefaultLight.enabled = false;
        }
        BabySpecAvatar.ClearVanillaCursorPrompt(GameNetworkManager.Instance?.localPlayerController);

        // Restore the avatar's renderers if we were in first-person mode
        if (LocalAvatar != null)
        {
            LocalAvatar.SetFirstPersonMeshHidden(false);
            if (despawnAvatar)
            {
                // A plain exit keeps the reference, so the Update lookup is skipped while it stays
                // bound.
                LocalAvatar = null;
            }
        }

        // Tell the server to leave baby mode (and optionally remove our avatar).
        if ((wasActive || despawnAvatar) && BabySpecNetworkManager.Instance != null && NetworkManager.Singleton != null && NetworkManager.Singleton.IsConnectedClient)
        {
            BabySpecNetworkManager.Instance.SetBabyModeServerRpc(false, despawnAvatar, Vector3.zero, false);
        }

        if (wasActive && StartOfRound.Instance != null && restoreClassicSpectator)
        {
            StartOfRound.Instance.overrideSpectateCamera = false;
            // Release our camera override and hand the spectate camera back to the
            // vanilla game-over spectating for the dead local player.
            PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
            if (localPlayer != null && localPlayer.isPlayerDead)
            {
                StartOfRound.Instance.SetSpectateCameraToGameOverMode(enableGameOver: false, localPlayer);
            }
        }

        UpdateControlsText();
    }

    // Adopt the avatar as the one the camera controller follows and drives.
    public void BindLocalAvatar(BabySpecAvatar avatar)
    {
        LocalAvatar = avatar;
        UpdateAvatarFirstPersonVisibility();
        UpdateControlsText();
        SpectatorPatches.RequestCullingRefresh();
    }

    /// <summary>
    /// The identity check lets a stale avatar unbind itself without dropping a newer binding.
    /// </summary>
    public void UnbindLocalAvatar(BabySpecAvatar avatar)
    {
        if (LocalAvatar == avatar)
        {
            LocalAvatar = null;
        }
    }

    /// <summary>
    /// Order matters. Spectator transitions come first, then the forced exit, the avatar lookup,
    /// the camera override (re-applied every frame while active), mouse look, and finally the
    /// avatar tick. For example, when the ship leaves in baby mode, OnLeaveSpectatorMode already
    /// exits and despawns, so the second exit check finds the mode off.
    /// </summary>
    private void Update()
    {
        PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
        bool playerIsDeadAndInRoundState =
            localPlayer != null &&
            localPlayer.isPlayerDead &&
            StartOfRound.Instance != null &&
            !StartOfRound.Instance.shipIsLeaving;

        if (playerIsDeadAndInRoundState && !_isSpectating)
        {
            OnEnterSpectatorMode();
        }
        else if (!playerIsDeadAndInRoundState && _isSpectating)
        {
            OnLeaveSpectatorMode();
        }

        if (IsBabyModeActive && !playerIsDeadAndInRoundState)
        {
            ExitBabyMode(restoreClassicSpectator: false);
            return;
        }

        if (!IsBabyModeActive)
        {
            return;
        }

        if (LocalAvatar == null && BabySpecNetworkManager.Instance != null && NetworkManager.Singleton != null)
        {
            BabySpecAvatar existing = BabySpecNetworkManager.Instance.GetAvatar(NetworkManager.Singleton.LocalClientId);
            if (existing != null && existing.IsActiveAvatar)
            {
                BindLocalAvatar(existing);
            }
        }

        if (StartOfRound.Instance != null)
        {
            StartOfRound.Instance.overrideSpectateCamera = true;
        }

        // The avatar still ticks when input is blocked, receiving canProcess false along with the
        // unchanged yaw.
        bool canProcess = CanProcessSpectatorInput(out _);
        if (canProcess)
        {
            UpdateMouseLook();
        }

        if (LocalAvatar != null && LocalAvatar.IsActiveAvatar)
        {
            LocalAvatar.TickLocalControl(_yaw, canProcess);
        }
    }

    /// <summary>
    /// Runs after every Update, so the camera follows the avatar's position after this frame's
    /// tick. The text is placed every frame while spectating because the HUD elements it sits under
    /// can change layout.
    /// </summary>
    private void LateUpdate()
    {
        if (_isSpectating)
        {
            PositionControlsText();
        }

        if (!IsBabyModeActive || LocalAvatar == null || !LocalAvatar.IsActiveAvatar)
        {
            if (_playerDefaultLight != null && _playerDefaultLight.enabled)
            {
                _playerDefaultLight.enabled = false;
            }

            return;
        }

        if (_spectateCam == null)
        {
            _spectateCam = StartOfRound.Instance?.spectateCamera;
        }

        if (_spectateCam == null)
        {
            return;
        }

        UpdateCameraTransform();
        UpdatePlayerDefaultLight();
        LocalAvatar.UpdateHoveredInteractTrigger(_spectateCam);
    }

    /// <summary>
    /// Reads the game's own "Look" action. Sensitivity is lookSensitivity × 0.008, or 0.12 without
    /// settings. For example, a sensitivity of 10 gives 0.08, so a horizontal delta of 50 adds 4°
    /// of yaw. Moving up lowers pitch (looks up) unless invertYAxis flips the sign.
    /// </summary>
    private void UpdateMouseLook()
    {
        InputAction lookAction = IngamePlayerSettings.Instance?.playerInput?.actions?.FindAction("Look", false);
        if (lookAction == null)
        {
            return;
        }

        Vector2 look = lookAction.ReadValue<Vector2>();
        float sensitivity = IngamePlayerSettings.Instance != null
            ? IngamePlayerSettings.Instance.settings.lookSensitivity * 0.008f
            : 0.12f;
        float invertY = IngamePlayerSettings.Instance != null && IngamePlayerSettings.Instance.settings.invertYAxis
            ? -1f
            : 1f;

        _yaw += look.x * sensitivity;
        _pitch = Mathf.Clamp(_pitch - look.y * sensitivity * invertY, -75f, 75f);
    }

    /// <summary>
    /// Builds the camera pose from yaw, pitch and the avatar position. Steps, in order: lock the
    /// height while rocked, scale by BabyScale, then place the camera at the eye (first person) or
    /// pull it back along the view with a sphere cast (third person).
    /// </summary>
    private void UpdateCameraTransform()
    {
        Quaternion lookRotation = Quaternion.Euler(_pitch, _yaw, 0f);
        Vector3 avatarPosition = LocalAvatar.transform.position;
        bool beingHeld = LocalAvatar.IsBeingHeld;
        bool beingRocked = beingHeld && LocalAvatar.IsBeingRocked;
        PlayerControllerB carrierPlayer = beingHeld ? LocalAvatar.CarrierPlayer : null;
        if (!beingHeld)
        {
            _wasBeingRockedLastFrame = false;
            _hasUnrockedCarrierYOffset = false;
        }
        else if (beingRocked)
        {
            // On the first rocked frame the height is locked. With a carrier, the last offset
            // measured while held and not rocked is preferred, else the current offset. Without a
            // carrier, the avatar's world Y is frozen instead.
            if (!_wasBeingRockedLastFrame)
            {
                if (carrierPlayer != null)
                {
                    _lockedRockAvatarYOffset = _hasUnrockedCarrierYOffset
                        ? _unrockedCarrierYOffset
                        : avatarPosition.y - carrierPlayer.transform.position.y;
                }
                else
                {
                    _lockedRockAvatarWorldY = avatarPosition.y;
                }
                _wasBeingRockedLastFrame = true;
            }

            // Every rocked frame, Y becomes the carrier's Y plus the locked offset, so only the
            // carrier's vertical movement reaches the camera.
            avatarPosition.y = carrierPlayer != null
                ? carrierPlayer.transform.position.y + _lockedRockAvatarYOffset
                : _lockedRockAvatarWorldY;
        }
        else
        {
            _wasBeingRockedLastFrame = false;
            if (carrierPlayer != null)
            {
                // Measured every held, unrocked frame so the offset is ready if rocking starts.
                _unrockedCarrierYOffset = avatarPosition.y - carrierPlayer.transform.position.y;
                _hasUnrockedCarrierYOffset = true;
            }
        }

        // BabyScale is clamped to 0.3..2 and divided by 0.7, so 0.7 gives 1. For example, scale
        // 0.35 gives 0.5: height 0.275, desired distance 0.825, minimum 0.33, collision radius
        // 0.07.
        float scaleMultiplier = Mathf.Clamp(BabySpecConfig.BabyScale, 0.3f, 2f) / 0.7f;
        float cameraHeight = (IsThirdPerson ? ThirdPersonHeight : FirstPersonEyeHeight) * scaleMultiplier;
        Vector3 focusPoint = avatarPosition + Vector3.up * cameraHeight;

        if (!IsThirdPerson)
        {
            // The camera sits 0.08 × clamp(multiplier, 0.45, 1.5) in front of the eye along the
            // view direction.
            _spectateCam.transform.position = focusPoint + lookRotation * new Vector3(0f, 0f, 0.08f * Mathf.Clamp(scaleMultiplier, 0.45f, 1.5f));
            _spectateCam.transform.rotation = lookRotation;
            return;
        }

        // Vector3.back rotated by the view points behind the focus point, so the orbit camera sits
        // opposite the look direction.
        Vector3 cameraDirection = lookRotation * Vector3.back;

        float desiredDistance = ThirdPersonDistance * Mathf.Clamp(scaleMultiplier, 0.45f, 2f);
        // The minimum distance is 0.35, or 40% of the desired distance if that is smaller.
        float minimumDistance = Mathf.Min(0.35f, desiredDistance * 0.4f);
        float cameraCollisionRadius = Mathf.Clamp(0.14f * scaleMultiplier, 0.05f, 0.2f);
        float resolvedDistance = desiredDistance;

        // The mask falls back to all layers when there is no round.
        int collisionMask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
        // SphereCastAll returns every hit along the path, not only the nearest. A collider already
        // overlapping the sphere at the focus point reports distance 0.
        RaycastHit[] cameraHits = Physics.SphereCastAll(focusPoint, cameraCollisionRadius, cameraDirection, desiredDistance, collisionMask, QueryTriggerInteraction.Ignore);
        float closestHitDistance = desiredDistance;
        for (int i = 0; i < cameraHits.Length; i++)
        {
            Collider hitCollider = cameraHits[i].collider;
            // The avatar's own colliders are skipped, so its body never pulls the camera in.
            if (hitCollider == null ||
                hitCollider.isTrigger ||
                hitCollider.transform.IsChildOf(LocalAvatar.transform))
            {
                continue;
            }

            if (cameraHits[i].distance < closestHitDistance)
            {
                closestHitDistance = cameraHits[i].distance;
            }
        }

        if (closestHitDistance < desiredDistance)
        {
            // The camera stops 0.08 short of the nearest hit, clamped between the minimum and
            // desired distances. Example: desired 1.65, hit at 0.5 → 0.42; hit at 0.1 → 0.35.
            resolvedDistance = Mathf.Clamp(closestHitDistance - 0.08f, minimumDistance, desiredDistance);
        }

        Vector3 cameraPosition = focusPoint + cameraDirection * resolvedDistance;
        _spectateCam.transform.position = cameraPosition;
        _spectateCam.transform.rotation = lookRotation;
    }

    private void UpdateAvatarFirstPersonVisibility()
    {
        if (LocalAvatar != null)
        {
            // Hidden in first person, shown in third.
            LocalAvatar.SetFirstPersonMeshHidden(!IsThirdPerson);
        }
    }

    private Vector3 DetermineInitialSpawnPosition(PlayerControllerB localPlayer, out bool isInside)
    {
        // Prefer the recorded death position when there is one.
        if (_hasRecordedDeath)
        {
            isInside = _recordedDeathInsideFactory;
            return _recordedDeathPosition;
        }

        // The corpse position is paired with the player's current isInsideFactory flag.
        if (localPlayer.deadBody != null)
        {
            isInside = localPlayer.isInsideFactory;
            return localPlayer.deadBody.transform.position;
        }

        isInside = localPlayer.isInsideFactory;
        return localPlayer.transform.position;
    }

    // Create an independent UI copy of vanilla's hold-to-end-early text. Because the
    // copy is placed under the same panel as the spectate boxes, it inherits the
    // vanilla text style; PositionControlsText places it each frame.
    private void EnsureControlsUI()
    {
        // Returns early until the HUD pieces exist; UpdateControlsText retries on each call.
        if (_controlsText != null)
        {
            return;
        }

        if (HUDManager.Instance == null || HUDManager.Instance.holdButtonToEndGameEarlyText == null || HUDManager.Instance.SpectateBoxesContainer == null)
        {
            return;
        }

        // parent of the spectate boxes container
        _deathUIRoot = HUDManager.Instance.SpectateBoxesContainer.parent;
        if (_deathUIRoot == null)
        {
            return;
        }

        // Created under the spectate boxes' parent. Instantiate with a parent keeps the source's
        // local layout relative to that parent.
        GameObject newObj = Instantiate(
            HUDManager.Instance.holdButtonToEndGameEarlyText.gameObject,
            _deathUIRoot
        );
        newObj.name = "BabySpecControlsText";

        // Remove any cloned children
        for (int i = newObj.transform.childCount - 1; i >= 0; i--)
        {
            Destroy(newObj.transform.GetChild(i).gameObject);
        }

        // Destroy any UI.Image components copied from the vanilla text object
        UnityEngine.UI.Image[] images = newObj.GetComponents<UnityEngine.UI.Image>();
        for (int i = 0; i < images.Length; i++)
        {
            Destroy(images[i]);
        }

        // Deferred Destroy calls do not affect this lookup; the TextMeshProUGUI component is never
        // queued for removal.
        _controlsText = newObj.GetComponent<TextMeshProUGUI>();
    }

    private void DestroyControlsUI()
    {
        if (_controlsText != null)
        {
            Destroy(_controlsText.gameObject);
            _controlsText = null;
        }
    }

    /// <summary>
    /// Shows one of three forms while spectating: the mode-selection line when the mode is off, a
    /// single "show" line when hidden, or the full key list. When not spectating the text is
    /// deactivated, which also makes PositionControlsText skip it.
    /// </summary>
    public void UpdateControlsText()
    {
        if (_controlsText == null)
        {
            EnsureControlsUI();
        }

        if (_controlsText == null)
        {
            return;
        }

        bool canShow = _isSpectating;
        _controlsText.gameObject.SetActive(canShow);
        if (!canShow)
        {
            return;
        }

        string toggleKey = BabySpecInputs.GetBindingDisplay(Plugin.Inputs.ToggleBabyMode, "B");
        string showHideKey = BabySpecInputs.GetBindingDisplay(Plugin.Inputs.ToggleControlsKey, "H");

        if (!IsBabyModeActive)
        {
            // Selectable mode -> single line "Baby Maneater; [B]"
            _controlsText.text = $"Baby Maneater; [{toggleKey}]";
            _controlsText.ForceMeshUpdate();
            PositionControlsText();
            return;
        }

        if (_controlsHidden)
        {
            _controlsText.text = $"Show BabySpec Controls; [{showHideKey}]";
            _controlsText.ForceMeshUpdate();
            PositionControlsText();
            return;
        }

        // Real Spectating -> full list
        string cameraKey = BabySpecInputs.GetBindingDisplay(Plugin.Inputs.ToggleCameraView, "V");
        string cryKey    = BabySpecInputs.GetBindingDisplay(Plugin.Inputs.CryKey, "C");
        string interactKey = BabySpecInputs.GetBindingDisplay(Plugin.Inputs.InteractKey, "E");
        string lightKey  = BabySpecInputs.GetBindingDisplay(Plugin.Inputs.ToggleLightKey, "LMB");
        string jumpKey   = GetVanillaJumpDisplay();

        var sb = new StringBuilder(128);
        sb.AppendLine($"Hide BabySpec Controls; [{showHideKey}]");
        sb.AppendLine($"Switch Spectate Mode; [{toggleKey}]");
        sb.AppendLine($"Camera ({(IsThirdPerson ? "3P" : "1P")}); [{cameraKey}]");
        // The Toggle Light line appears only while night vision is allowed; OnSyncedConfigChanged
        // rebuilds the text when that setting changes.
        if (BabySpecConfig.EnableNightVision)
        {
            sb.AppendLine($"Toggle Light; [{lightKey}]");
        }
        sb.AppendLine($"Cry; [{cryKey}]");

        _controlsText.text = sb.ToString();
        // Forcing the mesh update makes bounds current, so PositionControlsText gets the correct
        // height in the same frame.
        _controlsText.ForceMeshUpdate();
        PositionControlsText();
    }

    // Context-sensitive vertical placement. Priority of the reference element:
    //   1) Poltergeist control text (if laid out)   -> sit below it
    //   2) Vote-count text (if laid out)            -> sit below it
    //   3) Vanilla hold-Jump hint                   -> sit below it
    // Horizontal position is copied from the reference element.
    private void PositionControlsText()
    {
        // Skips an inactive text, which is the normal state outside spectating.
        if (_controlsText == null || !_controlsText.gameObject.activeSelf || HUDManager.Instance == null)
        {
            return;
        }

        TextMeshProUGUI reference = null;

        // Poltergeist control text
        TextMeshProUGUI poltergeistControls = BabySpec.Compat.PoltergeistCompat.GetPoltergeistControlsText();
        // The PoltergeistCompat text counts only when it is active, non-empty and laid out,
        // meaning a vertical extent above 0.01.
        if (poltergeistControls != null && poltergeistControls.gameObject.activeInHierarchy && poltergeistControls.text != null && poltergeistControls.text.Length > 0)
        {
            if (poltergeistControls.textBounds.extents.y > 0.01f)
            {
                reference = poltergeistControls;
            }
        }

        // Vote-count text
        if (reference == null)
        {
            TextMeshProUGUI votes = HUDManager.Instance.holdButtonToEndGameEarlyVotesText;
            if (votes != null && votes.gameObject.activeInHierarchy)
            {
                if (votes.textBounds.extents.y > 0.01f)
                {
                    reference = votes;
                }
            }
        }

        // Vanilla hold-Jump hint
        if (reference == null)
        {
            reference = HUDManager.Instance.holdButtonToEndGameEarlyText;
        }

        if (reference == null)
        {
            return;
        }

        RectTransform ourRT = _controlsText.transform as RectTransform;
        RectTransform refRT = reference.transform as RectTransform;

        // Before layout the text is placed 22 units below the reference's world Y, keeping its own
        // X and Z.
        if (reference.textBounds.extents.y <= 0.01f)
        {
            // Reference hasn't been laid out yet (fresh spawn); use a fixed offset.
            ourRT.position = new Vector3(ourRT.position.x, refRT.position.y - 22f, ourRT.position.z);
            return;
        }

        // Laid-out case, in local space: the reference's bottom edge minus our half height minus a
        // 22 gap. Example: reference y -100 with textBounds.min.y -15 gives a bottom of -115; a
        // half height of 40 then places us at -177.
        float referenceBottom = (reference.textBounds.min + refRT.localPosition).y;
        float ourHalfHeight   = _controlsText.bounds.extents.y;
        ourRT.localPosition   = new Vector3(refRT.localPosition.x, referenceBottom - ourHalfHeight - 22f, refRT.localPosition.z);
    }

    // Fetch the display string of the first binding of vanilla "Jump" from the
    // actual Input System map.
    private static string GetVanillaJumpDisplay()
    {
        // Uses binding index 0 of the "Jump" action. A missing action, an empty display string or
        // any exception all return "Space".
        try
        {
            InputAction jumpAction = IngamePlayerSettings.Instance?.playerInput?.actions?.FindAction("Jump", false);
            if (jumpAction != null)
            {
                string formatted = jumpAction.GetBindingDisplayString(0);
                if (!string.IsNullOrEmpty(formatted))
                {
                    return formatted;
                }
            }
        }
        catch
        {
        }
        return "Space";
    }
}
