// Stand-in for the engine's (UnityEngine, .UI, .Rendering.HighDefinition) and the text library's
// (TMPro) components: each keeps the values set on it. No rendering or sound is done.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public LightShadows shadows;
        public float intensity = 1f;
        public float range = 10f;
        public Color color = Color.white;
    }

    public class Camera : Behaviour { }

    public class Renderer : Component
    {
        public bool enabled = true;
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    public class AudioClip : Object
    {
        public AudioClip(string name) { this.name = name; }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop, playOnAwake = true;
        public float spatialBlend, minDistance = 1f, maxDistance = 500f, volume = 1f;
        public AudioRolloffMode rolloffMode;
        public bool isPlaying { get; private set; }
        public AudioClip lastOneShot { get; private set; }
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip shot) => lastOneShot = shot;
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, object> _parameters = new Dictionary<string, object>();
        public void SetBool(string name, bool value) => _parameters[name] = value;
        /// <summary>
        /// A parameter that was never set reads as false here, or 0 from GetInteger, without the
        /// warning Unity logs for a parameter the controller lacks.
        /// </summary>
        public bool GetBool(string name) => _parameters.TryGetValue(name, out object v) && v is bool b && b;
        public void SetInteger(string name, int value) => _parameters[name] = value;
        public int GetInteger(string name) => _parameters.TryGetValue(name, out object v) && v is int i ? i : 0;
    }

    public class Sprite : Object { }

    /// <summary>Named assets, loaded by their path.</summary>
    public class AssetBundle : Object
    {
        public readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();
        public T LoadAsset<T>(string name) where T : Object => Assets.TryGetValue(name, out Object o) ? o as T : null;
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Sprite sprite;
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum LightUnit { Lumen, Candela, Lux, Nits, Ev100 }

    public class HDAdditionalLightData : Behaviour
    {
        public bool affectsVolumetric = true;
        public float range = 10f;
        public LightUnit lightUnit = LightUnit.Lumen;
        public float intensity = 1f;

        public void SetIntensity(float value, LightUnit unit)
        {
            // Only stores the value and unit. HDRP also converts the value and applies it to the
            // Light's intensity, which this stub leaves untouched.
            intensity = value;
            lightUnit = unit;
        }
    }
}

namespace TMPro
{
    using UnityEngine;

    /// <summary>A UI text; ForceMeshUpdate lays it out as 10 units a character and 20 a line.</summary>
    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text = "";
        public Bounds textBounds;
        public Bounds bounds;

        public void ForceMeshUpdate()
        {
            string[] lines = string.IsNullOrEmpty(text) ? new string[0] : text.TrimEnd('\n', '\r').Split('\n');
            float width = lines.Length == 0 ? 0f : lines.Max(l => l.TrimEnd('\r').Length) * 10f;
            textBounds = bounds = new Bounds(Vector3.zero, new Vector3(width, lines.Length * 20f, 0f));
        }
    }
}
