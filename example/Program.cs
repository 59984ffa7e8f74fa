// The host's part: the loader starts the mod, then a game session wakes and runs a few frames.
// The mod's log shows on the console.
using AdvancedBackpacks;
using UnityEngine;

internal static class Program
{
    private static void Main()
    {
        new GameObject("BepInEx_Manager").AddComponent<AdvancedBackpacksPlugin>();
        Session.Start();
        Engine.RunFrames(5, 0.1f);
    }
}
