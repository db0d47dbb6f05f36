/*
 * Connects to an optional spectator plugin entirely through reflection, so this assembly loads
 * whether or not that plugin is present. Init resolves the plugin's controller and patches types,
 * caches field and method handles, and installs a Harmony prefix on the controller's SwitchModes.
 * That prefix makes a mode switch first take the player out of baby mode. PausePoltergeist and
 * GetPoltergeistControlsText then use the cached handles, and both do nothing or return null while
 * IsInstalled is false, so Init must run before either has any effect.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Reflection;

namespace BabySpec.Compat
{
    /// <summary>
    /// Soft dependency bridge for the Poltergeist mod.
    /// </summary>
    public static class PoltergeistCompat
    {
        /// <summary>
        /// Key into the chainloader's loaded-plugin table.
        /// </summary>
        private const string PoltergeistGuid = "coderCleric.Poltergeist";

        /// <summary>
        /// Set true only at the end of a successful Init; any early return or exception leaves it
        /// false.
        /// </summary>
        public static bool IsInstalled { get; private set; }

        /// <summary>
        /// Handles cached by Init; any of them may stay null if the member is not found, and
        /// callers guard with null checks or null-conditional access.
        /// </summary>
        private static Type _spectatorCamType;
        private static Type _patchesType;
        private static FieldInfo _camInstanceField;
        private static FieldInfo _camControllerActiveField;
        private static FieldInfo _vanillaModeField;
        private static FieldInfo _controlsTextField;
        private static FieldInfo _lightsField;
        private static FieldInfo _headField;
        private static MethodInfo _updateControlTextMethod;

        public static void Init(Harmony harmony)
        {
            if (!Chainloader.PluginInfos.TryGetValue(PoltergeistGuid, out PluginInfo info) || info?.Instance == null)
            {
                IsInstalled = false;
                return;
            }

            try
            {
                // Types are looked up by full name in the assembly that holds the plugin instance.
                Assembly asm = info.Instance.GetType().Assembly;
                _spectatorCamType = asm.GetType("Poltergeist.SpectatorCamController");
                _patchesType = asm.GetType("Poltergeist.Patches");

                // If either type is missing, the bridge stays uninstalled and no patch is applied.
                if (_spectatorCamType == null || _patchesType == null)
                    return;

                // Static and instance flags are both passed, so the lookup succeeds however the
                // member is declared.
                _camInstanceField = _spectatorCamType.GetField("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                _camControllerActiveField = _patchesType.GetField("camControllerActive", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                _vanillaModeField = _patchesType.GetField("vanillaMode", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                _controlsTextField = _spectatorCamType.GetField("controlsText", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                _lightsField = _spectatorCamType.GetField("lights", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                _headField = _spectatorCamType.GetField("head", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                _updateControlTextMethod = _spectatorCamType.GetMethod("UpdateControlText", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                MethodInfo switchModes = _spectatorCamType.GetMethod("SwitchModes", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // If SwitchModes is not found, the bridge still counts as installed; only the
                // automatic exit from baby mode is lost.
                if (switchModes != null && harmony != null)
                {
                    HarmonyMethod prefix = new HarmonyMethod(typeof(PoltergeistCompat).GetMethod(
                        nameof(OnPoltergeistSwitchModesPrefix), BindingFlags.NonPublic | BindingFlags.Static));
                    // The prefix takes no parameters and returns void, so it runs before every
                    // SwitchModes call and never skips the original.
                    harmony.Patch(switchModes, prefix: prefix);
                }

                IsInstalled = true;
                Plugin.Log.LogInfo("Poltergeist detected: 3-mode spectator cohabitation enabled.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Failed to initialize Poltergeist compatibility bridge: {ex.Message}");
            }
        }

        /// <summary>
        /// Pauses Poltergeist's spectator controller systems while the player is in Baby Mode.
        /// </summary>
        public static void PausePoltergeist()
        {
            if (!IsInstalled)
                return;

            try
            {
                // Both fields are written with a null target, so this works only when they are
                // declared static; any exception is caught below.
                _vanillaModeField?.SetValue(null, true);
                _camControllerActiveField?.SetValue(null, false);

                object camInstance = _camInstanceField?.GetValue(null);
                // Per-instance cleanup needs the controller's live instance, read from its static
                // field; when there is none, only the two flags above change.
                if (camInstance != null)
                {
                    if (_lightsField?.GetValue(camInstance) is UnityEngine.Light[] lights)
                    {
                        foreach (var light in lights)
                        {
                            if (light != null)
                                light.enabled = false;
                        }
                    }

                    object head = _headField?.GetValue(camInstance);
                    if (head != null)
                    {
                        Type headType = head.GetType();
                        // The head object's type is known only at runtime, so its flag and
                        // Deactivate method are looked up on each call, and either is skipped when
                        // absent.
                        headType.GetField("isActive", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.SetValue(head, false);
                        headType.GetMethod("Deactivate", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(head, null);
                    }

                    // Refreshes the controller's on-screen controls text after the state changes
                    // above.
                    _updateControlTextMethod?.Invoke(camInstance, null);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Failed to pause Poltergeist: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns Poltergeist's live controls text component when the mod is installed.
        /// </summary>
        public static TMPro.TextMeshProUGUI GetPoltergeistControlsText()
        {
            // Returns null when the bridge is off, a handle was not found, no controller instance
            // exists, the field holds another type, or reading it throws.
            if (!IsInstalled || _camInstanceField == null || _controlsTextField == null)
                return null;

            try
            {
                object camInstance = _camInstanceField.GetValue(null);
                return camInstance == null ? null : _controlsTextField.GetValue(camInstance) as TMPro.TextMeshProUGUI;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Harmony prefix on the spectator controller's SwitchModes, registered by Init.
        /// </summary>
        private static void OnPoltergeistSwitchModesPrefix()
        {
            // If the player is in BabySpec mode and Poltergeist switches modes, exit BabySpec first
            // so the spectator camera is handed back cleanly.
            if (Avatar.BabySpecCameraController.Instance != null && Avatar.BabySpecCameraController.Instance.IsBabyModeActive)
            {
                Avatar.BabySpecCameraController.Instance.ExitBabyMode(false, false);
            }
        }
    }
}
