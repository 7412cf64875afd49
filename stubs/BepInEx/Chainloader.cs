// Stand-in for the plug-in loader (BepInEx.Bootstrap): Chainloader.LoadPlugin, which loads plug-ins the way the loader does - one GameObject each, the plug-in added to it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        public static List<BaseUnityPlugin> LoadPlugin(string assemblyPath) => LoadPlugin(Assembly.LoadFrom(assemblyPath));

        // Every concrete BaseUnityPlugin carrying BepInPlugin gets a GameObject named by its GUID; AddComponent runs its Awake.
        public static List<BaseUnityPlugin> LoadPlugin(Assembly assembly)
        {
            var plugins = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes().Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
            {
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null) continue;
                log.LogInfo("Loading [" + info.Name + " " + info.Version + "]");
                var host = new GameObject(info.GUID);
                UnityEngine.Object.DontDestroyOnLoad(host);
                plugins.Add((BaseUnityPlugin)host.AddComponent(type));
            }
            return plugins;
        }
    }
}
