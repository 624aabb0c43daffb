// Stand-in for the mod loader's Harmony extension UnpatchSelf, which Lib.Harmony does not have.
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // Removes what this ID patched in this game only: every player's game shares the one
        // Harmony, and each has the same plug-in ID, so UnpatchAll(Id) would unpatch them all.
        public static void UnpatchSelf(this Harmony harmony)
        {
            AssemblyLoadContext game = AssemblyLoadContext.GetLoadContext(typeof(HarmonyExtensions).Assembly);
            foreach (MethodBase method in Harmony.GetAllPatchedMethods().ToList())
            {
                if (AssemblyLoadContext.GetLoadContext(method.DeclaringType.Assembly) == game)
                {
                    harmony.Unpatch(method, HarmonyPatchType.All, harmony.Id);
                }
            }
        }
    }
}
