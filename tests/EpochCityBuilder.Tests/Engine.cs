using System;
using System.IO;
using EpochCityBuilder.Bootstrap;
using UnityEngine;
using Xunit;

// The engine stand-in's state is global, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EpochCityBuilder.Tests
{
    /// <summary>Boots the engine stand-in with saves and preferences in a fresh folder.</summary>
    static class Engine
    {
        public static void Boot(string scene)
        {
            // Loaded before the boot, as the player loads the game's assemblies.
            _ = typeof(SceneBootstrap).Assembly;
            EngineHost.PersistentDataPath = Path.Combine(Path.GetTempPath(), "ecb-tests-" + Guid.NewGuid().ToString("N"));
            EngineHost.Boot(scene);
        }

        public static void Run(float seconds, float frame = 1f / 60f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += frame)
                EngineHost.Step(frame);
        }

        /// <summary>The shown text of the named label, button or field.</summary>
        public static string Text(string name) => EngineHost.Shown().Find(e => e.name == name).text;
    }
}
