using System;
using HarmonyLib;
using RoR2;

namespace EyesOfHeavenDio {
    /// <summary>
    /// While a stick click (L3 or R3) is held on the pad, the game's own skill inputs are cleared
    /// after it fills them, so a chord never also fires a main skill.
    /// </summary>
    internal static class NativeSkillGate {
        internal static void Install() {
            if (!DioPlugin.GamepadEnabled.Value) return;
            var method = AccessTools.Method(typeof(PlayerCharacterMasterController), "Update") ?? throw new MissingMethodException("PlayerCharacterMasterController.Update");
            new Harmony(DioPlugin.Id + ".input").Patch(method, postfix: new HarmonyMethod(typeof(NativeSkillGate), nameof(Gate)));
        }
        static void Gate(PlayerCharacterMasterController __instance) {
            if (!ExtraGamepad.Held(64) && !ExtraGamepad.Held(128)) return;
            CharacterBody body = __instance.master ? __instance.master.GetBody() : null;
            InputBankTest bank = body ? body.inputBank : null;
            if (!bank) return;
            bank.skill1.down = bank.skill2.down = bank.skill3.down = bank.skill4.down = false;
        }
    }
}
