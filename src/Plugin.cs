/*
 * Serves as the BepInEx entry point: Awake loads the config, and when the mod is enabled it
 * prepares the netcode RPC handlers, registers the items and the network handler prefab, applies
 * every Harmony patch in the assembly and starts the scene binder. The logger and config are
 * published as static properties so the rest of the mod can reach them, and Debug writes only when
 * verbose logging is on.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace TheDrill
{
    /// <summary>
    /// BepInEx loads this plugin only when LethalLib is present, because of the hard dependency
    /// below.
    /// </summary>
    [BepInPlugin("DalvaTro.TheDrill", "TheDrill", "0.1.10")]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }
        internal static DrillConfig Cfg { get; private set; }

        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // The config is created before the EnableMod check, so every setting is bound even
            // when the mod then does nothing.
            Cfg = new DrillConfig(Config);

            if (!Cfg.EnableMod.Value)
            {
                Log.LogWarning("TheDrill is disabled in config (General.EnableMod = false). Nothing was loaded.");
                // Returning here skips patching and registration entirely, and _harmony stays
                // null.
                return;
            }

            // Must run before any NetworkObject exists.
            InitializeNetcodePatcherRpcs();

            Items.DrillItems.CreateAndRegister();
            Networking.DrillNetworkHandler.CreatePrefab();

            _harmony = new Harmony("DalvaTro.TheDrill");
            _harmony.PatchAll(Assembly.GetExecutingAssembly());

            Drill.DrillSceneBinder.Initialize();

            Log.LogInfo("TheDrill 0.1.10 loaded.");
        }

        /// <summary>
        /// Runs every method of this assembly marked RuntimeInitializeOnLoadMethod, which registers
        /// the RPC handlers of the network behaviours.
        /// </summary>
        private static void InitializeNetcodePatcherRpcs()
        {
            // Walks every type in this assembly, looking at static and instance non-public
            // methods. Each method with the attribute is invoked with no target and no arguments,
            // and a failure is logged for that method without stopping the scan.
            foreach (Type type in Assembly.GetExecutingAssembly().GetTypes())
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (method.GetCustomAttributes(typeof(UnityEngine.RuntimeInitializeOnLoadMethodAttribute), false).Length == 0)
                        continue;
                    try { method.Invoke(null, null); }
                    catch (Exception e) { Log.LogError($"Netcode init failed for {type.FullName}.{method.Name}: {e}"); }
                }
            }
        }

        /// <summary>
        /// Does nothing until Cfg exists and DebugLogging is true, so it is safe to call before
        /// Awake has built the config.
        /// </summary>
        internal static void Debug(string message)
        {
            if (Cfg != null && Cfg.DebugLogging.Value)
                Log.LogInfo("[debug] " + message);
        }
    }
}
