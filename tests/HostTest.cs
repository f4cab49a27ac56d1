// Starts the example host's world for one test and tears it down after, so each test sees the
// plug-in loaded fresh as the loader loads it.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using HarmonyLib;
using Host;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FirstPerson.Tests
{
    /// <summary>
    /// Each test class instance gets its own temporary folder and log list, and Dispose resets the
    /// static input, UI and player state that all tests share.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format gives 32 hex digits without dashes, so concurrent folders never
        /// collide.
        /// </summary>
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "fp-tests-" + Guid.NewGuid().ToString("N"));
        protected readonly List<(LogLevel Level, string Text)> Logs = new();
        protected World World;
        protected Player Player => World.Player;
        protected Transform CameraTransform => World.Camera.transform;

        /// <summary>
        /// Log capture starts in the constructor and is removed in Dispose, so each test only sees
        /// its own messages.
        /// </summary>
        protected HostTest() => ManualLogSource.Logged += Record;

        void Record(ManualLogSource source, LogLevel level, object data) => Logs.Add((level, data.ToString()));

        // Loads the plug-in and builds the scene; config lines, if given, are in the file first.
        protected World Start(params string[] config)
        {
            Directory.CreateDirectory(Folder);
            // The config file is written before the World is built so the plug-in reads these
            // lines when it loads.
            if (config.Length > 0) File.WriteAllLines(ConfigFile, config);
            World = new World(Folder);
            return World;
        }

        protected string ConfigFile => Path.Combine(Folder, "com.quabebex.firstperson.cfg");

        protected void Run(params string[] lines)
        {
            // Each command is split on single spaces into a command word and its arguments.
            foreach (string line in lines) Program.Run(World, line.Split(' '));
        }

        /// <summary>
        /// Reads a private field by name from the owner's runtime type.
        /// </summary>
        protected static T Field<T>(object owner, string name) => (T)AccessTools.Field(owner.GetType(), name).GetValue(owner);

        protected static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.02f) =>
            Assert.True((expected - actual).magnitude <= tolerance, $"expected {expected}, was {actual}");

        public void Dispose()
        {
            // Destroying the plug-in removes its patches and restores the camera, as the load test
            // checks.
            if (World != null) UnityEngine.Object.Destroy(World.Plugin);
            EngineLoop.Unload();
            ManualLogSource.Logged -= Record;
            // Input sets and flags are static, so they are cleared here or the next test would
            // start with keys already held.
            ZInput.KeysDown.Clear(); ZInput.KeysHeld.Clear(); ZInput.ButtonsHeld.Clear();
            ZInput.MouseScroll = 0f; ZInput.MouseDelta = Vector2.zero; ZInput.GamepadActive = false;
            InventoryGui.m_visible = false;
            Player.m_localPlayer = null;
            // Deletes the folder recursively, including the config file.
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }
    }
}
