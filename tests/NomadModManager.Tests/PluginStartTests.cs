/*
 * Checks the plugin's startup against a fresh temporary game folder. The test points BepInEx at
 * that folder, adds the plugin component, and reads back the config file and LogOutput.log. It
 * confirms each setting's default, the BepInEx type, default and description headers, and the
 * loaded message.
 */
using System;
using System.IO;
using BepInEx;
using NomadModManager;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NomadModManager.Tests
{
    public class PluginStartTests
    {
        [Fact]
        public void AwakeBindsTheSettingsAndSaysItLoaded()
        {
            string game = Path.Combine(Path.GetTempPath(), "nmm-start-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(game, "BepInEx", "plugins"));
            // Setting the executable path first makes BepInEx place its config and log under this
            // folder, which is where the plugin writes them.
            Paths.SetExecutablePath(Path.Combine(game, "NomadDrive.exe"));

            // Adding the component runs Awake at once, so the files below already exist.
            new GameObject("BepInEx_Manager").AddComponent<ModManagerPlugin>();

            string cfg = File.ReadAllText(Path.Combine(game, "BepInEx", "config", "talvotra.nomadmodmanager.cfg"));
            foreach (string key in new[] { "StartNewModsAutomatically = true", "MenuScale = 1", "Hotkey = None", "HoldViewToOpen = false",
                                           "Language = Game", "EndGameAfterQuit = true", "Website = https://mods-community.example/" })
                Assert.Contains(key, cfg);
            Assert.Contains("[General]", cfg);
            Assert.Contains("# Setting type: Boolean", cfg);
            Assert.Contains("# Default value: None", cfg);
            Assert.Contains("## Optional key that opens the Mods menu anywhere", cfg);
            Assert.Contains("Nomad Mod Manager loaded", File.ReadAllText(Path.Combine(game, "BepInEx", "LogOutput.log")));
            Directory.Delete(game, true);
        }
    }
}
