/*
 * Gates DIO's input to the local player. IsLocal and Allowed both scan the local users for one
 * whose cached body is the given body. Allowed also refuses when there is no run, the window is
 * unfocused, skills are disabled, time scale is zero, or that user has a pause screen or visible
 * cursor. Pressed and Held accept either the keyboard key or the gamepad binding that
 * DioPlugin.GamepadMoves holds for the move index.
 */
using RoR2;
using UnityEngine;

namespace EyesOfHeavenDio
{
    internal static class DioInput
    {
        internal static bool IsLocal(CharacterBody body)
        {
            if (!body) return false;
            foreach (var user in LocalUserManager.readOnlyLocalUsersList) if (user.cachedBody == body) return true;
            return false;
        }
        internal static bool Allowed(CharacterBody body)
        {
            if (!body || !Run.instance || !Application.isFocused || body.allSkillsDisabled || Time.timeScale == 0f) return false;
            foreach (var user in LocalUserManager.readOnlyLocalUsersList)
            {
                if (user.cachedBody != body) continue;
                return !user.pauseScreenController && !(user.eventSystem && user.eventSystem.isCursorVisible);
            }
            return false;
        }
        internal static bool Pressed(KeyCode key, int move) => Input.GetKeyDown(key) || ExtraGamepad.Pressed(DioPlugin.GamepadMoves[move].Value);
        internal static bool Held(KeyCode key, int move) => Input.GetKey(key) || ExtraGamepad.Held(DioPlugin.GamepadMoves[move].Value);
    }
}
