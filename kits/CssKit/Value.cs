/*
 * Parses a CSS number with an optional unit and converts it to points or pixels. The parsing
 * constructor keeps the original text, and sets IsNumber, NumberValue and Unit only when the whole
 * trimmed text is a number. Other text leaves 0 and Unit.None. Conversions use 72 points per inch
 * and 0.75 points per pixel, with ems and percentages taken of a base the caller gives.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace TELTATRO.CssKit
{
    public enum Unit { None, Pixel, Point, Pica, Inch, Centimeter, Millimeter, Em, Percent }

    /// <summary>A CSS number or length: "12pt", "0.75in", "50%", "2em", "3".</summary>
    public partial class Value
    {
        /// <summary>
        /// Case-insensitive and allowing a space before the unit: " 1.5 PT" parses as 1.5 points,
        /// while "12px solid" fails.
        /// </summary>
        static readonly Regex kNumber = new Regex(@"^([+-]?(?:\d+\.?\d*|\.\d+))\s*(px|pt|pc|in|cm|mm|em|%)?$", RegexOptions.IgnoreCase);
        static readonly string[] kUnitNames = { "", "px", "pt", "pc", "in", "cm", "mm", "em", "%" };

        public Value(string text)
        {
            Text = text;
            Match m = text == null ? Match.Empty : kNumber.Match(text.Trim());
            if (m.Success)
            {
                IsNumber = true;
                NumberValue = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                // A missing unit matches "" at index 0, which is Unit.None.
                Unit = (Unit)Math.Max(0, Array.IndexOf(kUnitNames, m.Groups[2].Value.ToLowerInvariant()));
            }
        }

        public Value(float number, Unit unit)
        {
            IsNumber = true;
            NumberValue = number;
            Unit = unit;
            // ToString reads the fields just set, so this line must stay last; (12, Point) gives
            // "12pt".
            Text = ToString();
        }

        public string Text { get; }

        public bool IsNumber { get; }

        public double NumberValue { get; }

        public Unit Unit { get; }

        /// <summary>The value in points; ems and percentages are taken of <paramref name="relativeTo"/> points.</summary>
        public float GetPointValue(float relativeTo = 12f)
        {
            double n = NumberValue;
            switch (Unit)
            {
                case Unit.Point: return (float)n;
                case Unit.Pica: return (float)(n * 12);
                case Unit.Inch: return (float)(n * 72);
                case Unit.Centimeter: return (float)(n * 72 / 2.54);
                case Unit.Millimeter: return (float)(n * 72 / 25.4);
                case Unit.Em: return (float)(n * relativeTo);
                case Unit.Percent: return (float)(n * relativeTo / 100);
                // Pixels and unitless numbers count as pixels at 0.75 points each.
                default: return (float)(n * 0.75);
            }
        }

        /// <summary>Points, rounded down; percentages of <paramref name="percentBasePixels"/>, ems of <paramref name="fontSizePoints"/>.</summary>
        public float GetFlooredPointValue(float percentBasePixels, float fontSizePoints)
        {
            // The percent base arrives in pixels and becomes points: 50% of 300 pixels is 225 *
            // 0.5 = 112.5, floored to 112.
            return (float)Math.Floor(GetPointValue(Unit == Unit.Percent ? percentBasePixels * 0.75f : fontSizePoints));
        }

        public float GetPixelValue(float relativeTo = 16f)
        {
            // relativeTo is a pixel size: "12pt" gives 16 pixels, and "1em" with the default base
            // also gives 16.
            return GetPointValue(relativeTo * 0.75f) / 0.75f;
        }

        public static int GetIntValue(string text, int defaultValue)
        {
            Value v = new Value(text);
            // Truncates toward zero, so "600.7" gives 600; non-numbers give defaultValue.
            return v.IsNumber ? (int)v.NumberValue : defaultValue;
        }

        public override string ToString()
        {
            // Non-numbers give back their original text, which may be null.
            return IsNumber ? NumberValue.ToString(CultureInfo.InvariantCulture) + kUnitNames[(int)Unit] : Text;
        }
    }
}
