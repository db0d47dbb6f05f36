/*
 * Pulls cosmetic prefabs out of an optional plugin at runtime and attaches them to a baby model's
 * bones. EnsureInitialized runs its lookup once per process. It first reads static GameObject
 * fields from the plugin's type by reflection, then fills any gaps from an AssetBundle held on the
 * plugin instance. IsAvailable and ApplySkin both call it, so no separate setup call is required.
 * RollWeightedSkin picks a skin from the configured weights, and ApplySkin turns that skin into
 * instantiated children of head or foot bones, each placed by a fixed CosmeticTransformData
 * offset.
 */
using BepInEx.Bootstrap;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

using Random = System.Random;

namespace BabySpec.Avatar
{
    /// <summary>
    /// Compatibility bridge that borrows cosmetic prefabs from the Baby Maneater mod.
    /// Exposes extra skins and transform data used to attach the cosmetics.
    /// </summary>
    public static class BabyManeaterCosmeticsBridge
    {
        /// <summary>
        /// Key looked up in the chainloader's loaded-plugin table; if it is not found, every
        /// cosmetic is unavailable.
        /// </summary>
        private const string BabyManeaterGuid = "DarthLilo.BabyManeater";

        /// <summary>
        /// Set once the lookup has been attempted, whether it succeeded or not, so later calls
        /// never retry.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// True when at least one of the four checked prefabs was obtained; see the check after
        /// loading.
        /// </summary>
        private static bool _assetsAvailable;

        /// <summary>
        /// Prefabs borrowed from the other plugin; they serve only as templates for Instantiate and
        /// are never parented or modified here.
        /// </summary>
        private static GameObject _propellerHat;
        private static GameObject _babyCandy;
        private static GameObject _mustache;
        private static GameObject _monocle;
        private static GameObject _leftHorn;
        private static GameObject _rightHorn;
        private static GameObject _pacifier;

        public static bool IsAvailable
        {
            get
            {
                // Lazy initialization here means callers can query availability before anything
                // else has touched the bridge.
                EnsureInitialized();
                return _assetsAvailable;
            }
        }

        public static void EnsureInitialized()
        {
            if (_initialized)
                return;

            // Marked before the work, so a missing plugin or a thrown exception still counts as
            // initialized.
            _initialized = true;

            // A registered entry whose Instance is still null is treated the same as an absent
            // plugin.
            if (!Chainloader.PluginInfos.TryGetValue(BabyManeaterGuid, out PluginInfo info) || info?.Instance == null)
            {
                _assetsAvailable = false;
                Plugin.Log.LogInfo("Optional dependency 'DarthLilo.BabyManeater' not installed; Baby Maneater cosmetics disabled.");
                return;
            }

            try
            {
                Type babyManeaterPluginType = info.Instance.GetType();

                // Each prefab is read from a static field of that name, public or not; a missing
                // field or a non-GameObject value leaves the slot null instead of throwing.
                _propellerHat = babyManeaterPluginType.GetField("PropellerHat", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) as GameObject;
                _babyCandy = babyManeaterPluginType.GetField("BabyCandy", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) as GameObject;
                _mustache = babyManeaterPluginType.GetField("Mustache", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) as GameObject;
                _monocle = babyManeaterPluginType.GetField("Monocle", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) as GameObject;
                _leftHorn = babyManeaterPluginType.GetField("LeftHorn", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) as GameObject;
                _rightHorn = babyManeaterPluginType.GetField("RightHorn", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) as GameObject;
                _pacifier = babyManeaterPluginType.GetField("Pacifier", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) as GameObject;

                // If static prefabs were not populated, try to read the asset bundle directly.
                if (_propellerHat == null || _babyCandy == null || _mustache == null || _monocle == null || _leftHorn == null || _rightHorn == null || _pacifier == null)
                {
                    // The bundle is an instance field, so it is read from info.Instance rather
                    // than with a null target.
                    AssetBundle bundle =
                        babyManeaterPluginType.GetField("LiloBabyManeaterBundle", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(info.Instance) as AssetBundle;

                    if (bundle != null)
                    {
                        // Only slots that are still empty are loaded, so prefabs found through the
                        // static fields take priority over bundle copies; the horn asset names
                        // differ from the field names (HornLeft versus LeftHorn).
                        if (_propellerHat == null) _propellerHat = bundle.LoadAsset<GameObject>("Assets/BabyManeater/Prefabs/PropellerHat.prefab");
                        if (_babyCandy == null) _babyCandy = bundle.LoadAsset<GameObject>("Assets/BabyManeater/Prefabs/BabyCandy.prefab");
                        if (_mustache == null) _mustache = bundle.LoadAsset<GameObject>("Assets/BabyManeater/Prefabs/Mustache.prefab");
                        if (_monocle == null) _monocle = bundle.LoadAsset<GameObject>("Assets/BabyManeater/Prefabs/Monocle.prefab");
                        if (_leftHorn == null) _leftHorn = bundle.LoadAsset<GameObject>("Assets/BabyManeater/Prefabs/HornLeft.prefab");
                        if (_rightHorn == null) _rightHorn = bundle.LoadAsset<GameObject>("Assets/BabyManeater/Prefabs/HornRight.prefab");
                        if (_pacifier == null) _pacifier = bundle.LoadAsset<GameObject>("Assets/BabyManeater/Prefabs/Pacifier.prefab");
                    }
                }

                // Only the propeller hat, mustache, left horn and pacifier are checked, so
                // availability can be true while the candy, monocle or right horn is missing;
                // ApplySkin then quietly skips whichever prefab is null.
                _assetsAvailable = _propellerHat != null || _mustache != null || _leftHorn != null || _pacifier != null;

                if (_assetsAvailable)
                    Plugin.Log.LogInfo("Detected optional dependency 'DarthLilo.BabyManeater': Baby Maneater cosmetics enabled.");
                else
                    Plugin.Log.LogWarning("Detected 'DarthLilo.BabyManeater', but cosmetic prefabs could not be loaded; Baby Maneater cosmetics disabled.");
            }
            catch (Exception ex)
            {
                // A failure in reflection or bundle loading disables the feature rather than
                // propagating; prefabs already assigned stay in their fields but go unused because
                // ApplySkin checks this flag first.
                _assetsAvailable = false;
                Plugin.Log.LogWarning($"Failed to load cosmetics from optional dependency 'DarthLilo.BabyManeater': {ex.Message}");
            }
        }

        /// <summary>
        /// Picks a skin by a weighted roll over the four configured weights, with negatives counted
        /// as zero. With the defaults 10, 5, 4 and 5 the total is 24, so rolls 0 to 9 give Silly,
        /// 10 to 14 Fancy, 15 to 18 Evil and 19 to 23 Pacifier.
        /// </summary>
        public static BabySkinType RollWeightedSkin()
        {
            int silly = Mathf.Max(0, Config.BabySpecConfig.BabyManeaterWeight);
            int fancy = Mathf.Max(0, Config.BabySpecConfig.FancyManeaterWeight);
            int evil = Mathf.Max(0, Config.BabySpecConfig.EvilManeaterWeight);
            int pacifier = Mathf.Max(0, Config.BabySpecConfig.PacifierManeaterWeight);
            int total = silly + fancy + evil + pacifier;

            // When every weight is zero, falls back to a uniform pick among the enum values 1
            // through 4, since the upper bound of Rng.Next is exclusive.
            if (total <= 0)
                return (BabySkinType)Rng.Next(1, 5);

            int roll = Rng.Next(total);
            if (roll < silly)
                return BabySkinType.Silly;

            // Subtracting each consumed weight shifts the roll into the next band, so a zero
            // weight gives an empty band that can never be hit.
            roll -= silly;
            if (roll < fancy)
                return BabySkinType.Fancy;

            roll -= fancy;
            if (roll < evil)
                return BabySkinType.Evil;

            // Reached only when the roll lands past the first three bands, that is, within the
            // pacifier weight.
            return BabySkinType.Pacifier;
        }

        /// <summary>
        /// Spawns the specified cosmetic as children of the given parent transform and returns the spawned GameObjects.
        /// </summary>
        public static List<GameObject> ApplySkin(Transform babyMeshContainer, BabySkinType skinType)
        {
            // Always returns a list, possibly empty, so callers can iterate without a null check;
            // it holds only the instances actually created.
            var spawned = new List<GameObject>();

            EnsureInitialized();
            // Unavailable assets, a null container or None all produce no cosmetics and no log
            // message.
            if (!_assetsAvailable || babyMeshContainer == null || skinType == BabySkinType.None)
                return spawned;

            // Transform.Find searches direct children only, so each bone is reached by walking the
            // expected hierarchy one name at a time.
            Transform animContainer = babyMeshContainer.Find("BabyAnimContainer");
            if (animContainer == null)
            {
                Plugin.Log.LogWarning("BabyAnimContainer not found under BabyMeshContainer; cannot attach cosmetics.");
                return spawned;
            }

            Transform spine1 = animContainer.Find("Spine1");
            // Spine3 is the parent for every head cosmetic; TopFoot_L is needed only for the candy
            // and may be absent.
            Transform spine3 = spine1?.Find("Spine3");
            Transform topFoot = spine1?.Find("Spine2")?.Find("TopLeg_L")?.Find("TopLeg2_L")?.Find("TopFoot_L");

            // Without the head bone nothing is spawned, not even the Silly skin's candy, which
            // would attach to the foot.
            if (spine3 == null)
            {
                Plugin.Log.LogWarning("Baby Maneater head bone (Spine1/Spine3) not found.");
                return spawned;
            }

            // Skin types not listed here fall through with no spawns and return the empty list.
            switch (skinType)
            {
                case BabySkinType.Silly:
                    SpawnCosmetic(_propellerHat, spine3, PropellerHatTransform, spawned);
                    // A missing foot bone drops the candy but keeps the propeller hat.
                    if (topFoot != null)
                        SpawnCosmetic(_babyCandy, topFoot, BabyCandyTransform, spawned);
                    break;

                case BabySkinType.Fancy:
                    SpawnCosmetic(_mustache, spine3, MustacheTransform, spawned);
                    SpawnCosmetic(_monocle, spine3, MonocleTransform, spawned);
                    break;

                case BabySkinType.Evil:
                    SpawnCosmetic(_leftHorn, spine3, HornLeftTransform, spawned);
                    SpawnCosmetic(_rightHorn, spine3, HornRightTransform, spawned);
                    break;

                case BabySkinType.Pacifier:
                    SpawnCosmetic(_pacifier, spine3, PacifierTransform, spawned);
                    break;
            }

            return spawned;
        }

        /// <summary>
        /// Instantiates one cosmetic under a bone and records it in the caller's list; a null
        /// prefab or parent silently adds nothing.
        /// </summary>
        private static void SpawnCosmetic(GameObject prefab, Transform parent, CosmeticTransformData tData, List<GameObject> spawned)
        {
            if (prefab == null || parent == null)
                return;

            // Parenting at instantiation makes the following local values relative to the bone, so
            // the cosmetic moves with the animated skeleton.
            GameObject inst = UnityEngine.Object.Instantiate(prefab, parent);
            inst.transform.localPosition = tData.LocalPosition;
            inst.transform.localEulerAngles = tData.LocalEulerAngles;
            inst.transform.localScale = tData.LocalScale;

            // Strip physics/colliders so cosmetics don't interfere with gameplay.
            Collider[] cols = inst.GetComponentsInChildren<Collider>(true);
            // Passing true to GetComponentsInChildren also catches colliders on inactive children;
            // Object.Destroy removes them at the end of the frame, not immediately.
            foreach (Collider col in cols)
                UnityEngine.Object.Destroy(col);

            // Put renderers on the default layer.
            Renderer[] renderers = inst.GetComponentsInChildren<Renderer>(true);
            // Only GameObjects that carry a Renderer are moved to layer 0; other children keep the
            // prefab's layer.
            foreach (Renderer renderer in renderers)
                renderer.gameObject.layer = 0;

            spawned.Add(inst);
        }

        // ── Transform data ──

        private readonly struct CosmeticTransformData
        {
            /// <summary>
            /// Local position, Euler rotation in degrees and local scale, applied in that order by
            /// SpawnCosmetic, all relative to the parent bone.
            /// </summary>
            public readonly Vector3 LocalPosition;
            public readonly Vector3 LocalEulerAngles;
            public readonly Vector3 LocalScale;

            public CosmeticTransformData(Vector3 pos, Vector3 rot, Vector3 scale)
            {
                LocalPosition = pos;
                LocalEulerAngles = rot;
                LocalScale = scale;
            }
        }

        /// <summary>
        /// Each value set is expressed in the space of the bone ApplySkin attaches that prefab to,
        /// so moving a prefab to a different bone applies the same numbers in that bone's space.
        /// </summary>
        private static readonly CosmeticTransformData PropellerHatTransform = new CosmeticTransformData(
            new Vector3(-0.20204306f, 0.9605204f, -0.23717636f),
            new Vector3(349.96097f, 94.9584f, 330.76498f),
            new Vector3(464.2224f, 464.2224f, 464.22232f)
        );

        private static readonly CosmeticTransformData BabyCandyTransform = new CosmeticTransformData(
            new Vector3(0.38033116f, -0.06880533f, -0.27771744f),
            new Vector3(334.44446f, 207.58443f, 205.9928f),
            new Vector3(0.25532237f, 0.25532237f, 0.0182987f)
        );

        private static readonly CosmeticTransformData MustacheTransform = new CosmeticTransformData(
            new Vector3(-0.017746676f, 0.594866f, 0.6736852f),
            new Vector3(335.64508f, 0f, 0f),
            new Vector3(14.2f, 14.2f, 14.2f)
        );

        private static readonly CosmeticTransformData MonocleTransform = new CosmeticTransformData(
            new Vector3(-0.38123283f, 0.7593062f, 0.43297106f),
            new Vector3(329.07764f, 323.111f, 13.838256f),
            new Vector3(14.43f, 14.43f, 14.43f)
        );

        private static readonly CosmeticTransformData HornLeftTransform = new CosmeticTransformData(
            new Vector3(-0.52499986f, 0.8803636f, 0.19296086f),
            new Vector3(270.01978f, 0f, 0f),
            new Vector3(20.8f, 20.8f, 20.8f)
        );

        /// <summary>
        /// Mirrors the left horn across the bone's X axis, with the opposite X offset and the same
        /// height, rotation and scale.
        /// </summary>
        private static readonly CosmeticTransformData HornRightTransform = new CosmeticTransformData(
            new Vector3(0.525f, 0.8803636f, 0.19296074f),
            new Vector3(270.01978f, 0f, 0f),
            new Vector3(20.8f, 20.8f, 20.8f)
        );

        private static readonly CosmeticTransformData PacifierTransform = new CosmeticTransformData(
            new Vector3(-0.012f, 0.543f, 0.658f),
            new Vector3(10.271351f, 0f, 0f),
            new Vector3(10f, 10f, 10f)
        );


        /// <summary>
        /// One generator shared by every roll, created when the class is first initialized.
        /// </summary>
        private static readonly Random Rng = new Random();
    }
}
