// Stand-in for the one call of HarmonyX, BepInEx's fork of Harmony, that the plug-in uses: the real
// Lib.Harmony package does the patching.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        extension(Harmony)
        {
            public static Harmony CreateAndPatchAll(Type type, String harmonyInstanceId = null)
            {
                Harmony harmony = new Harmony(harmonyInstanceId ?? type.FullName);
                harmony.CreateClassProcessor(type).Patch();
                return harmony;
            }
        }
    }
}
