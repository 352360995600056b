// Stand-in for BepInEx, the mod loader that hosts the plug-in in H3VR; it is not the loader. It holds
// only what the plug-in calls: the plug-in base class, its logger and the plug-in attributes.
using System;
using UnityEngine;

namespace BepInEx
{
    /// <summary>Base of a BepInEx plug-in: a MonoBehaviour whose Logger is named after its [BepInPlugin] name.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new Logging.ManualLogSource(info != null ? info.Name : GetType().Name);
        }

        protected Logging.ManualLogSource Logger { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; private set; }
        public string Name { get; private set; }
        public string Version { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
        {
            this.DependencyGUID = DependencyGUID;
            this.MinimumDependencyVersion = MinimumDependencyVersion;
        }

        public string DependencyGUID { get; private set; }
        public string MinimumDependencyVersion { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName)
        {
            this.ProcessName = ProcessName;
        }

        public string ProcessName { get; private set; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>A named log source; each call prints one line with the source's name.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; private set; }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        private void Log(string level, object data)
        {
            Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data);
        }
    }
}
