/*
 * Declares the remappable keybinds through LethalCompanyInputUtils, with one attributed
 * InputAction property per control, plus a helper that turns a binding into display text.
 */
using LethalCompanyInputUtils.Api;
using UnityEngine.InputSystem;

namespace BabySpec.Config
{
    /// <summary>
    /// Input action asset for LethalCompanyInputUtils.
    /// Default keybinds; players can remap them in-game via the Settings ▶ Controls page.
    /// </summary>
    public class BabySpecInputs : LcInputActions
    {
        /// <summary>
        /// Each attribute sets the default control path, and Name is the label given to the action.
        /// </summary>
        [InputAction("<Keyboard>/b", Name = "Toggle BabySpec Mode")]
        public InputAction ToggleBabyMode { get; set; }

        [InputAction("<Keyboard>/v", Name = "Switch 1st / 3rd Person Camera")]
        public InputAction ToggleCameraView { get; set; }

        [InputAction("<Keyboard>/c", Name = "Baby Cry")]
        public InputAction CryKey { get; set; }

        [InputAction("<Keyboard>/e", Name = "Interact")]
        public InputAction InteractKey { get; set; }

        [InputAction("<Keyboard>/h", Name = "Toggle Controls Display")]
        public InputAction ToggleControlsKey { get; set; }

        [InputAction("<Mouse>/leftButton", Name = "Toggle Baby Light")]
        public InputAction ToggleLightKey { get; set; }

        /// <summary>
        /// Returns the current binding's display string, or the fallback when the action is null,
        /// the string is empty, or the lookup throws, so UI text never comes out blank.
        /// </summary>
        public static string GetBindingDisplay(InputAction action, string fallback)
        {
            if (action == null)
                return fallback;

            try
            {
                string display = action.GetBindingDisplayString();
                return string.IsNullOrEmpty(display) ? fallback : display;
            }
            catch
            {
                return fallback;
            }
        }
    }
}
