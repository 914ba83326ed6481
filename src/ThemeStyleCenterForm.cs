/*
 * Defines three fixed color and size palettes, selected by a lower-cased key, and exposes the
 * active one through static properties. Theme.Current reads the ui_theme setting, passing market
 * as the fallback, and hands the result to Get. Get builds a fresh ThemePalette on every call.
 * Shortcuts such as Theme.Navy go through Current, so each read repeats the setting lookup and
 * picks up a theme change without any cached state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZenmeDex
{
    /// <summary>
    /// Property bag for one theme. The Key, Name and size defaults only apply when a palette is
    /// created without setting them, because each of Get's three branches assigns every property
    /// explicitly.
    /// </summary>
    public sealed class ThemePalette
    {
        public string Key { get; set; } = "market";
        public string Name { get; set; } = "Market / Sade";
        public Color AppBg { get; set; }
        public Color CardBg { get; set; }
        public Color Navy { get; set; }
        public Color Navy2 { get; set; }
        public Color Blue { get; set; }
        public Color Green { get; set; }
        public Color Amber { get; set; }
        public Color Purple { get; set; }
        public Color Red { get; set; }
        public Color Slate { get; set; }
        public Color Border { get; set; }
        public Color Soft { get; set; }
        /// <summary>
        /// The kebap palette raises these to 48, 10 and 11 for larger text, teknik uses 44, 9 and
        /// 9, and market uses 42, 9 and 9.
        /// </summary>
        public int MenuHeight { get; set; } = 46;
        public int MenuFontSize { get; set; } = 9;
        public int SaleProductFontSize { get; set; } = 9;
    }
    public static class Theme
    {
        /// <summary>
        /// Not cached: each access calls the setting lookup and allocates a new palette.
        /// </summary>
        public static ThemePalette Current => Get(Db.Setting("ui_theme", "market"));
        public static ThemePalette Get(string key)
        {
            // Null becomes market. Lower-casing with the invariant culture makes KEBAP and Kebap
            // match regardless of machine locale; under Turkish casing rules TEKNIK would
            // otherwise lower to a dotless i and miss the teknik branch.
            key = (key ?? "market").ToLowerInvariant();
            if (key == "kebap") return new ThemePalette
            {
                Key = "kebap", Name = "Kebap / Lahmacun - Büyük Yazı",
                AppBg = Color.FromArgb(255, 248, 240), CardBg = Color.White, Navy = Color.FromArgb(120, 38, 18), Navy2 = Color.FromArgb(158, 56, 24),
                Blue = Color.FromArgb(234, 88, 12), Green = Color.FromArgb(31, 122, 83), Amber = Color.FromArgb(245, 158, 11), Purple = Color.FromArgb(147, 51, 234),
                Red = Color.FromArgb(220, 38, 38), Slate = Color.FromArgb(92, 64, 51), Border = Color.FromArgb(244, 196, 150), Soft = Color.FromArgb(255, 244, 230),
                MenuHeight = 48, MenuFontSize = 10, SaleProductFontSize = 11
            };
            if (key == "teknik") return new ThemePalette
            {
                Key = "teknik", Name = "Teknik Servis / Kurumsal",
                AppBg = Color.FromArgb(244, 247, 251), CardBg = Color.White, Navy = Color.FromArgb(15, 45, 78), Navy2 = Color.FromArgb(30, 78, 121),
                Blue = Color.FromArgb(2, 132, 199), Green = Color.FromArgb(21, 128, 61), Amber = Color.FromArgb(180, 83, 9), Purple = Color.FromArgb(91, 33, 182),
                Red = Color.FromArgb(185, 28, 28), Slate = Color.FromArgb(72, 91, 81), Border = Color.FromArgb(203, 213, 225), Soft = Color.FromArgb(248, 250, 252),
                MenuHeight = 44, MenuFontSize = 9, SaleProductFontSize = 9
            };
            // Any key other than kebap or teknik falls through to the market palette, including an
            // empty or unknown stored value, so Get always returns a fully populated palette.
            return new ThemePalette
            {
                Key = "market", Name = "Market / Sade Kurumsal",
                AppBg = Color.FromArgb(244, 247, 245), CardBg = Color.FromArgb(252, 253, 251), Navy = Color.FromArgb(11, 31, 26), Navy2 = Color.FromArgb(20, 57, 46),
                Blue = Color.FromArgb(31, 122, 83), Green = Color.FromArgb(31, 122, 83), Amber = Color.FromArgb(215, 181, 109), Purple = Color.FromArgb(77, 68, 111),
                Red = Color.FromArgb(173, 61, 61), Slate = Color.FromArgb(72, 91, 81), Border = Color.FromArgb(218, 226, 221), Soft = Color.FromArgb(238, 243, 240),
                MenuHeight = 42, MenuFontSize = 9, SaleProductFontSize = 9
            };
        }
        /// <summary>
        /// Each shortcut evaluates Current separately, so reading several colors performs several
        /// setting lookups. CardBg and the size fields are reachable only through Current or Get.
        /// </summary>
        public static Color Bg => Current.AppBg;
        public static Color Navy => Current.Navy;
        public static Color Navy2 => Current.Navy2;
        public static Color Amber => Current.Amber;
        public static Color Purple => Current.Purple;
        public static Color Border => Current.Border;
        public static Color Soft => Current.Soft;
        public static Color Blue => Current.Blue;
        public static Color Green => Current.Green;
        public static Color Red => Current.Red;
        public static Color Slate => Current.Slate;
    }
}
