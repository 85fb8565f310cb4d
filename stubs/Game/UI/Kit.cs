// Stand-in for the game's UI kit: text and key builders, tip cards, pad navigation, the confirm
// dialog and the mods screen's shared parts. Animations, blur, frames and sound have no renderer
// or device here and do nothing.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GraveyardOrbit.ColourRules;
using UnityEngine;
using UnityEngine.UIElements;

namespace GraveyardOrbit.UI
{
    public static class MetaUi
    {
        public enum Face { Heading, Label, Strong, Body }

        public static readonly Color Orange = Hex(0xFF8A1F);

        public static Color Hex(int rgb) =>
            new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f);

        /// <summary>A colour lightened enough to read as text on the dark panels.</summary>
        public static Color TextTone(Color c) => Color.Lerp(c, Color.white, 0.35f);

        public static Color Light(Color c) => Color.Lerp(c, Color.white, 0.6f);

        public static Label Text(string text, Face face, float size, Color colour, float spacing, bool wrap)
        {
            var label = new Label(text);
            label.AddToClassList("face-" + face.ToString().ToLowerInvariant());
            label.style.fontSize = size;
            label.style.color = colour;
            label.style.letterSpacing = spacing;
            label.style.whiteSpace = wrap ? WhiteSpace.Normal : WhiteSpace.NoWrap;
            return label;
        }

        public static Label Center(Label label)
        {
            label.style.unityTextAlign = TextAnchor.MiddleCenter;
            return label;
        }

        /// <summary>A key: a box of the given width holding one button.</summary>
        public static VisualElement Key(string text, Action onClick, float width)
        {
            var key = new VisualElement();
            key.style.width = width;
            key.Add(new Button(onClick) { text = text });
            return key;
        }
    }

    public static class RefineryPalette
    {
        public static readonly Color Laser = MetaUi.Hex(0xED1751);
        public static readonly Color Tagger = MetaUi.Hex(0xFF6A2A);
        public static readonly Color Crusher = MetaUi.Hex(0xA7A9B4);
        public static readonly Color Rebate = MetaUi.Hex(0x46C26E);
        public static readonly Color Cutter = MetaUi.Hex(0x4A8CFF);
        public static readonly Color Lotto = MetaUi.Hex(0xF2C14E);
        public static readonly Color Sorter = MetaUi.Hex(0x9B7BFF);
        public static readonly Color Press = MetaUi.Hex(0x8C6A4F);

        public static string Name(Colour colour) =>
            Loc.T("data.colours." + colour.ToString().ToLowerInvariant(), colour.ToString().ToUpperInvariant());
    }

    public class PipLane : VisualElement
    {
        public int Count { get; set; }
        public int Filled { get; set; }
    }

    public static class TipCardKit
    {
        public static readonly Color Green = MetaUi.Hex(0x46C26E);

        public sealed class Card
        {
            public readonly VisualElement root;
            public readonly Label lv = new Label { name = "lv" };
            public readonly PipLane pips = new PipLane { name = "pips" };
            public readonly Label nextHead = new Label { name = "next-head" };
            public readonly Label nextText = new Label { name = "next-text" };
            public readonly List<VisualElement> rows = new List<VisualElement>();

            public Card(string name)
            {
                root = new VisualElement { name = name };
                root.Add(lv);
                root.Add(pips);
                root.Add(nextHead);
                root.Add(nextText);
                // One action row: key glyph, action, hold text, price.
                var row = new VisualElement { name = "row" };
                row.Add(new VisualElement());
                row.Add(new Label());
                row.Add(new Label());
                row.Add(new Label());
                rows.Add(row);
                root.Add(row);
            }
        }

        public static void FillRow(VisualElement row, string glyph, string action, string hold, string price,
            Color colour, bool enabled)
        {
            row[0].style.backgroundImage = new StyleBackground(PadNav.Glyph(glyph));
            ((Label)row[1]).text = action;
            ((Label)row[2]).text = hold;
            ((Label)row[3]).text = price;
            row[3].style.color = colour;
            row.SetEnabled(enabled);
        }
    }

    /// <summary>
    /// Pad navigation: what each registered element does when the pad focuses, leaves or presses A on
    /// it.
    /// </summary>
    public static class PadNav
    {
        private sealed class Entry
        {
            public Action activate;
            public Action enter;
            public Action leave;
            public Func<float> holdSecs;
        }

        private static readonly ConditionalWeakTable<VisualElement, Entry> Entries =
            new ConditionalWeakTable<VisualElement, Entry>();

        public static bool Active { get; set; }
        public static VisualElement Focused { get; private set; }
        /// <summary>Progress of an A hold in course; a press here is whole at once.</summary>
        public static float HoldAProgress => 0f;

        public static void Register(VisualElement el, Action activate, Action enter, Action leave,
            Action up, Action down, Action left, Action right, Action alt, Func<string[]> hints)
        {
            var e = Entries.GetOrCreateValue(el);
            e.activate = activate;
            e.enter = enter;
            e.leave = leave;
        }

        /// <summary>How long A must be held on the element before it activates; 0 is a plain press.</summary>
        public static void SetHold(VisualElement el, Func<float> seconds, Action onHeld) =>
            Entries.GetOrCreateValue(el).holdSecs = seconds;

        /// <summary>Pad B is never pressed here, so the modal's back action never runs.</summary>
        public static void SetModalBack(VisualElement modal, Action back) { }

        public static void FocusOn(VisualElement el)
        {
            if (Focused != null && Entries.TryGetValue(Focused, out var old)) old.leave?.Invoke();
            Focused = el;
            if (el != null && Entries.TryGetValue(el, out var now)) now.enter?.Invoke();
        }

        /// <summary>A held for the given seconds on the focused element.</summary>
        public static void PressA(float heldSecs)
        {
            if (Focused == null || !Entries.TryGetValue(Focused, out var e)) return;
            if (heldSecs >= (e.holdSecs?.Invoke() ?? 0f)) e.activate?.Invoke();
        }

        public static string Word(string glyph) => glyph == "button_a" ? "A" : glyph.ToUpperInvariant();

        public static Texture2D Glyph(string glyph) => new Texture2D { name = glyph };

        /// <summary>Shows the element only in pad mode and tells the caller which mode is on.</summary>
        public static void PadOnly(VisualElement el, Action<bool> onChange)
        {
            el.style.display = Active ? DisplayStyle.Flex : DisplayStyle.None;
            onChange(Active);
        }
    }

    public static class TerminalUi
    {
        /// <summary>A dialog named name in host, with the confirm button first, then cancel.</summary>
        public static void Confirm(VisualElement host, string name, Color ink, string title, string body,
            string confirmText, Action onConfirm)
        {
            var box = new VisualElement { name = name };
            box.Add(MetaUi.Text(title, MetaUi.Face.Heading, 30f, ink, 2f, false));
            box.Add(MetaUi.Text(body, MetaUi.Face.Body, 20f, ink, 0f, true));
            box.Add(new Button(() =>
            {
                box.RemoveFromHierarchy();
                onConfirm();
            }) { text = confirmText });
            box.Add(new Button(box.RemoveFromHierarchy) { text = Loc.T("common.words.cancel", "CANCEL") });
            host.Add(box);
        }
    }

    public class ModTreeScreen
    {
        public enum NodeState { Locked, Unaffordable, Affordable, Owned }

        public enum EdgeState { Locked, Available, Owned }

        public static bool ShowNodeLabels = true;

        public static string LabelsButtonText() => ShowNodeLabels
            ? Loc.T("station.mods.labels_hide", "HIDE LABELS")
            : Loc.T("station.mods.labels_show", "SHOW LABELS");

        public static Color TierColour(int tier) =>
            tier >= 3 ? MetaUi.Hex(0xF2C14E) : tier == 2 ? MetaUi.Hex(0x4A8CFF) : MetaUi.Hex(0x7D8AAB);

        /// <summary>One step of a coast, in px; the velocity loses 95% a second.</summary>
        public static Vector2 CoastStep(ref Vector2 vel, float dt)
        {
            Vector2 step = vel * dt;
            vel = vel * Mathf.Pow(0.05f, dt);
            return step;
        }

        /// <summary>The node icons by name; there is no renderer, so stroking one draws nothing.</summary>
        private static class SvgIcon
        {
            private static readonly HashSet<string> Names = new HashSet<string>
            {
                "beam", "flame", "deep", "crack", "burst", "magnet", "echo", "rings",
            };

            public static object Get(string name) => Names.Contains(name) ? name : null;

            public static void Stroke(Painter2D p, object icon, Vector2 origin, float scale) { }
        }
    }

    public sealed class UiTick
    {
        private float _last = -1f;

        /// <summary>Seconds since the last call (0 on the first), at most max.</summary>
        public float Dt(float max)
        {
            float now = Time.realtimeSinceStartup;
            float dt = _last < 0f ? 0f : now - _last;
            _last = now;
            return Mathf.Min(dt, max);
        }
    }

    public class PauseMenu : UnityEngine.Object
    {
        public bool IsOpen { get; internal set; }
    }

    public static class Handbook
    {
        public static bool Showing { get; set; }
    }

    // No renderer: the frame, blur and node effects below draw nothing.
    public class SlabFrame
    {
        public float Notch { get; set; }
        public float Stroke { get; set; }
        public Color StrokeColor { get; set; }
        public Color FillColor { get; set; }
        public Color TintColor { get; set; }

        public void Behind(VisualElement el) { }
    }

    public static class ConsoleBlur
    {
        public static void Behind(VisualElement el) { }
    }

    public static class NodeFx
    {
        public static void TwistIn(VisualElement el, float scale, float degrees) { }
        public static void TwistOut(VisualElement el) { }
        public static void Punch(VisualElement el, float from, float low, float degrees, float secs) { }
    }

    public static class NodeFxBurst
    {
        public enum Shape { Circle, Square, Diamond, Hex }

        public static void Play(VisualElement at, Color tint, Shape shape, VisualElement host) { }
    }
}

namespace GraveyardOrbit.Audio
{
    // No sound device here: playing a sound does nothing.
    public static class Sfx
    {
        public static void Play(string name, float delay) { }
    }
}
