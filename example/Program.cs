// The host's part of starting the mod, and no more: as BepInEx does when H3VR starts, a manager
// GameObject is made and the plug-in is added to it (the engine stand-in sends it Awake); then what
// the plug-in registered with OtherLoader is printed.
using System;
using GarlaTro.NorraTro;
using UnityEngine;

var manager = new GameObject("BepInEx_Manager");
manager.AddComponent<NorraTroPlugin>();

foreach (OtherLoader.DirectLoad load in OtherLoader.OtherLoader.DirectLoads)
{
    Console.WriteLine("Registered " + load.Guid + " from " + load.FolderPath);
    Console.WriteLine("  dependency: " + load.Dependancy + ", load first: " + load.LoadFirst + ", load any: " + load.LoadAny + ", load last: " + load.LoadLast);
}
