/*
 * Adds extra moves to the character and draws a panel listing them. Update acts only for a living
 * body with local authority, while input is allowed, the game is not paused and the cursor is
 * hidden. It checks each key in a fixed order and switches the "Weapon" state machine to the
 * matching state, starting a cooldown only when the machine accepts. OnGUI draws six rows above
 * the HUD health bar and buff icons. Ready times are Time.time values shared by Update, OnGUI and
 * the two failure hooks.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace EyesOfHeavenDio
{
    public sealed class DioExtraMoves : MonoBehaviour
    {
        private CharacterBody body;
        private EntityStateMachine weapon;
        /// <summary>
        /// The ready fields hold the Time.time at which each move can be used again; 0 means it is
        /// ready now.
        /// </summary>
        private float barrageReady;
        private float drainReady;
        private float rollerReady;
        private float exReady;
        private readonly List<RectTransform> buffRects = new List<RectTransform>();
        /// <summary>
        /// A reused four-corner buffer for the health bar and each buff rect, so the GUI pass does
        /// not allocate a new array every call.
        /// </summary>
        private readonly Vector3[] healthCorners = new Vector3[4];
        private GUIStyle moveStyle;
        private GUIStyle cooldownStyle;
        private Vector2 panelAnchor;
        public bool RoadRollerActive => weapon && weapon.state is DioRoadRoller;
        /// <summary>
        /// While the ultimate or EX knives run, Update ignores every key.
        /// </summary>
        public bool SpecialBusy => weapon && (weapon.state is DioRoadRoller || weapon.state is DioExKnives);
        /// <summary>
        /// The failure hooks replace the 40 s and 45 s cooldowns with 3 s and 1 s.
        /// </summary>
        public void ExFailed() => exReady = Time.time + 3f;
        public void RoadRollerFailed() => rollerReady = Time.time + 1f;

        private void Start()
        {
            body = GetComponent<CharacterBody>();
            // If several machines are named "Weapon", the last one found is used.
            foreach (var machine in GetComponents<EntityStateMachine>()) if (machine.customName == "Weapon") weapon = machine;
        }

        private void Update()
        {
            if (!DioInput.Allowed(body) || !body || !body.hasEffectiveAuthority ||
                !body.healthComponent.alive || !weapon || Time.timeScale == 0 ||
                MPEventSystemManager.kbmEventSystem && MPEventSystemManager.kbmEventSystem.isCursorVisible) return;
            if (SpecialBusy) return;
            // The second argument to Pressed is the row index that DrawMove also uses. Block has
            // no cooldown and returns on success, so no other key is checked in that frame. The
            // roller and EX knives request PrioritySkill; the rest request Skill.
            if (DioInput.Pressed(DioPlugin.StandBlockKey.Value, 5) && weapon.SetInterruptState(new DioStandBlock(), EntityStates.InterruptPriority.Skill)) return;
            if (DioInput.Pressed(DioPlugin.RoadRollerKey.Value, 3) && Time.time >= rollerReady &&
                weapon.SetInterruptState(new DioRoadRoller(), EntityStates.InterruptPriority.PrioritySkill))
            { rollerReady = Time.time + 45f; return; }
            if (DioInput.Pressed(DioPlugin.ExKnivesKey.Value, 4) && Time.time >= exReady &&
                weapon.SetInterruptState(new DioExKnives(), EntityStates.InterruptPriority.PrioritySkill))
            { exReady = Time.time + 40f; return; }
            // Barrage and drain do not return on success, so both keys are checked in the same
            // frame.
            if (DioInput.Pressed(DioPlugin.BarrageKey.Value, 0) && Time.time >= barrageReady &&
                weapon.SetInterruptState(new DioBarrage(), EntityStates.InterruptPriority.Skill))
                barrageReady = Time.time + 8f;
            if (DioInput.Pressed(DioPlugin.DrainKey.Value, 1) && Time.time >= drainReady &&
                weapon.SetInterruptState(new DioBloodDrain(), EntityStates.InterruptPriority.Skill))
                drainReady = Time.time + 12f;
        }

        private void OnGUI()
        {
            if (!DioInput.IsLocal(body) || !body || !body.hasEffectiveAuthority || !Run.instance) return;
            panelAnchor = FindPanelAnchor();
            DrawMove("Barrage", "MUDA barrage", DioPlugin.BarrageKey.Value, 0, barrageReady);
            DrawMove("BloodDrain", "Blood drain", DioPlugin.DrainKey.Value, 1, drainReady);
            DrawMove("StandJump", "Stand jump", DioPlugin.StandJumpKey.Value, 2, GetComponent<DioStandJump>()?.ReadyAt ?? 0f);
            DrawMove("RoadRoller", "Ultimate: Road Roller", DioPlugin.RoadRollerKey.Value, 3, rollerReady);
            DrawMove("ExKnives", "EX knives", DioPlugin.ExKnivesKey.Value, 4, exReady);
            DrawMove("StandBlock", "Stand block", DioPlugin.StandBlockKey.Value, 5, 0f,
                GetComponent<DioStandGuard>()?.Blocking == true ? "GUARD" : "HOLD");
        }

        private Vector2 FindPanelAnchor()
        {
            // The scale is measured against 1080 px and clamped; a 720 px screen gives 0.667,
            // clamped to 0.7.
            var scale = Mathf.Clamp(Screen.height / 1080f, 0.7f, 1.5f);
            var anchor = new Vector2(20f * scale, Screen.height - 100f * scale);
            foreach (var candidate in HUD.readOnlyInstanceList)
            {
                // Only the HUD that shows this body and has a health bar is used, and the first
                // match ends the search.
                if (!candidate || candidate.targetBodyObject != gameObject || !candidate.healthBar) continue;
                if (!(candidate.healthBar.transform is RectTransform healthRect)) continue;
                var canvas = healthRect.GetComponentInParent<Canvas>();
                // WorldToScreenPoint needs a null camera for overlay canvases and the canvas
                // camera otherwise.
                var camera = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                healthRect.GetWorldCorners(healthCorners);
                var top = float.NegativeInfinity;
                foreach (var corner in healthCorners)
                {
                    // Screen y grows upward, so the maximum is the top edge; GUI y grows downward,
                    // which is why the anchor uses Screen.height - topEdge.
                    var screen = RectTransformUtility.WorldToScreenPoint(camera, corner);
                    top = Mathf.Max(top, screen.y);
                }
                var topEdge = top;
                if (candidate.buffDisplay)
                {
                    candidate.buffDisplay.GetComponentsInChildren(false, buffRects);
                    foreach (var buffRect in buffRects)
                    {
                        buffRect.GetWorldCorners(healthCorners);
                        foreach (var corner in healthCorners)
                            topEdge = Mathf.Max(topEdge, RectTransformUtility.WorldToScreenPoint(camera, corner).y);
                    }
                }
                // The anchor sits 54 scaled pixels above the higher of the health bar top and the
                // buff icon tops.
                anchor = new Vector2(16f * scale, Screen.height - topEdge - 54f * scale);
                break;
            }
            // The floor keeps the top row on screen: at scale 1 the anchor is at least 232, so row
            // 0 starts at 232 - 170 = 62.
            anchor.y = Mathf.Max(204f * scale + 28f, anchor.y);
            return anchor;
        }

        private void DrawMove(string icon, string name, KeyCode key, int row, float ready, string status = null)
        {
            var scale = Mathf.Clamp(Screen.height / 1080f, 0.7f, 1.5f);
            var x = panelAnchor.x;
            // Rows stack upward from the anchor: row 5 sits at the anchor and row 0 sits 170
            // scaled pixels above it.
            var y = panelAnchor.y - (5 - row) * 34 * scale;
            var oldColor = GUI.color;
            GUI.color = new Color(0.055f, 0.035f, 0.015f, 0.82f);
            GUI.DrawTexture(new Rect(x, y, 330f * scale, 32f * scale), Texture2D.whiteTexture);
            // The icon is greyed while the move is on cooldown.
            GUI.color = ready > Time.time ? new Color(0.5f, 0.5f, 0.5f, 0.85f) : Color.white;
            var texture = DioUi.Texture(icon);
            if (texture)
                GUI.DrawTexture(new Rect(x + 3f * scale, y + 2f * scale, 28f * scale, 28f * scale),
                    texture, ScaleMode.ScaleToFit);
            GUI.color = oldColor;
            // The styles are created lazily because GUI.skin is only usable inside OnGUI.
            if (moveStyle == null)
            {
                moveStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft };
                cooldownStyle = new GUIStyle(moveStyle) { alignment = TextAnchor.MiddleRight };
            }
            moveStyle.fontSize = cooldownStyle.fontSize = Mathf.RoundToInt(14f * scale);
            // The gamepad binding for the row is shown when a gamepad was used recently; otherwise
            // the key name is shown.
            var shownKey = ExtraGamepad.RecentlyUsed ? ExtraGamepad.Label(DioPlugin.GamepadMoves[row].Value) : key.ToString();
            GUI.Label(new Rect(x + 38f * scale, y, 231f * scale, 32f * scale), shownKey + "  " + name, moveStyle);
            cooldownStyle.normal.textColor = ready > Time.time ? new Color(1f, 0.45f, 0.45f) : new Color(0.85f, 0.9f, 0.85f);
            var cooldownRect = new Rect(x + 270f * scale, y, 52f * scale, 32f * scale);
            // A status string replaces the countdown. Otherwise the remaining time rounds up, so
            // 2.3 s shows as "3s".
            GUI.Label(cooldownRect, status ?? (ready > Time.time ? $"{Mathf.CeilToInt(ready - Time.time)}s" : "READY"), cooldownStyle);
        }
    }
}
