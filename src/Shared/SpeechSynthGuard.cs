/*
 * Clamps an int field of the speech synth type, found by reflection, to the length of the float
 * buffer passed to its reader method, before that method runs. Prepare leaves the patch off when
 * the config disables it or the type's layout does not match.
 */
using System;
using System.Reflection;
using HarmonyLib;
using LateJoin.Core;

namespace LateJoin.Shared
{
    /// <summary>Before the speech synth reads samples into a buffer, clamps its sample counter to the
    /// buffer's length.</summary>
    [HarmonyPatch]
    internal static class SpeechSynthGuard
    {
        private static readonly Type? SynthType = AccessTools.TypeByName("Strobotnik.Klattersynth.SpeechSynth");
        private static readonly FieldInfo? Silence = SynthType != null ? AccessTools.Field(SynthType, "ai") : null;
        private static readonly MethodInfo? Reader = SynthType != null
            ? AccessTools.Method(SynthType, "a", new[] { typeof(float[]) })
            : null;

        private static bool Prepare()
        {
            if (!Cfg.SpeechSynthGuard.Value) return false;
            // Requires a void method taking float[] and an int field. A layout mismatch is logged
            // only when the type itself was found.
            bool ok = Reader != null && Reader.ReturnType == typeof(void)
                && Silence != null && Silence.FieldType == typeof(int);
            if (!ok && SynthType != null) Log.Info("speech synth guard: library layout changed, guard off");
            return ok;
        }

        private static MethodBase? TargetMethod() => Reader;

        private static void Prefix(object __instance, float[]? __0)
        {
            try
            {
                if (__0 == null) return;
                if ((int)Silence!.GetValue(__instance)! > __0.Length) Silence.SetValue(__instance, __0.Length);
            }
            catch
            {
            }
        }
    }
}
