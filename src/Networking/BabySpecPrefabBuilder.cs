/*
 * Builds the manager and avatar network prefabs in code, places them under a hidden holder that
 * survives scene loads, and gives each a fixed network id through reflection. Both prefabs are
 * registered with NetworkManager once. RegisterNetworkPrefabs needs NetworkManager.Singleton to
 * exist and must run before either prefab is spawned; ResetRegistrationFlag allows re-registration
 * of the same built objects. It also finds an enemy prefab with CaveDwellerAI, first in the
 * levels' enemy lists and then in the quick menu's test level, and copies its physics prop Item
 * into a non-scrap two-handed item. If no prop Item is found, it builds the item from scratch.
 */
using BabySpec.Avatar;
using Unity.Netcode;
using UnityEngine;

namespace BabySpec.Networking
{
    public static class BabySpecPrefabBuilder
    {
        /// <summary>
        /// Set only after both prefabs are added, so an exception leaves it false and the next call
        /// tries again.
        /// </summary>
        private static bool _prefabsRegistered;
        /// <summary>
        /// The holder stays inactive, so the prefab children under it are not active in the
        /// hierarchy and their components do not run until a root copy is instantiated.
        /// </summary>
        private static GameObject? _prefabHolder;

        /// <summary>
        /// Fixed values give every peer that builds these prefabs the same id, because Netcode
        /// matches prefabs between peers by this hash; the two values must stay distinct.
        /// </summary>
        private const uint ManagerPrefabHash = 3031916225u;
        private const uint AvatarPrefabHash = 3031916226u;

        public static GameObject NetworkManagerPrefab { get; private set; } = null!;
        public static GameObject AvatarPrefab { get; private set; } = null!;

        public static CaveDwellerAI? CachedManeaterTemplate { get; private set; }
        public static Item? CachedBabyItemTemplate { get; private set; }

        private static Transform GetOrCreatePrefabHolder()
        {
            if (_prefabHolder == null)
            {
                _prefabHolder = new GameObject("BabySpecPrefabHolder");
                _prefabHolder.SetActive(false);
                // DontDestroyOnLoad keeps the holder, and with it the prefabs, alive across scene
                // loads.
                Object.DontDestroyOnLoad(_prefabHolder);
            }
            return _prefabHolder.transform;
        }

        public static void RegisterNetworkPrefabs()
        {
            if (_prefabsRegistered) return;
            // Without a singleton this returns without doing anything, so the caller must call
            // again once one exists.
            if (NetworkManager.Singleton == null) return;

            try
            {
                // The prefabs are built only once; after a flag reset the same objects are added
                // again.
                if (NetworkManagerPrefab == null)
                    NetworkManagerPrefab = CreateManagerPrefab();
                if (AvatarPrefab == null)
                    AvatarPrefab = CreateAvatarPrefab();

                NetworkManager.Singleton.AddNetworkPrefab(NetworkManagerPrefab);
                NetworkManager.Singleton.AddNetworkPrefab(AvatarPrefab);

                _prefabsRegistered = true;
                Plugin.Log.LogInfo("Registered BabySpec runtime network prefabs.");
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"Failed to register BabySpec network prefabs: {ex}");
            }
        }

        public static void ResetRegistrationFlag()
        {
            _prefabsRegistered = false;
        }

        private static GameObject CreateManagerPrefab()
        {
            var go = new GameObject("BabySpecNetworkManager");
            var parent = GetOrCreatePrefabHolder();
            // Passing false keeps the new object's local transform at its defaults under the
            // holder.
            go.transform.SetParent(parent, false);
            go.SetActive(true);

            var netObj = go.AddComponent<NetworkObject>();
            SetGlobalObjectIdHash(netObj, ManagerPrefabHash);

            go.AddComponent<BabySpecNetworkManager>();
            return go;
        }

        private static GameObject CreateAvatarPrefab()
        {
            var go = new GameObject("BabySpecAvatar");
            var parent = GetOrCreatePrefabHolder();
            go.transform.SetParent(parent, false);
            go.SetActive(true);
            go.layer = 6;
            go.tag = "PhysicsProp";

            var netObj = go.AddComponent<NetworkObject>();
            SetGlobalObjectIdHash(netObj, AvatarPrefabHash);

            var cc = go.AddComponent<CharacterController>();
            // With height 0.55 and center y 0.28, the capsule spans about 0.005 to 0.555 above the
            // pivot, sitting just above the ground.
            cc.radius = 0.22f;
            cc.height = 0.55f;
            cc.center = new Vector3(0f, 0.28f, 0f);
            cc.stepOffset = 0.35f;
            cc.slopeLimit = 50f;
            cc.minMoveDistance = 0.001f;

            // This trigger box is the only entry in propColliders below, so it is the collider
            // used for grabbing.
            var body = go.AddComponent<BoxCollider>();
            body.isTrigger = true;
            body.center = new Vector3(0f, 0.30f, 0f);
            body.size = new Vector3(0.55f, 0.55f, 0.65f);

            // The hurtbox is a separate child on its own layer; its capsule, with center 0.32 and
            // height 0.65, spans about -0.005 to 0.645.
            var hurtGo = new GameObject("BabySpecHurtbox");
            hurtGo.transform.SetParent(go.transform, false);
            hurtGo.layer = 19;
            hurtGo.tag = "Untagged";
            var cap = hurtGo.AddComponent<CapsuleCollider>();
            cap.isTrigger = true;
            cap.radius = 0.28f;
            cap.height = 0.65f;
            cap.center = new Vector3(0f, 0.32f, 0f);
            hurtGo.AddComponent<BabySpecHurtbox>();

            // The scan node is placed 0.4 above the pivot; with line of sight required, it is
            // picked up between 1 and 13 units away.
            var scanGo = new GameObject("BabySpecScanNode");
            scanGo.transform.SetParent(go.transform, false);
            scanGo.transform.localPosition = new Vector3(0f, 0.4f, 0f);
            scanGo.layer = 22;

            var scanCollider = scanGo.AddComponent<BoxCollider>();
            scanCollider.isTrigger = true;
            scanCollider.size = new Vector3(0.5f, 0.5f, 0.5f);

            var scanProps = scanGo.AddComponent<ScanNodeProperties>();
            scanProps.maxRange = 13;
            scanProps.minRange = 1;
            scanProps.requiresLineOfSight = true;
            scanProps.headerText = "Baby Maneater";
            scanProps.subText = "";
            scanProps.scrapValue = 0;
            scanProps.creatureScanID = -1;
            scanProps.nodeType = 0;
            
            var grab = go.AddComponent<BabySpecGrabbable>();
            grab.grabbable = true;
            // Players can pick the avatar up, but enemies cannot.
            grab.grabbableToEnemies = false;
            grab.propColliders = new Collider[] { body };

            go.AddComponent<BabySpecAvatar>();
            return go;
        }

        private static void SetGlobalObjectIdHash(NetworkObject netObj, uint hash)
        {
            var t = typeof(NetworkObject);
            // Reflection is used because this field is not publicly writable; the null-conditional
            // skips a field name that the type lacks.
            t.GetField("GlobalObjectIdHash", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)?.SetValue(netObj, hash);
            t.GetField("PrefabGlobalObjectIdHash", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)?.SetValue(netObj, hash);
        }

        public static bool EnsureManeaterTemplateCached()
        {
            // Returns immediately only when both templates are cached; otherwise the search runs
            // again.
            if (CachedManeaterTemplate != null && CachedBabyItemTemplate != null) return true;

            CaveDwellerAI? realBaby = null;

            if (StartOfRound.Instance != null && StartOfRound.Instance.levels != null)
            {
                // The first CaveDwellerAI found wins: the inner break stops the enemy loop and the
                // outer check stops the level loop.
                foreach (var level in StartOfRound.Instance.levels)
                {
                    if (level?.Enemies == null) continue;
                    foreach (var spawnable in level.Enemies)
                    {
                        if (spawnable?.enemyType?.enemyPrefab == null) continue;
                        var ai = spawnable.enemyType.enemyPrefab.GetComponent<CaveDwellerAI>();
                        if (ai != null)
                        {
                            realBaby = ai;
                            break;
                        }
                    }
                    if (realBaby != null) break;
                }
            }

            if (realBaby == null)
            {
                // FindObjectOfType only returns loaded, active objects, so this fallback fails
                // when no quick menu is present.
                var menu = Object.FindObjectOfType<QuickMenuManager>();
                if (menu?.testAllEnemiesLevel?.Enemies != null)
                {
                    foreach (var spawnable in menu.testAllEnemiesLevel.Enemies)
                    {
                        if (spawnable?.enemyType?.enemyPrefab == null) continue;
                        var ai = spawnable.enemyType.enemyPrefab.GetComponent<CaveDwellerAI>();
                        if (ai != null)
                        {
                            realBaby = ai;
                            break;
                        }
                    }
                }
            }

            // Both caches stay null here, so a later call searches again.
            if (realBaby == null)
            {
                Plugin.Log.LogError("Could not locate vanilla CaveDwellerAI prefab in any SelectableLevel!");
                return false;
            }

            CachedManeaterTemplate = realBaby;

            // Passing true includes inactive children in the search.
            var prop = realBaby.GetComponentInChildren<CaveDwellerPhysicsProp>(true);
            if (prop != null && prop.itemProperties != null)
            {
                // Instantiate makes a separate Item asset, so these edits do not change the Item
                // on the prop itself.
                CachedBabyItemTemplate = Object.Instantiate(prop.itemProperties);
                CachedBabyItemTemplate.name = "BabySpecManeaterItem";
                CachedBabyItemTemplate.isScrap = false;
                CachedBabyItemTemplate.creditsWorth = 0;
                CachedBabyItemTemplate.minValue = 0;
                CachedBabyItemTemplate.maxValue = 0;
                CachedBabyItemTemplate.canBeGrabbedBeforeGameStart = true;
                CachedBabyItemTemplate.twoHanded = true;
                CachedBabyItemTemplate.twoHandedAnimation = true;
                CachedBabyItemTemplate.holdButtonUse = true;
                CachedBabyItemTemplate.weight = 1.05f;
                CachedBabyItemTemplate.itemName = "Baby Maneater";
                CachedBabyItemTemplate.toolTips = new string[]
                {
                    "Rock baby : [LMB]",
                    "Drop : [G]"
                };
            }
            else
            {
                // The fallback has no template to copy hold offsets from, so it sets them
                // explicitly.
                CachedBabyItemTemplate = ScriptableObject.CreateInstance<Item>();
                CachedBabyItemTemplate.name = "BabySpecManeaterItem";
                CachedBabyItemTemplate.itemName = "Baby Maneater";
                CachedBabyItemTemplate.twoHanded = true;
                CachedBabyItemTemplate.twoHandedAnimation = true;
                CachedBabyItemTemplate.holdButtonUse = true;
                CachedBabyItemTemplate.canBeGrabbedBeforeGameStart = true;
                CachedBabyItemTemplate.weight = 1.05f;
                CachedBabyItemTemplate.positionOffset = new Vector3(0.05f, -0.15f, 0.25f);
                CachedBabyItemTemplate.rotationOffset = new Vector3(0f, 180f, 0f);
                CachedBabyItemTemplate.toolTips = new string[]
                {
                    "Rock baby : [LMB]",
                    "Drop : [G]"
                };
            }

            Plugin.Log.LogInfo("Cached vanilla CaveDwellerAI baby visual & item templates.");
            return true;
        }
    }
}
