/*
 * Checks that adding NorraTroPlugin to a new GameObject registers one OtherLoader direct load
 * carrying the plugin's GUID, its assembly's folder and a load-first entry.
 */
using System.IO;
using System.Linq;
using GarlaTro.NorraTro;
using UnityEngine;
using Xunit;

namespace NorraTro.Tests
{
    public class PluginTests : World
    {
        [Fact]
        public void AddingThePluginRegistersItsFolderWithOtherLoader()
        {
            // Emptied first so Assert.Single sees only the load registered here.
            OtherLoader.OtherLoader.DirectLoads.Clear();

            new GameObject("BepInEx_Manager").AddComponent<NorraTroPlugin>();

            OtherLoader.DirectLoad load = Assert.Single(OtherLoader.OtherLoader.DirectLoads);
            Assert.Equal("GarlaTro.NorraTro", load.Guid);
            Assert.Equal(Path.GetDirectoryName(typeof(NorraTroPlugin).Assembly.Location), load.FolderPath);
            Assert.Equal("ash", load.LoadFirst);
        }
    }
}
