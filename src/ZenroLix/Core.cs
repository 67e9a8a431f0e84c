/*
 * Short aliases for the shared logger and the use and rotate keys, plus the pickup prompt text.
 */
using UnityEngine;
using FybCommon;

namespace ZenroLix
{
    internal static class Core
    {
        internal const string PickupLabel = "Hold Right Click";

        public static MelonLoader.MelonLogger.Instance Log => Kit.Log;
        public static KeyCode UseKey => FortifyApi.UseKey;
        public static KeyCode RotateKey => Kit.RotateKey;
    }
}
