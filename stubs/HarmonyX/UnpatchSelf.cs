// Stand-in for HarmonyX's Harmony.UnpatchSelf(), handing on to Lib.Harmony's UnpatchAll(Id).
namespace HarmonyLib
{
	public static class HarmonyXExtensions
	{
		public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
	}
}
