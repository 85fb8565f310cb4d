// Stand-in for the UIElements inline style and its value types: every value set reads back as
// set. Nothing is laid out or drawn.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum DisplayStyle { Flex, None }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, Row }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Overflow { Visible, Hidden }
    public enum WhiteSpace { Normal, NoWrap }
    public enum LengthUnit { Pixel, Percent }
    public enum AngleUnit { Degree }
    public enum TimeUnit { Second, Millisecond }
    public enum EasingMode { Ease, EaseIn, EaseOut, EaseOutBack, EaseOutElastic }

    public struct Length
    {
        public float value;
        public LengthUnit unit;

        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }

        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
    }

    /// <summary>
    /// Only a value is kept, with no keyword, so a length cannot be left unset or made auto as in
    /// Unity's StyleLength.
    /// </summary>
    public struct StyleLength
    {
        public Length value;
        public static implicit operator StyleLength(Length v) => new StyleLength { value = v };
        public static implicit operator StyleLength(float v) => new StyleLength { value = v };
    }

    public struct StyleFloat
    {
        public float value;
        public static implicit operator StyleFloat(float v) => new StyleFloat { value = v };
    }

    public struct StyleColor
    {
        public Color value;
        public static implicit operator StyleColor(Color v) => new StyleColor { value = v };
    }

    public struct StyleEnum<T> where T : struct
    {
        public T value;
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T> { value = v };
    }

    public struct StyleBackground
    {
        public Texture2D texture;
        public StyleBackground(Texture2D t) { texture = t; }
    }

    public struct Angle
    {
        public float value;
        public AngleUnit unit;
        public Angle(float value, AngleUnit unit) { this.value = value; this.unit = unit; }
    }

    public struct Rotate
    {
        public Angle angle;
        public Rotate(Angle angle) { this.angle = angle; }
    }

    public struct Scale
    {
        public Vector3 value;
        public Scale(Vector3 value) { this.value = value; }
    }

    public struct Translate
    {
        public Length x;
        public Length y;
        public Translate(Length x, Length y) { this.x = x; this.y = y; }
    }

    public struct TransformOrigin
    {
        public Length x;
        public Length y;
        public float z;
        public TransformOrigin(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct TimeValue
    {
        public float value;
        public TimeUnit unit;
        public TimeValue(float value, TimeUnit unit = TimeUnit.Second) { this.value = value; this.unit = unit; }
    }

    public struct EasingFunction
    {
        public EasingMode mode;
        public EasingFunction(EasingMode mode) { this.mode = mode; }
    }

    public struct StylePropertyName
    {
        public string name;
        public static implicit operator StylePropertyName(string n) => new StylePropertyName { name = n };
    }

    /// <summary>
    /// The inline style. A class here, so a member set through an element's style stays set.
    /// </summary>
    public sealed class IStyle
    {
        public StyleEnum<DisplayStyle> display;
        public StyleEnum<Position> position;
        public StyleEnum<FlexDirection> flexDirection;
        public StyleEnum<Align> alignItems;
        public StyleEnum<Align> alignSelf;
        public StyleEnum<Overflow> overflow;
        public StyleEnum<WhiteSpace> whiteSpace;
        public StyleEnum<TextAnchor> unityTextAlign;
        public StyleLength left, top, right, bottom, width, height, minWidth, minHeight;
        public StyleLength marginLeft, marginRight, marginTop, marginBottom;
        public StyleLength paddingLeft, paddingRight, paddingTop, paddingBottom;
        public StyleLength fontSize, letterSpacing;
        public StyleFloat flexGrow, flexShrink;
        public StyleFloat opacity = 1f;
        public StyleColor color, backgroundColor;
        public StyleBackground backgroundImage;
        public Translate translate;
        public Scale scale = new Scale(Vector3.one);
        public Rotate rotate;
        public TransformOrigin transformOrigin;
        public List<StylePropertyName> transitionProperty;
        public List<TimeValue> transitionDuration;
        public List<EasingFunction> transitionTimingFunction;
    }

    /// <summary>
    /// The computed style, read from the inline style (no style sheets here).
    /// </summary>
    public sealed class ResolvedStyle
    {
        private readonly IStyle _style;
        internal ResolvedStyle(IStyle style) { _style = style; }
        public DisplayStyle display => _style.display.value;
        /// <summary>
        /// Reads the inline number in whatever unit it was set, or 0 when it was never set, while
        /// Unity resolves the font size to pixels from the cascade.
        /// </summary>
        public float fontSize => _style.fontSize.value.value;
        public float letterSpacing => _style.letterSpacing.value.value;
    }
}
