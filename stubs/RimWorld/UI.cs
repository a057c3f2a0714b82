// Stands in for the game's API: windows drawn in text mode. Drawing a window records its rows; a
// click names a button, menu option or checkbox by its text, and a slide names a row's label.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse.Sound;

namespace Verse
{
    public enum WindowLayer { GameUI, Dialog, Super }

    public enum GameFont { Tiny, Small, Medium }

    public static class UI
    {
        /// <summary>
        /// These are fixed at 1920 by 1080 here. In the game they follow the actual screen size
        /// divided by the UI scale.
        /// </summary>
        public static int screenWidth = 1920, screenHeight = 1080;
    }

    public static class Text
    {
        public static GameFont Font = GameFont.Small;
        public static TextAnchor Anchor = TextAnchor.UpperLeft;
        public static float LineHeight => Font == GameFont.Tiny ? 18f : 22f;
    }

    public abstract class Window
    {
        public WindowLayer layer = WindowLayer.Dialog;
        public bool forcePause, draggable, resizeable, closeOnClickedOutside, doCloseX, doCloseButton;
        public bool preventCameraMotion = true, absorbInputAroundWindow;
        public SoundDef soundAppear, soundClose;
        public Rect windowRect;

        public virtual Vector2 InitialSize => new Vector2(500f, 500f);
        protected virtual float Margin => 18f;

        protected virtual void SetInitialSizeAndPosition() =>
            windowRect = new Rect((UI.screenWidth - InitialSize.x) / 2f, (UI.screenHeight - InitialSize.y) / 2f, InitialSize.x, InitialSize.y);

        public abstract void DoWindowContents(Rect inRect);
        public virtual void PreOpen() => SetInitialSizeAndPosition();
        public virtual void PreClose() { }
        public virtual void Close(bool doCloseSound = true) => Find.WindowStack.TryRemove(this, doCloseSound);

        /// <summary>Draws the window and gives back its rows, with the close button where it has one.</summary>
        public List<string> DrawText()
        {
            var rows = Widgets.rows = new List<string>();
            DoWindowContents(new Rect(Margin, Margin, windowRect.width - 2 * Margin, windowRect.height - 2 * Margin));
            if (doCloseButton && Widgets.ButtonText(default, "Close")) Close();
            Widgets.rows = null;
            return rows;
        }
    }

    public class WindowStack
    {
        public readonly List<Window> Windows = new List<Window>();

        public bool IsOpen(Type type) => Windows.Any(w => w.GetType() == type);

        public void Add(Window window)
        {
            window.PreOpen();
            Windows.Add(window);
            Host.Show($"Window opened: {window.GetType().Name}\n  " + string.Join("\n  ", window.DrawText()));
        }

        /// <summary>
        /// The doCloseSound argument is ignored here, and soundClose is never played. The game
        /// plays the window's close sound when it is removed.
        /// </summary>
        public bool TryRemove(Window window, bool doCloseSound = true)
        {
            if (!Windows.Contains(window)) return false;
            window.PreClose();
            Windows.Remove(window);
            Host.Show($"Window closed: {window.GetType().Name}");
            return true;
        }

        public bool TryRemove(Type type, bool doCloseSound = true)
        {
            var window = Windows.LastOrDefault(w => w.GetType() == type);
            return window != null && TryRemove(window, doCloseSound);
        }

        /// <summary>Clicks the button, menu option or checkbox with this text in the top window that has it.</summary>
        public bool Click(string text) => Act(() => Widgets.pendingClick = text, () => Widgets.pendingClick == null);

        /// <summary>Moves the slider in the row whose label starts with rowLabel to value.</summary>
        public bool Slide(string rowLabel, float value) =>
            Act(() => Widgets.pendingSlide = (rowLabel, value), () => Widgets.pendingSlide == null);

        private bool Act(Action give, Func<bool> taken)
        {
            give();
            foreach (var window in Windows.ToList().AsEnumerable().Reverse())
            {
                window.DrawText();
                if (taken()) break;
            }
            bool done = taken();
            Widgets.pendingClick = null;
            Widgets.pendingSlide = null;
            return done;
        }
    }

    public static class Widgets
    {
        internal static List<string> rows;
        internal static string pendingClick;
        internal static (string label, float value)? pendingSlide;
        private static string lastLabel = "";

        private static void Row(string text) => rows?.Add(text);

        public static void Label(Rect rect, string label)
        {
            lastLabel = label;
            Row(label);
        }

        /// <summary>
        /// The rect is ignored here. A click is matched only by the label text, whereas the game
        /// counts a click when the mouse is inside the button's area.
        /// </summary>
        public static bool ButtonText(Rect rect, string label)
        {
            Row($"[{label}]");
            if (pendingClick != label) return false;
            pendingClick = null;
            return true;
        }

        public static void CheckboxLabeled(Rect rect, string label, ref bool checkOn)
        {
            Row($"[{(checkOn ? "x" : " ")}] {label}");
            if (pendingClick != label) return;
            pendingClick = null;
            checkOn = !checkOn;
        }

        /// <summary>A slide given for this row's label sets the value, rounded to roundTo and kept within the range.</summary>
        public static float HorizontalSlider(Rect rect, float value, float min, float max, bool middleAlignment = false,
            string label = null, string leftAlignedLabel = null, string rightAlignedLabel = null, float roundTo = -1f)
        {
            // The label, leftAlignedLabel and rightAlignedLabel arguments are neither drawn nor
            // used here, unlike the game, which draws them on the slider. A slide is matched
            // against the text of the last Widgets.Label instead.
            if (pendingSlide is { } slide && lastLabel.StartsWith(slide.label))
            {
                pendingSlide = null;
                value = slide.value;
                if (roundTo > 0f) value = (float)Math.Round(value / roundTo) * roundTo;
                value = Mathf.Clamp(value, min, max);
            }
            Row($"  slider {min}..{max}: {value}");
            return value;
        }

        /// <summary>
        /// This draws nothing here, unlike the game, which fills the rect with the color.
        /// </summary>
        public static void DrawBoxSolid(Rect rect, Color color) { }
    }

    public class Listing_Standard
    {
        private Rect area;
        private float curY;

        public void Begin(Rect rect) { area = rect; curY = 0f; }
        public void End() { }

        public Rect GetRect(float height)
        {
            var rect = new Rect(area.x, area.y + curY, area.width, height);
            curY += height;
            return rect;
        }

        public void Gap(float gapHeight = 12f) => curY += gapHeight;
        public void Label(string label) => Widgets.Label(GetRect(Text.LineHeight), label);

        /// <summary>
        /// The tooltip is ignored here. The game shows it when the mouse is over the row.
        /// </summary>
        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null) =>
            Widgets.CheckboxLabeled(GetRect(Text.LineHeight), label, ref checkOn);
    }

    public class FloatMenuOption
    {
        public string Label;
        public Action action;
        public FloatMenuOption(string label, Action action) { Label = label; this.action = action; }
    }

    public class FloatMenu : Window
    {
        private readonly List<FloatMenuOption> options;
        public FloatMenu(List<FloatMenuOption> options) { this.options = options; layer = WindowLayer.Super; }

        public override void DoWindowContents(Rect inRect)
        {
            foreach (var option in options)
                if (Widgets.ButtonText(inRect, option.Label))
                {
                    option.action();
                    Close();
                    return;
                }
        }
    }

    public class Dialog_MessageBox : Window
    {
        public string text, buttonAText, title;
        public Action buttonAAction;

        /// <summary>
        /// The buttonBText, buttonBAction, acceptAction, cancelAction and buttonADestructive
        /// arguments are ignored here, so the dialog shows a single button. The game draws the
        /// second button when buttonBText is given.
        /// </summary>
        public Dialog_MessageBox(string text, string buttonAText = null, Action buttonAAction = null, string buttonBText = null,
            Action buttonBAction = null, string title = null, bool buttonADestructive = false, Action acceptAction = null,
            Action cancelAction = null, WindowLayer layer = WindowLayer.Dialog)
        {
            this.text = text;
            this.buttonAText = buttonAText ?? "OK";
            this.buttonAAction = buttonAAction;
            this.title = title;
            this.layer = layer;
            forcePause = true;
        }

        public override void DoWindowContents(Rect inRect)
        {
            if (title != null) Widgets.Label(inRect, title);
            Widgets.Label(inRect, text);
            if (Widgets.ButtonText(inRect, buttonAText))
            {
                buttonAAction?.Invoke();
                Close();
            }
        }
    }

    /// <summary>The game's settings window for one mod; closing it writes the mod's settings.</summary>
    public class Dialog_ModSettings : Window
    {
        private readonly Mod mod;
        public Dialog_ModSettings(Mod mod) { this.mod = mod; doCloseButton = true; }
        public override Vector2 InitialSize => new Vector2(900f, 700f);

        public override void DoWindowContents(Rect inRect)
        {
            Widgets.Label(inRect, mod.SettingsCategory());
            mod.DoSettingsWindowContents(inRect);
        }

        public override void PreClose() => mod.WriteSettings();
    }

    public class ModContentPack
    {
        public string RootDir, PackageId, Name;
    }

    public abstract class Mod
    {
        private ModSettings modSettings;
        public ModContentPack Content { get; }
        protected Mod(ModContentPack content) { Content = content; }

        internal string SettingsFile => Host.SettingsFile(Content.PackageId, GetType().Name);

        /// <summary>Reads the settings file once, when there is one.</summary>
        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                modSettings = new T { Mod = this };
                if (System.IO.File.Exists(SettingsFile)) Scribe.LoadFromFile(SettingsFile, modSettings);
            }
            return (T)modSettings;
        }

        public void WriteSettings() => modSettings?.Write();
        public virtual string SettingsCategory() => "";
        public virtual void DoSettingsWindowContents(Rect inRect) { }
    }

    public abstract class ModSettings : IExposable
    {
        public Mod Mod;
        public virtual void ExposeData() { }
        public void Write() => Scribe.SaveToFile(Mod.SettingsFile, "SettingsBlock", this);
    }
}
