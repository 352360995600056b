// Stand-in for HarmonyX's Harmony.CreateAndPatchAll, which BepInEx ships. NuGet serves Lib.Harmony,
// which does the patching but has no such call, so this one hands on to it.
extern alias LibHarmony;
using System.Reflection;

namespace HarmonyLib
{
    public class Harmony
    {
        /// <summary>Applies every Harmony patch class in the assembly under the given id.</summary>
        public static LibHarmony::HarmonyLib.Harmony CreateAndPatchAll(Assembly assembly, string harmonyInstanceId)
        {
            // A null id throws here; HarmonyX would make one.
            var harmony = new LibHarmony::HarmonyLib.Harmony(harmonyInstanceId);
            harmony.PatchAll(assembly);
            return harmony;
        }
    }
}
