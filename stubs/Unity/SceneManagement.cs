/*
 * Stand-in for UnityEngine.SceneManagement: the scene events that the plug-in listens to. The
 * stand-in game's match scene raises them when a match is loaded or left.
 */
using System;

namespace UnityEngine.SceneManagement;

public struct Scene
{
}

public enum LoadSceneMode
{
    Single,
    Additive,
}

public static class SceneManager
{
    public static event Action<Scene, LoadSceneMode>? sceneLoaded;
    public static event Action<Scene>? sceneUnloaded;

    internal static void RaiseLoaded(Scene scene) => sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
    internal static void RaiseUnloaded(Scene scene) => sceneUnloaded?.Invoke(scene);
}
