/*
 * BepInEx entry point. Awake first sets the static Instance and Log, then loads config, creates
 * the input bindings and runs RPC initialization. It then applies every Harmony patch in this
 * assembly and finally hooks the optional compatibility bridges. Patches and compat code reach
 * Log, config and Inputs through these statics, so they are assigned before anything that might
 * use them.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using BabySpec.Config;
using BabySpec.Networking;
using BabySpec.Patches;
using BabySpec.Avatar;
using BabySpec.Compat;
using HarmonyLib;
using UnityEngine;

namespace BabySpec
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.rune580.LethalCompanyInputUtils", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("coderCleric.Poltergeist", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("DarthLilo.BabyManeater", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.babyspec.plugin";
        public const string PluginName = "BabySpec";
        public const string PluginVersion = "1.0.1";

        public static Plugin Instance { get; private set; }
        public static ManualLogSource Log { get; private set; }
        private Harmony _harmony;

        public static BabySpecInputs Inputs { get; private set; }

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            BabySpecConfig.Init(Config);
            Inputs = new BabySpecInputs();

            // Runs before PatchAll, so RPC handlers are registered before any patched game code
            // can fire.
            InitializeNetcodePatcher();

            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(System.Reflection.Assembly.GetExecutingAssembly());

            // The compat layer receives the same Harmony instance, so its patches share this
            // plugin's id.
            PoltergeistCompat.Init(_harmony);
            BabyManeaterCosmeticsBridge.EnsureInitialized();

            Log.LogInfo($"{PluginName} v{PluginVersion} loaded successfully!");
        }

        /// <summary>
        /// Scans this assembly for non-public methods marked RuntimeInitializeOnLoadMethod and
        /// invokes each one with no target or arguments. This is how NetcodePatcher-generated RPC
        /// registration gets run for a plugin that Unity's own startup does not scan.
        /// </summary>
        private static void InitializeNetcodePatcher()
        {
            try
            {
                foreach (var type in System.Reflection.Assembly.GetExecutingAssembly().GetTypes())
                {
                    System.Reflection.MethodInfo[] methods;
                    try { methods = type.GetMethods(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static); }
                    catch { continue; }
                    foreach (var method in methods)
                    {
                        var attrs = method.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false);
                        if (attrs.Length > 0)
                        {
                            method.Invoke(null, null);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogError($"Failed to initialize NetcodePatcher RPCs: {e}");
            }
        }
    }
}
