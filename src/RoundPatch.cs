using HarmonyLib;

namespace BurrowWolf
{
    // Each round: the round's object gets the wolf director and the network handler is registered.
    [HarmonyPatch(typeof(StartOfRound), "Start")]
    internal static class RoundPatch
    {
        [HarmonyPostfix]
        private static void Postfix(StartOfRound __instance)
        {
            if (__instance.GetComponent<WolfDirector>() == null) __instance.gameObject.AddComponent<WolfDirector>();
            WolfNet.Register();
        }
    }
}
