// Stand-ins for the two optional mods that the plug-in reaches by reflection: the ghost
// spectator mod (Poltergeist) and the cosmetics mod (DarthLilo.BabyManeater). Only the members
// the plug-in reads, doing what their callers expect; the cosmetics are blank placeholders.
using System.Collections.Generic;
using BepInEx;
using TMPro;
using UnityEngine;

namespace Poltergeist
{
    [BepInPlugin("coderCleric.Poltergeist", "Poltergeist", "1.2.2")]
    public class PoltergeistPlugin : BaseUnityPlugin
    {
        /// <summary>Puts the ghost controller on the spectate camera once the round has one.</summary>
        private void Update()
        {
            if (SpectatorCamController.instance == null && StartOfRound.Instance?.spectateCamera != null)
                StartOfRound.Instance.spectateCamera.gameObject.AddComponent<SpectatorCamController>();
        }
    }

    public static class Patches
    {
        public static bool camControllerActive;
        public static bool vanillaMode;
    }

    public class GhostHead
    {
        public bool isActive;
        public void Deactivate() => isActive = false;
    }

    /// <summary>The ghost camera: when the local player dies it turns on (lights, head) in ghost mode.</summary>
    public class SpectatorCamController : MonoBehaviour
    {
        public static SpectatorCamController instance;
        public TextMeshProUGUI controlsText;
        public Light[] lights;
        public GhostHead head = new GhostHead();
        bool _wasDead;

        private void Awake()
        {
            instance = this;
            lights = new[] { new GameObject("GhostLight0").AddComponent<Light>(), new GameObject("GhostLight1").AddComponent<Light>() };
            Transform parent = HUDManager.Instance.SpectateBoxesContainer.parent;
            var text = new GameObject("PoltergeistControls", typeof(RectTransform));
            text.transform.SetParent(parent, false);
            text.transform.localPosition = new Vector3(0f, -80f, 0f);
            controlsText = text.AddComponent<TextMeshProUGUI>();
            SetGhost(false);
        }

        private void Update()
        {
            bool dead = GameNetworkManager.Instance.localPlayerController.isPlayerDead;
            if (dead != _wasDead) SetGhost(dead);
            _wasDead = dead;
        }

        void SetGhost(bool on)
        {
            Patches.vanillaMode = !on;
            Patches.camControllerActive = on;
            foreach (Light l in lights) l.enabled = on;
            head.isActive = on;
            UpdateControlText();
        }

        /// <summary>Switches between ghost and vanilla spectating.</summary>
        public void SwitchModes(bool backwards) => SetGhost(Patches.vanillaMode);

        public void UpdateControlText()
        {
            controlsText.text = !GameNetworkManager.Instance.localPlayerController.isPlayerDead ? ""
                : Patches.vanillaMode ? "Enter Ghost Mode : [Q]" : "Exit Ghost Mode : [Q]\nToggle Light : [RMB]";
            controlsText.ForceMeshUpdate();
        }
    }
}

namespace BabyManeaterCosmetics
{
    [BepInPlugin("DarthLilo.BabyManeater", "BabyManeater", "1.0.0")]
    public class BabyManeaterPlugin : BaseUnityPlugin
    {
        public static GameObject PropellerHat, BabyCandy, Mustache, Monocle, LeftHorn, RightHorn, Pacifier;
        public AssetBundle LiloBabyManeaterBundle;

        /// <summary>Each piece is a blank placeholder with a renderer and a collider, in the bundle and in the fields.</summary>
        private void Awake()
        {
            var holder = new GameObject("BabyManeaterCosmetics");
            holder.SetActive(false);
            LiloBabyManeaterBundle = new AssetBundle();
            var pieces = new Dictionary<string, GameObject>();
            foreach (string name in new[] { "PropellerHat", "BabyCandy", "Mustache", "Monocle", "HornLeft", "HornRight", "Pacifier" })
            {
                var piece = new GameObject(name);
                piece.transform.SetParent(holder.transform, false);
                piece.AddComponent<MeshRenderer>();
                piece.AddComponent<BoxCollider>();
                piece.SetActive(true);
                pieces[name] = piece;
                LiloBabyManeaterBundle.Assets[$"Assets/BabyManeater/Prefabs/{name}.prefab"] = piece;
            }
            PropellerHat = pieces["PropellerHat"];
            BabyCandy = pieces["BabyCandy"];
            Mustache = pieces["Mustache"];
            Monocle = pieces["Monocle"];
            LeftHorn = pieces["HornLeft"];
            RightHorn = pieces["HornRight"];
            Pacifier = pieces["Pacifier"];
        }
    }
}
