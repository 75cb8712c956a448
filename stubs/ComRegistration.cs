// Stand-in for Windows' registration of Excel and its table of running objects, which Mono
// lacks: Marshal.GetTypeFromCLSID and Marshal.GetActiveObject are patched through Harmony to
// hand out the Excel stand-in.
using HarmonyLib;
using Microsoft.Office.Interop.Excel;
using System;
using System.Runtime.InteropServices;

namespace Stubs
{
	public static class ComRegistration
	{
		private const string HarmonyId = "stubs.com-registration";
		private static readonly Guid CLSID_Excel = new Guid("00024500-0000-0000-C000-000000000046");

		/// <summary>
		/// The Excel that runs, which GetActiveObject hands back; null while none does.
		/// </summary>
		public static Application RunningExcel { get; set; }

		/// <summary>
		/// Registers Excel, as if it were installed. Later calls change nothing.
		/// </summary>
		public static void Register()
		{
			if (Harmony.HasAnyPatches(HarmonyId)) return;
			var harmony = new Harmony(HarmonyId);
			harmony.Patch(AccessTools.Method(typeof(Marshal), nameof(Marshal.GetTypeFromCLSID)), new HarmonyMethod(typeof(ComRegistration), nameof(GetTypeFromCLSID)));
			harmony.Patch(AccessTools.Method(typeof(Marshal), nameof(Marshal.GetActiveObject)), new HarmonyMethod(typeof(ComRegistration), nameof(GetActiveObject)));
		}

		private static bool GetTypeFromCLSID(Guid __0, ref Type __result)
		{
			if (__0 != CLSID_Excel) return true;
			__result = typeof(Application);
			return false;
		}

		private static bool GetActiveObject(string __0, ref object __result)
		{
			if (__0 != "Excel.Application") return true;
			__result = RunningExcel ?? throw new COMException("Operation unavailable", unchecked((int)0x800401E3));
			return false;
		}
	}
}
