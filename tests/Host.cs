using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using StandIn;
using System;
using System.IO;
using Xunit;

// The plug-in loads once per run, and the tests share its static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LogCapacity.Tests
{
    internal static class Host
    {
        internal static readonly String ConfigFilePath;
        internal static readonly String LoadOutput;

        static Host()
        {
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "LogCapacityTests-" + Guid.NewGuid());
            ConfigFilePath = Path.Combine(Paths.ConfigPath, "LogCarryAmountFix.cfg");
            // A value out of range, written before the first load.
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(ConfigFilePath, "[General]\nLogCapacityAmount = 500\n");
            LoadOutput = Capture(() => BasePlugin.LoadAll(typeof(LogCapacity).Assembly));
        }

        /// <summary>
        /// A new world with the default settings, changed by the test's own, and an empty stash.
        /// </summary>
        internal static void Start(Action settings = null)
        {
            foreach (ConfigEntryBase entry in LogCapacity.configFile.Entries)
            {
                entry.BoxedValue = entry.DefaultValue;
            }
            settings?.Invoke();
            CustomComponent.stashCount = 0;
            World.Enter();
        }

        internal static void Lift(Int32 itemId, Int32 times)
        {
            for (Int32 i = 0; i < times; i++)
            {
                Assert.True(World.Lift(itemId));
            }
        }

        internal static String Capture(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }
    }
}
