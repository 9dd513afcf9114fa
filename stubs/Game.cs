// Stand-in for the game's own classes (Assembly-CSharp) that the plugin uses: its service lookup,
// its map-bundle loading, and its items, characters and players.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class GameHandler
{
    private static readonly Dictionary<Type, object> Services = new Dictionary<Type, object>();

    /// <summary>The game's one service of that type.</summary>
    public static T GetService<T>() where T : class, new()
    {
        if (!Services.TryGetValue(typeof(T), out object service))
            Services[typeof(T)] = service = new T();
        return (T)service;
    }
}

public class MapBundleService
{
    /// <summary>The installed map bundles; the host's part installs them.</summary>
    public readonly List<MapBundleData> Installed = new List<MapBundleData>();

    /// <summary>Starts loading the installed bundle nearest to the index; null when none is installed.</summary>
    public MapBundleData LoadBundlesNearestIndex(int index, bool flag)
    {
        MapBundleData nearest = Installed.OrderBy(b => Math.Abs(b.Index - index)).FirstOrDefault();
        nearest?.Load();
        return nearest;
    }

    public class MapBundleData
    {
        public readonly int Index;
        private readonly string[] scenePaths;
        private AssetBundle m_assetBundle;
        public bool Loading;

        /// <summary>A bundle with null scene paths is broken: it loads to no AssetBundle.</summary>
        public MapBundleData(int index, params string[] scenePaths)
        {
            Index = index;
            this.scenePaths = scenePaths;
        }

        internal void Load()
        {
            if (Loading || m_assetBundle != null)
                return;
            Loading = true;
            PlayerLoop.Start(null, LoadOverFrames());
        }

        private IEnumerator LoadOverFrames()
        {
            for (int frame = 0; frame < 3; frame++)
                yield return null;
            if (scenePaths != null)
                m_assetBundle = new AssetBundle(scenePaths);
            Loading = false;
        }
    }
}

public enum ItemState
{
    Ground,
    Held,
}

public class Item : MonoBehaviour
{
    public ItemState itemState;
    public Character holderCharacter;
    public Character wearerCharacter;
}

public class Character : MonoBehaviour
{
}

public class Player : MonoBehaviour
{
}
