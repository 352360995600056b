// Stand-in for OtherLoader, the H3VR asset-bundle loader; it is not the loader. Loading the bundles is
// the game's work and is not rebuilt: a direct-load registration is recorded, where a caller can read
// it back, and logged.
using System.Collections.Generic;
using BepInEx.Logging;

namespace OtherLoader
{
    public class OtherLoader
    {
        /// <summary>Every registration made, in order.</summary>
        public static readonly List<DirectLoad> DirectLoads = new List<DirectLoad>();

        private static readonly ManualLogSource s_logger = new ManualLogSource("OtherLoader");

        /// <summary>Registers a plug-in folder whose asset bundles load under the given guid.</summary>
        public static void RegisterDirectLoad(string folderPath, string guid, string dependancy, string loadFirst, string loadAny, string loadLast)
        {
            DirectLoads.Add(new DirectLoad
            {
                FolderPath = folderPath,
                Guid = guid,
                Dependancy = dependancy,
                LoadFirst = loadFirst,
                LoadAny = loadAny,
                LoadLast = loadLast
            });
            s_logger.LogInfo("Direct load registered: " + guid + " from " + folderPath + " (first: " + loadFirst + ", any: " + loadAny + ", last: " + loadLast + ")");
        }
    }

    /// <summary>One RegisterDirectLoad call.</summary>
    public class DirectLoad
    {
        public string FolderPath;
        public string Guid;
        public string Dependancy;
        public string LoadFirst;
        public string LoadAny;
        public string LoadLast;
    }
}
