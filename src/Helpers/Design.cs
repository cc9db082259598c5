/*
 * Holds fixed layout sizes, colors, fonts and timings, grouped into nested static classes by the
 * part of the interface they style. Two SizeProfile instances hold the values that differ between
 * keyboard sizes, and GetSize picks one of them from a setting string; the other groups are single
 * shared values. Every member is static readonly or init-only, so the values cannot be reassigned
 * after initialization.
 */
using System.Windows;
using System.Windows.Media;
namespace CustomVKBw.Helpers;

public static class Design
{
    /// <summary>
    /// Only the exact, case-sensitive string "Compact" selects the compact profile; any other
    /// value, null included, falls back to Full.
    /// </summary>
    public static SizeProfile GetSize(string keyboardSize) =>
        keyboardSize == "Compact" ? Compact : Full;

    /// <summary>
    /// The compact profile differs from Full in corner radii, button side, font size, spacing,
    /// content padding and bevel width. It shares MaxItemsPerRow, ContentVStackSpacing, the bottom
    /// and overflow paddings, and all text field values.
    /// </summary>
    public static readonly SizeProfile Compact = new()
    {
        WindowCornerRadius = 20,
        ButtonCornerRadius = 10,
        ButtonSide = 30,
        FontSize = 14,
        ButtonSpacing = 4,
        MaxItemsPerRow = 10,
        SectionSpacing = 4,
        ContentVStackSpacing = 16,
        WindowContentPadding = 10,
        WindowBottomExtra = 0,
        WindowOverflowPadding = 20,
        BevelStrokeWidth = 1,
        InlineFormSpacing = 2,
        TextFieldHorizontalPadding = 6,
        TextFieldWidthMultiplier = 2,
        TextFieldWidthExtra = 4,
        SaveFieldWidthMultiplier = 3,
    };

    /// <summary>
    /// Returned for every keyboard size setting other than "Compact".
    /// </summary>
    public static readonly SizeProfile Full = new()
    {
        WindowCornerRadius = 30,
        ButtonCornerRadius = 16,
        ButtonSide = 46,
        FontSize = 22,
        ButtonSpacing = 6,
        MaxItemsPerRow = 10,
        SectionSpacing = 6,
        ContentVStackSpacing = 16,
        WindowContentPadding = 20,
        WindowBottomExtra = 0,
        WindowOverflowPadding = 20,
        BevelStrokeWidth = 2,
        InlineFormSpacing = 4,
        TextFieldHorizontalPadding = 6,
        TextFieldWidthMultiplier = 2,
        TextFieldWidthExtra = 4,
        SaveFieldWidthMultiplier = 3,
    };

    /// <summary>
    /// Init-only properties make each profile fixed once its object initializer runs; any property
    /// an initializer leaves out stays 0.
    /// </summary>
    public class SizeProfile
    {
        public double WindowCornerRadius { get; init; }
        public double ButtonCornerRadius { get; init; }
        public double ButtonSide { get; init; }
        public double FontSize { get; init; }
        public double ButtonSpacing { get; init; }
        /// <summary>
        /// The only int in the profile, the same type as CenteredWrapPanel.MaxItemsPerRow.
        /// </summary>
        public int MaxItemsPerRow { get; init; }
        public double SectionSpacing { get; init; }
        public double ContentVStackSpacing { get; init; }
        public double WindowContentPadding { get; init; }
        public double WindowBottomExtra { get; init; }
        public double WindowOverflowPadding { get; init; }
        public double BevelStrokeWidth { get; init; }
        public double InlineFormSpacing { get; init; }
        public double TextFieldHorizontalPadding { get; init; }
        public double TextFieldWidthMultiplier { get; init; }
        public double TextFieldWidthExtra { get; init; }
        public double SaveFieldWidthMultiplier { get; init; }
    }
    /// <summary>
    /// BackgroundColor is opaque, and BackgroundOpacity is kept apart from it as a byte on the 0 to
    /// 255 alpha scale; 230 is about 90 percent.
    /// </summary>
    public static class Window
    {
        public static readonly Color BackgroundColor = Color.FromRgb(38, 38, 38);
        public static readonly byte BackgroundOpacity = 230;
        public static readonly Color BorderColor = Colors.Transparent;
        public static readonly double BorderWidth = 0;
        public static readonly Color ReorderBorderColor = Color.FromRgb(62, 99, 221);
        public static readonly double ReorderBorderWidth = 1;
        /// <summary>
        /// Color.FromArgb takes alpha first, so this color and the other four-argument colors in
        /// this file are partly transparent, while FromRgb colors are fully opaque.
        /// </summary>
        public static readonly Color CloseButtonBackground = Color.FromArgb(140, 60, 60, 60);

        public static readonly Color TrialLockBackground = Color.FromArgb(220, 30, 30, 30);
        public static readonly Color TrialLockIconColor = Color.FromRgb(255, 69, 58);
        public static readonly double TrialLockIconSize = 28;
        public static readonly double TrialLockTitleSize = 14;
        public static readonly double TrialLockSubtitleSize = 11;
    }

    /// <summary>
    /// ShadowOpacity is a 0 to 1 fraction, unlike the byte alpha values used inside the colors.
    /// </summary>
    public static class Button
    {
        public static readonly Color ShadowColor = Colors.Black;
        public static readonly double ShadowOpacity = 0.2;
        public static readonly double ShadowRadius = 4;
        public static readonly double ShadowOffsetY = 3;
        public static readonly Color BevelTopColor = Color.FromArgb(38, 255, 255, 255);
        public static readonly Color BevelBottomColor = Color.FromArgb(77, 0, 0, 0);
        public static readonly double MultiCharExtraPadding = 8;
        public static readonly int MaxCustomSymbolLength = 17;
    }

    /// <summary>
    /// In each opaque pair, every channel of Bottom is higher than the matching channel of Top; for
    /// example, Blue rises by 25 per channel and Red by 51. The Glass pair instead keeps the same
    /// white and lowers alpha from 26 to 0.
    /// </summary>
    public static class ButtonColor
    {
        public static readonly Color BaseTop = Color.FromRgb(38, 38, 38);
        public static readonly Color BaseBottom = Color.FromRgb(56, 56, 56);
        public static readonly Color CustomTop = Color.FromRgb(64, 64, 64);
        public static readonly Color CustomBottom = Color.FromRgb(89, 89, 89);
        public static readonly Color BlueTop = Color.FromRgb(64, 115, 166);
        public static readonly Color BlueBottom = Color.FromRgb(89, 140, 191);
        public static readonly Color RedTop = Color.FromRgb(153, 51, 51);
        public static readonly Color RedBottom = Color.FromRgb(204, 102, 102);
        public static readonly Color GlassTop = Color.FromArgb(26, 255, 255, 255);
        public static readonly Color GlassBottom = Color.FromArgb(0, 255, 255, 255);
    }

    /// <summary>
    /// The Scale fields are unitless factors, all below 1; FontFamily is a font name held as plain
    /// text.
    /// </summary>
    public static class Typography
    {
        public static readonly string FontFamily = "Segoe UI";
        public static readonly FontWeight SymbolFontWeight = FontWeights.Regular;
        public static readonly Color TextColor = Colors.White;
        /// <summary>
        /// White at alpha 120 of 255, so it shows less strongly than the opaque TextColor.
        /// </summary>
        public static readonly Color PlaceholderTextColor = Color.FromArgb(120, 255, 255, 255);
        public static readonly double TextOffsetY = 0;
        public static readonly double MultiCharFontScale = 0.75;
        public static readonly double SaveButtonFontScale = 0.85;
        public static readonly double IconFontScale = 0.7;
        public static readonly FontWeight IconFontWeight = FontWeights.Bold;
        public static readonly double PlusIconFontScale = 0.8;
        public static readonly FontWeight PlusIconFontWeight = FontWeights.SemiBold;
    }

    /// <summary>
    /// Fixed values that do not change between the Compact and Full profiles.
    /// </summary>
    public static class CloseButton
    {
        public static readonly double Size = 20;
        public static readonly double IconSize = 10;
        public static readonly FontWeight IconWeight = FontWeights.Bold;
        public static readonly Color IconColor = Color.FromArgb(179, 255, 255, 255);
        public static readonly Color BorderColor = Color.FromArgb(38, 255, 255, 255);
        public static readonly double BorderWidth = 0;
        public static readonly double OffsetX = 3;
        public static readonly double OffsetY = -3;
    }

    /// <summary>
    /// ActiveColor copies ButtonColor.BlueBottom. Reading that field first runs ButtonColor's
    /// static initialization, so the copied value is never default. The copy is taken once, so the
    /// two colors stay equal only because neither can be reassigned.
    /// </summary>
    public static class PaginationDots
    {
        public static readonly double Size = 11;
        public static readonly double Spacing = 12;
        public static readonly Color ActiveColor = ButtonColor.BlueBottom;
        public static readonly Color InactiveColor = Color.FromArgb(51, 255, 255, 255);
        public static readonly double OffsetY = 1;
    }

    /// <summary>
    /// These durations carry no unit in their names, unlike the Ms fields of Animation, so check
    /// how they are used before changing them.
    /// </summary>
    public static class DragDrop
    {
        /// <summary>
        /// PulseScaleMin and PulseScaleMax bound a range from 0.92 to 1.0.
        /// </summary>
        public static readonly double PulseScaleMin = 0.92;
        public static readonly double PulseScaleMax = 1.0;
        public static readonly double PulseDuration = 0.3;
        public static readonly double DragPreviewScale = 1.05;
        public static readonly double DragPreviewBrightness = 0.05;
        public static readonly Color DragShadowColor = Colors.Black;
        public static readonly double DragShadowOpacity = 0.45;
        public static readonly double DragShadowBlurRadius = 14;
        public static readonly double DragShadowDepth = 6;
        public static readonly double AddButtonDisabledOpacity = 0.3;
        public static readonly double LongPressDuration = 0.5;
        public static readonly double ReorderSpringResponse = 0.3;
        public static readonly double ReorderSpringDamping = 0.8;
    }

    /// <summary>
    /// Durations here are in milliseconds, as the Ms suffix states.
    /// </summary>
    public static class Animation
    {
        public static readonly double FormAppearDurationMs = 200;
        public static readonly double FormInitialScale = 0.85;
        public static readonly double ReorderMoveDurationMs = 150;
    }

    /// <summary>
    /// These colors are hex strings rather than Color values, so they must be parsed before they
    /// can be used as colors.
    /// </summary>
    public static class ScrollBar
    {
        public static readonly double Width = 8;
        public static readonly double ThumbCornerRadius = 3;
        public static readonly string TrackBackgroundHex = "#1E1E1E";
        public static readonly string ThumbBackgroundHex = "#505050";
        public static readonly string ThumbHoverBackgroundHex = "#6E6E6E";
    }

    /// <summary>
    /// Sizes and colors for the settings window, kept apart from the keyboard size profiles and the
    /// same for both of them.
    /// </summary>
    public static class Settings
    {
        public static readonly double WindowWidth = 540;
        public static readonly double WindowHeight = 460;
        public static readonly double WindowCornerRadius = 10;
        public static readonly double WindowShadowMargin = 10;
        public static readonly double WindowShadowBlur = 20;
        public static readonly double WindowShadowDepth = 4;
        public static readonly double WindowShadowOpacity = 0.5;

        public static readonly double ContentPadding = 20;
        public static readonly double RowSpacing = 14;

        public static readonly double ControlWidth = 180;
        public static readonly double ControlHeight = 28;
        public static readonly double ControlCornerRadius = 6;

        public static readonly Color Background = Color.FromRgb(30, 30, 30);
        public static readonly Color SurfaceColor = Color.FromRgb(42, 42, 42);
        public static readonly Color TextColor = Color.FromRgb(230, 230, 230);
        public static readonly Color SecondaryTextColor = Color.FromRgb(153, 153, 153);
        public static readonly Color DividerColor = Color.FromRgb(60, 60, 60);
        /// <summary>
        /// Same RGB as Window.ReorderBorderColor and as the RGB part of HotkeyRecordingBackground,
        /// but written as separate literals, so changing one does not change the others.
        /// </summary>
        public static readonly Color AccentColor = Color.FromRgb(62, 99, 221);

        public static readonly Color SegmentBackground = Color.FromRgb(50, 50, 50);
        public static readonly Color SegmentActiveBackground = Color.FromRgb(80, 80, 80);
        public static readonly Color SegmentTextColor = Color.FromRgb(180, 180, 180);
        public static readonly Color SegmentActiveTextColor = Colors.White;
        public static readonly double SegmentCornerRadius = 8;
        public static readonly double SegmentHeight = 32;
        public static readonly double SegmentFontSize = 12;

        /// <summary>
        /// Same value as MainCheckColor, also written as a separate literal.
        /// </summary>
        public static readonly Color ToggleOnColor = Color.FromRgb(52, 199, 89);
        public static readonly Color ToggleOffColor = Color.FromRgb(80, 80, 80);
        public static readonly double ToggleWidth = 40;
        public static readonly double ToggleHeight = 22;

        public static readonly Color ControlBackground = Color.FromRgb(50, 50, 50);
        public static readonly Color ControlBorderColor = Color.FromRgb(70, 70, 70);

        public static readonly Color HoverColor = Color.FromRgb(60, 60, 60);

        public static readonly double HotkeyRecorderWidth = 140;
        public static readonly Color HotkeyRecordingBackground = Color.FromArgb(40, 62, 99, 221);

        public static readonly double PaletteListMaxHeight = 250;
        public static readonly Color ListItemHoverColor = Color.FromRgb(50, 50, 50);
        /// <summary>
        /// Same value as Window.TrialLockIconColor, written as a separate literal.
        /// </summary>
        public static readonly Color DeleteColor = Color.FromRgb(255, 69, 58);
        public static readonly Color WarningColor = Color.FromRgb(255, 214, 10);

        public static readonly Color MainCheckColor = Color.FromRgb(52, 199, 89);
        public static readonly Color AdditionalColor = Color.FromRgb(100, 149, 255);
        public static readonly Color InactiveCheckColor = Color.FromRgb(90, 90, 90);

        public static readonly double MainColumnWidth = 70;
        public static readonly double AdditionalColumnWidth = 100;
        public static readonly double DeleteColumnWidth = 28;
        public static readonly double CircleIndicatorSize = 16;

        public static readonly double BodyFontSize = 13;
        public static readonly double CaptionFontSize = 11;
        public static readonly double SubCaptionFontSize = 10;

        public static readonly double LicenseContentWidth = 250;
        public static readonly double LicenseHeadlineFontSize = 15;
        public static readonly double LicenseSealIconSize = 40;
    }

    /// <summary>
    /// InstructionLineHeight 17 against InstructionFontSize 12 gives a line spacing of about 1.4
    /// times the font size.
    /// </summary>
    public static class About
    {
        public static readonly double WindowWidth = 380;
        public static readonly double WindowHeight = 480;

        public static readonly double LogoWidth = 140;
        public static readonly double LogoHeight = 80;

        public static readonly double VersionFontSize = 12;
        public static readonly double SectionTitleFontSize = 15;
        public static readonly double SubSectionTitleFontSize = 13;
        public static readonly double InstructionFontSize = 12;
        public static readonly double InstructionLineHeight = 17;

        public static readonly double BulletColumnWidth = 14;
    }
}
