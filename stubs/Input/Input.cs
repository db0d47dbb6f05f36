// Stand-in for the engine's input library (UnityEngine.InputSystem) and the input utility mod
// (LethalCompanyInputUtils): actions with a binding path, a performed event and a held value.
// The host presses a binding path (InputSystem.Press) or holds a value on an action (Hold).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.InputSystem;

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        public struct CallbackContext
        {
            public bool performed { get; internal set; }
        }

        public string name { get; }
        public string bindingPath { get; }
        public bool enabled { get; private set; }
        public event Action<CallbackContext> performed;
        object _value;
        bool _pressedThisFrame;

        public InputAction(string name, string bindingPath, bool enabled = false)
        {
            this.name = name;
            this.bindingPath = bindingPath;
            this.enabled = enabled;
            InputSystem.Actions.Add(this);
        }

        public void Enable() => enabled = true;
        public T ReadValue<T>() where T : struct => enabled && _value is T v ? v : default;
        public bool IsPressed() => enabled && _value is float f && f > 0.5f;
        public bool WasPressedThisFrame() => enabled && _pressedThisFrame;

        /// <summary>"&lt;Keyboard&gt;/b" shows as "B", "&lt;Mouse&gt;/leftButton" as "LMB".</summary>
        public string GetBindingDisplayString(int bindingIndex = 0)
        {
            string control = bindingPath.Substring(bindingPath.LastIndexOf('/') + 1);
            if (control == "leftButton") return "LMB";
            if (control == "rightButton") return "RMB";
            return control.Length <= 1 ? control.ToUpperInvariant() : char.ToUpperInvariant(control[0]) + control.Substring(1);
        }

        internal void Press()
        {
            if (!enabled) return;
            _pressedThisFrame = true;
            performed?.Invoke(new CallbackContext { performed = true });
        }

        internal void Set(object value) => _value = value;
        internal void EndFrame() => _pressedThisFrame = false;
    }

    public class InputActionAsset
    {
        public readonly List<InputAction> actions = new List<InputAction>();
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false) =>
            actions.FirstOrDefault(a => a.name == actionNameOrId) ?? (throwIfNotFound ? throw new ArgumentException(actionNameOrId) : null);
    }

    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions;
    }

    /// <summary>The host's side of input: key presses and held values.</summary>
    public static class InputSystem
    {
        internal static readonly List<InputAction> Actions = new List<InputAction>();

        static InputSystem() => EngineLoop.FrameEnded += () => Actions.ForEach(a => a.EndFrame());

        /// <summary>Every enabled action bound to the path performs.</summary>
        public static void Press(string bindingPath)
        {
            foreach (InputAction a in Actions.Where(a => a.bindingPath == bindingPath).ToArray()) a.Press();
        }

        /// <summary>A held value (Vector2 for sticks, 1 or 0 for buttons) until changed.</summary>
        public static void Hold(InputAction action, object value) => action.Set(value);
    }
}

namespace LethalCompanyInputUtils.Api
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class InputActionAttribute : Attribute
    {
        public InputActionAttribute(string kbmPath) { KbmPath = kbmPath; }
        public string KbmPath { get; }
        public string Name { get; set; }
    }

    /// <summary>Creates one action per [InputAction] property and sets the property.</summary>
    public abstract class LcInputActions
    {
        readonly List<InputAction> _actions = new List<InputAction>();

        protected LcInputActions()
        {
            foreach (PropertyInfo p in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var attr = p.GetCustomAttribute<InputActionAttribute>();
                if (attr == null || p.PropertyType != typeof(InputAction)) continue;
                var action = new InputAction(attr.Name ?? p.Name, attr.KbmPath);
                p.SetValue(this, action);
                _actions.Add(action);
            }
        }

        public bool Enabled => _actions.All(a => a.enabled);
        public void Enable() => _actions.ForEach(a => a.Enable());
    }
}

namespace LethalCompanyInputUtils
{
    /// <summary>The input utility mod's own plug-in, which the plug-in names as a hard dependency.</summary>
    [BepInPlugin("com.rune580.LethalCompanyInputUtils", "LethalCompanyInputUtils", "0.7.7")]
    public class LethalCompanyInputUtilsPlugin : BaseUnityPlugin { }
}
