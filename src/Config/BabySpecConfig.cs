/*
 * Holds the gameplay settings as static properties, filled from the local BepInEx config file and,
 * on clients, overwritten with values the host sends. Init binds the file and subscribes to its
 * SettingChanged event. A local edit re-reads the file and, when hosting, triggers a broadcast to
 * clients; ApplySyncedConfig receives those values on the other side. Every path that changes
 * values ends in RefreshLiveEffects, which pushes them to spawned avatars and the camera
 * controller. LightIntensity and the four skin weights are not part of the synced set, so each
 * player's own file decides them.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace BabySpec.Config
{
    public static class BabySpecConfig
    {
        // ── Synced (host-authoritative) accessors ─────────────────────
        public static float BabyScale { get; private set; } = 0.7f;
        /// <summary>
        /// Defaults match the Bind defaults below, so values are sensible if read before Init runs.
        /// </summary>
        public static int BabyManeaterWeight { get; private set; } = 10;
        public static int FancyManeaterWeight { get; private set; } = 5;
        public static int EvilManeaterWeight { get; private set; } = 4;
        public static int PacifierManeaterWeight { get; private set; } = 5;
        public static int MaxHealth { get; private set; } = 40;
        public static float StunDuration { get; private set; } = 3f;
        public static bool EmitAINoise { get; private set; } = false;
        public static float AINoiseRange { get; private set; } = 18f;
        public static bool ShowOnScan { get; private set; } = true;
        public static bool AllowGrabBaby { get; private set; } = true;
        public static float WalkSpeed { get; private set; } = 4.6f;
        public static float SprintSpeed { get; private set; } = 7.5f;
        public static bool EnableNightVision { get; private set; } = true;
        public static float LightIntensity { get; private set; } = 8f;

        /// <summary>
        /// The file whose SettingChanged event is subscribed, kept so the handler can re-read it
        /// and a later Init can unsubscribe.
        /// </summary>
        private static ConfigFile _boundConfig;
        /// <summary>
        /// Kept as an entry, unlike the other settings, so the change handler can read the
        /// client-only light value before deciding whether to apply the rest.
        /// </summary>
        private static ConfigEntry<float> _lightIntensityEntry;

        // ── Init ─────────────────────────────────────────────────────
        public static void Init(ConfigFile config)
        {
            // Unsubscribing from the previous file first means a repeated Init never leaves two
            // handlers attached.
            if (_boundConfig != null)
                _boundConfig.SettingChanged -= OnLocalSettingChanged;

            _boundConfig = config;
            ApplyFromConfigFile(config);

            if (_boundConfig != null)
                _boundConfig.SettingChanged += OnLocalSettingChanged;
        }

        private static void OnLocalSettingChanged(object sender, SettingChangedEventArgs e)
        {
            if (_boundConfig == null)
                return;

            // LightIntensity is purely client-side and never synced from host.
            if (_lightIntensityEntry != null)
                LightIntensity = Mathf.Clamp(_lightIntensityEntry.Value, 0f, 30f);

            var nm = Unity.Netcode.NetworkManager.Singleton;
            // While connected as a client, local edits change only LightIntensity; the synced
            // values keep whatever the host sent.
            if (nm != null && nm.IsListening && !nm.IsServer)
                return;

            // Reached offline or as host: the file is re-read and applied locally first, then the
            // host pushes the new values to every client.
            ApplyFromConfigFile(_boundConfig);
            RefreshLiveEffects();

            if (nm != null && nm.IsListening && nm.IsServer)
                Networking.BabySpecNetworkManager.Instance?.BroadcastConfigToAllClients();
        }

        public static void ReloadLocalConfig()
        {
            if (_boundConfig == null)
                return;

            // A failing reload is ignored, and the values already in memory are applied; this path
            // does not check the network role, so on a client it replaces host-sent values with
            // local ones.
            try { _boundConfig.Reload(); } catch { }
            ApplyFromConfigFile(_boundConfig);
            RefreshLiveEffects();
        }

        /// <summary>
        /// Bind returns the existing entry when the section and key are already bound, so calling
        /// this again re-reads current values instead of adding entries. The AcceptableValueRange
        /// descriptions make BepInEx clamp out-of-range values.
        /// </summary>
        private static void ApplyFromConfigFile(ConfigFile config)
        {
            BabyScale = config.Bind(
                "Model & Skins",
                "BabyScale",
                0.7f,
                new ConfigDescription("Visual scale multiplier for the controlled Baby Maneater.", new AcceptableValueRange<float>(0.3f, 2.0f))
            ).Value;

            // Weights run from 0 to 100 and feed RollWeightedSkin; if all four are zero, that roll
            // becomes uniform.
            BabyManeaterWeight = config.Bind(
                "Model & Skins",
                "Baby maneater weight",
                10,
                new ConfigDescription("Spawn weight for the Silly Baby Maneater skin (Propeller Hat + Candy).", new AcceptableValueRange<int>(0, 100))
            ).Value;

            FancyManeaterWeight = config.Bind(
                "Model & Skins",
                "Fancy maneater weight",
                5,
                new ConfigDescription("Spawn weight for the Fancy Maneater skin (Mustache + Monocle).", new AcceptableValueRange<int>(0, 100))
            ).Value;

            EvilManeaterWeight = config.Bind(
                "Model & Skins",
                "Evil maneater weight",
                4,
                new ConfigDescription("Spawn weight for the Evil Maneater skin (Horns).", new AcceptableValueRange<int>(0, 100))
            ).Value;

            PacifierManeaterWeight = config.Bind(
                "Model & Skins",
                "Pacifier maneater weight",
                5,
                new ConfigDescription("Spawn weight for the Pacifier Maneater skin.", new AcceptableValueRange<int>(0, 100))
            ).Value;

            MaxHealth = config.Bind(
                "Combat & Respawn",
                "MaxHealth",
                40,
                new ConfigDescription("Health points of the Baby Maneater.", new AcceptableValueRange<int>(1, 200))
            ).Value;

            StunDuration = config.Bind(
                "Combat & Respawn",
                "StunDuration",
                3f,
                new ConfigDescription("Duration (in seconds) spent immobilized on its back before respawning.", new AcceptableValueRange<float>(0.5f, 30f))
            ).Value;

            EmitAINoise = config.Bind(
                "AI & Scan",
                "EmitAINoise",
                false,
                "If enabled, crying (and sprinting) emits PlayAudibleNoise so monsters can hear the sound."
            ).Value;

            AINoiseRange = config.Bind(
                "AI & Scan",
                "AINoiseRange",
                18f,
                new ConfigDescription("Range of the AI noise emitted when EmitAINoise is enabled.", new AcceptableValueRange<float>(5f, 60f))
            ).Value;

            ShowOnScan = config.Bind(
                "AI & Scan",
                "ShowOnScan",
                true,
                "Whether living players see 'Baby [Username]' when scanning the Baby Maneater."
            ).Value;

            AllowGrabBaby = config.Bind(
                "AI & Scan",
                "AllowGrabBaby",
                true,
                "Allow living players to pick up and carry the Baby Maneater."
            ).Value;

            WalkSpeed = config.Bind(
                "Movement",
                "WalkSpeed",
                4.6f,
                new ConfigDescription("Normal walking speed of the Baby Maneater.", new AcceptableValueRange<float>(1f, 15f))
            ).Value;

            SprintSpeed = config.Bind(
                "Movement",
                "SprintSpeed",
                7.5f,
                new ConfigDescription("Sprinting speed of the Baby Maneater.", new AcceptableValueRange<float>(1f, 20f))
            ).Value;

            EnableNightVision = config.Bind(
                "Movement",
                "EnableNightVision",
                true,
                "Allow toggling the global night-vision light with LMB."
            ).Value;

            //LightIntensity is client sided only. It will not be synced from host.
            _lightIntensityEntry = config.Bind(
                "Client",
                "LightIntensity",
                8f,
                new ConfigDescription("Local intensity of the night-vision light (not synchronized from host).", new AcceptableValueRange<float>(0f, 30f))
            );
            LightIntensity = _lightIntensityEntry.Value;
        }

        /// <summary>
        /// Entry point for values received from the host. Each number is clamped to the same range
        /// as its config entry, since these values do not pass through BepInEx validation.
        /// </summary>
        public static void ApplySyncedConfig(
            float babyScale,
            int maxHealth,
            float stunDuration,
            bool emitAINoise,
            float aiNoiseRange,
            bool showOnScan,
            bool allowGrabBaby,
            float walkSpeed,
            float sprintSpeed,
            bool enableNightVision)
        {
            // For example, a received scale of 5 becomes 2, and a health of 0 becomes 1.
            BabyScale = Mathf.Clamp(babyScale, 0.3f, 2f);
            MaxHealth = Mathf.Clamp(maxHealth, 1, 200);
            StunDuration = Mathf.Clamp(stunDuration, 0.5f, 30f);
            EmitAINoise = emitAINoise;
            AINoiseRange = Mathf.Clamp(aiNoiseRange, 5f, 60f);
            ShowOnScan = showOnScan;
            AllowGrabBaby = allowGrabBaby;
            WalkSpeed = Mathf.Clamp(walkSpeed, 1f, 15f);
            SprintSpeed = Mathf.Clamp(sprintSpeed, 1f, 20f);
            EnableNightVision = enableNightVision;

            // Pushes the received values to objects that are already spawned.
            RefreshLiveEffects();
        }

        private static void RefreshLiveEffects()
        {
            // Before the network manager exists there are no avatars to update, but the camera
            // controller is still notified.
            if (Networking.BabySpecNetworkManager.Instance != null)
            {
                foreach (var avatar in Networking.BabySpecNetworkManager.Instance.GetAllAvatars())
                {
                    if (avatar != null)
                        avatar.RefreshFromSyncedConfig();
                }
            }

            Avatar.BabySpecCameraController.Instance?.OnSyncedConfigChanged();
        }
    }
}
