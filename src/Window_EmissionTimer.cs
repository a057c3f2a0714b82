/*
 * Small HUD window that does not pause the game and can be dragged. It shows the phase name in
 * orange capitals and a countdown line, both read from the emission condition passed in. It opens
 * near the screen's top-right corner, with no sounds, no close button and no input blocking, so
 * play continues around it.
 */
using UnityEngine;
using Verse;

namespace TheZone
{
    public class Window_EmissionTimer : Window
    {
        private readonly GameCondition_STKEmission _condition;

        public override Vector2 InitialSize => new(220f, 68f);
        /// <summary>
        /// A zero margin lets the dark background box fill the whole window.
        /// </summary>
        protected override float Margin => 0f;

        public Window_EmissionTimer(GameCondition_STKEmission cond)
        {
            _condition = cond;
            layer = WindowLayer.GameUI;
            forcePause = false;
            draggable = true;
            resizeable = false;
            closeOnClickedOutside = false;
            doCloseX = false;
            doCloseButton = false;
            preventCameraMotion = false;
            absorbInputAroundWindow = false;
            soundAppear = null;
            soundClose = null;
        }

        protected override void SetInitialSizeAndPosition()
        {
            // The x position is screen width minus 220 minus 8, so on a 1920-wide screen the
            // window starts at 1692, 50 pixels from the top.
            windowRect = new Rect(UI.screenWidth - InitialSize.x - 8f, 50f, InitialSize.x, InitialSize.y);
        }

        public override void DoWindowContents(Rect inRect)
        {
            Widgets.DrawBoxSolid(inRect, new Color(0.06f, 0.02f, 0.01f, 0.88f));
            Text.Font = GameFont.Tiny;
            Text.Anchor = TextAnchor.MiddleCenter;

            GUI.color = new Color(1f, 0.45f, 0.10f);
            Widgets.Label(new Rect(4, inRect.y + 6, inRect.width - 8, 26), _condition.PhaseName.ToUpper());

            GUI.color = Color.white;
            Widgets.Label(new Rect(4, inRect.y + 36, inRect.width - 8, 24), _condition.CountdownText);

            // Anchor, font and colour are global GUI state, so they are set back for later
            // drawing.
            Text.Anchor = TextAnchor.UpperLeft;
            Text.Font = GameFont.Small;
            GUI.color = Color.white;
        }
    }
}
