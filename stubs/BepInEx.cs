// Stand-in for the BepInEx plug-in loader: the plug-in attribute, the plug-in base class with its logger, and the loading of a marked class.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        }

        protected ManualLogSource Logger { get; }
    }

    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            System.Console.WriteLine("[Info   :" + sourceName + "] " + data);
        }
    }

    public static class Chainloader
    {
        /// <summary>
        /// Finds the class marked [BepInPlugin] in the assembly and adds it to a new GameObject, so its Awake runs.
        /// </summary>
        public static BaseUnityPlugin LoadPlugin(Assembly assembly)
        {
            Type type = assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);

            return (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(type);
        }
    }
}
