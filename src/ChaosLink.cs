/*
 * The fields through which another plug-in asks for more of him: Active forces a spawn each level,
 * and Multiplier shortens the delay and sets how many come. Nothing in this plug-in sets them.
 */
namespace YeahOkay
{
    public static class ChaosLink
    {
        public static bool Active;
        public static float Multiplier = 1f;
    }
}
