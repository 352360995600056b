/*
 * BepInEx plugin entry point. On Awake it stores the plugin logger in a static field. It then
 * applies every Harmony patch in this assembly and registers the assembly's own folder with
 * OtherLoader for direct loading.
 */
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using OtherLoader;
namespace GarlaTro.NorraTro;
[BepInDependency("h3vr.otherloader", "1.3.0")]
[BepInPlugin("GarlaTro.NorraTro", "NorraTro", "1.0.9")]
[BepInProcess("h3vr.exe")]
[System.ComponentModel.Description("Built with MeatKit")]
public class NorraTroPlugin : BaseUnityPlugin {
	internal static new ManualLogSource Logger;
	private static readonly string BasePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
	public NorraTroPlugin(){}
	void Awake() {
		Logger = base.Logger;
		LoadAssets();
	}
	private void LoadAssets() {
		Harmony.CreateAndPatchAll(Assembly.GetExecutingAssembly(), "GarlaTro.NorraTro");
		OtherLoader.OtherLoader.RegisterDirectLoad(BasePath, "GarlaTro.NorraTro", "$ID/...", "ash", "$ID/...", "");
	}
}
