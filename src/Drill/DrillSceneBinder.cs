/*
 * Watches scene loads and attaches one DrillRig to the object named by General.DrillObjectName
 * (the Company level's GiantDrill) in every scene that holds it.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TheDrill.Drill;

public static class DrillSceneBinder
{
    public static void Initialize()
    {
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        string name = Plugin.Cfg.DrillObjectName.Value;
        foreach (GameObject root in scene.GetRootGameObjects())
        {
            Transform? drill = root.name == name ? root.transform : FindDeep(root.transform, name);
            if (drill == null) continue;
            if (drill.GetComponent<DrillRig>() == null)
            {
                drill.gameObject.AddComponent<DrillRig>();
                Plugin.Log.LogInfo($"Drill bound to '{name}' in scene {scene.name}.");
            }
            return;
        }
    }

    /// <summary>Depth-first search below <paramref name="parent"/> for a transform with this name.</summary>
    public static Transform? FindDeep(Transform parent, string name)
    {
        foreach (Transform child in parent)
        {
            if (child.name == name) return child;
            Transform? found = FindDeep(child, name);
            if (found != null) return found;
        }

        return null;
    }
}
