/*
 * Builds the keyboard surface in code, rebuilding it through RebuildUI when the palette, size,
 * split setting, language, license state or a local mode flag changes. Normally each symbol Button
 * inserts its text, a trailing + becomes an inline entry form, and a save bar under a temporary
 * palette opens a name form for saving it. A long press opens a Canvas reorder layout whose
 * parallel lists are swapped while dragging, and each drop writes the order back to the palette. A
 * 50 ms timer mirrors the physical Shift key into the view model, and a Shift change then only
 * rewrites the texts kept in _charTextBlocks.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CustomVKBw.Helpers;
using CustomVKBw.Models;
using CustomVKBw.Services;
using CustomVKBw.ViewModels;
using Color = System.Windows.Media.Color;
using Size = System.Windows.Size;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Runtime.InteropServices; // Нужно для DllImport (Shift)

using Bd = CustomVKBw.Helpers.Design.Button;
using BtnColor = CustomVKBw.Helpers.Design.ButtonColor;
using Anim = CustomVKBw.Helpers.Design.Animation;
using Win = CustomVKBw.Helpers.Design.Window;
using PagDots = CustomVKBw.Helpers.Design.PaginationDots;
using CloseBtn = CustomVKBw.Helpers.Design.CloseButton;
using DragD = CustomVKBw.Helpers.Design.DragDrop;
using Typo = CustomVKBw.Helpers.Design.Typography;
using Set = CustomVKBw.Helpers.Design.Settings;
using DesignSizes = CustomVKBw.Helpers.Design;

namespace CustomVKBw.Views;

public partial class KeyboardView
{
    // ── Вспомогательные ─────────────────────────────────────────

    // Определяем настоящее состояние регистра
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    /// <summary>
    /// VK_SHIFT is the Win32 virtual-key code that covers either Shift key; it is read only through
    /// GetAsyncKeyState in the polling timer.
    /// </summary>
    private const int VK_SHIFT = 16;

    // ── Анимации ───────────────────────────────────────────────
    private static readonly Duration AnimFormAppear = new(TimeSpan.FromMilliseconds(Anim.FormAppearDurationMs));
    /// <summary>
    /// Both durations are built once from the design constants: AnimFormAppear times the fade and
    /// scale-in of the inline add form, and AnimReorderMove times slot moves and the drag scale-up.
    /// </summary>
    private static readonly Duration AnimReorderMove = new(TimeSpan.FromMilliseconds(Anim.ReorderMoveDurationMs));
    /// <summary>
    /// EaseOut decelerates the position, scale and form animations, and PulseEase eases both ends
    /// of the reorder-mode pulse.
    /// </summary>
    private static readonly IEasingFunction EaseOut = new QuadraticEase { EasingMode = EasingMode.EaseOut };
    private static readonly IEasingFunction PulseEase = new SineEase { EasingMode = EasingMode.EaseInOut };

    /// <summary>
    /// This is a direct cast, so it throws if DataContext is any other type, and member access
    /// throws while DataContext is null; everything that reads it is started from the
    /// DataContextChanged handler once a KeyboardViewModel is present.
    /// </summary>
    private KeyboardViewModel VM => (KeyboardViewModel)DataContext;

    // ── Add mode state ─────────────────────────────────────────
    private bool _isAddingMode;
    /// <summary>
    /// CreateAddButton compares this value with 1 for a custom + and with 0 otherwise, so it
    /// decides which + turns into the inline form.
    /// </summary>
    private int _activeAddingSection = 1; // 0=main(base), 1=custom
    /// <summary>
    /// Points at the TextBox of the most recent inline add form; each rebuild in add mode replaces
    /// it, and ConfirmAddSymbol reads its text.
    /// </summary>
    private TextBox? _addTextBox;

    // ── Save palette mode state ────────────────────────────────
    private bool _isSavingPalette;
    /// <summary>
    /// Holds the palette-name field of the newest save form in the same way.
    /// </summary>
    private TextBox? _saveTextBox;
    private DispatcherTimer? _shiftTimer; // Таймер для опроса клавиши Shift
    /// <summary>
    /// Remembers the last polled physical state, so the view model is written only on a real change
    /// and a Shift value set elsewhere stays until the key itself changes.
    /// </summary>
    private bool _lastShiftState;
    /// <summary>
    /// RebuildUI clears this list before building, so it holds only TextBlocks of the current tree,
    /// each paired with its unshifted label.
    /// </summary>
    private readonly List<(TextBlock tb, string label)> _charTextBlocks = new(); // Для динамического обновления регистра без перестроения UI
    // ── Reorder mode state ──────────────────────────────────────
    private bool _isReorderMode;
    /// <summary>
    /// These four lists run in parallel and share indices: a drag swaps the same two indices in all
    /// of them, and index order equals on-screen slot order.
    /// </summary>
    private readonly List<string> _reorderSymbols = new(); // текущий порядок (base + custom)
    private readonly List<bool> _reorderIsCustom = new();  // парность с _reorderSymbols
    private readonly List<double> _reorderWidths = new();  // ширины кнопок (не меняются при drag)
    private readonly List<FrameworkElement> _reorderElements = new();
    /// <summary>
    /// Base entries always sit at indices below this count and custom entries above it; drags never
    /// cross that boundary, so the count set in BuildReorderUI stays valid for the whole session.
    /// </summary>
    private int _reorderBaseCount;  // кол-во base-символов (фиксированных)
    /// <summary>
    /// Holds one more entry than there are symbols, because the last position belongs to the dimmed
    /// + button.
    /// </summary>
    private List<(double left, double top)> _slotPositions = new(); // антиджиттер: предвычисленные позиции после layout
    /// <summary>
    /// The mouse start and element start coordinates are reset after every swap, so movement is
    /// measured from the last reorder point.
    /// </summary>
    private Point _dragMouseStart;  // стартовая позиция мыши при drag
    private double _dragElStartX, _dragElStartY; // стартовая позиция Canvas.Left/Top элемента при drag
    /// <summary>
    /// A value of -1 means no drag is in progress; MouseMove, MouseLeftButtonUp and the reorder
    /// border's press handler all test for it.
    /// </summary>
    private int _dragIndex = -1;    // индекс поднятого элемента
    private Canvas? _reorderCanvas; // ссылка на Canvas для анимации

    /// <summary>
    /// The wiring is done on DataContextChanged because the view model arrives after construction;
    /// the handlers use Dispatcher.Invoke so a property change raised on another thread still
    /// touches UI elements on the UI thread.
    /// </summary>
    public KeyboardView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (DataContext is KeyboardViewModel vm)
            {
                // IsShiftPressed only rewrites existing texts, IsKeyboardVisible starts or stops
                // polling, and the three properties that affect layout rebuild everything.
                vm.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(KeyboardViewModel.IsShiftPressed))
                    {
                        // При изменении (вручную или таймером) — просто обновляем текст
                        Dispatcher.Invoke(UpdateShiftDisplay);
                    }
                    else if (e.PropertyName == nameof(KeyboardViewModel.IsKeyboardVisible))
                    {
                        // Управление таймером опроса клавиши Shift
                        Dispatcher.Invoke(() =>
                        {
                            if (vm.IsKeyboardVisible)
                                StartShiftPolling();
                            else
                                StopShiftPolling();
                        });
                    }
                    else if (e.PropertyName is nameof(KeyboardViewModel.ActivePalette)
                        or nameof(KeyboardViewModel.KeyboardSize)
                        or nameof(KeyboardViewModel.SeparateCustomSymbols))
                    {
                        Dispatcher.Invoke(RebuildUI); // 🔥 ленивая перестройка при смене палитры, размера или режима разделения
                    }
                };

                // Any license property change triggers a rebuild, so the trial overlay appears or
                // disappears with the license state.
                vm.LicenseManager.PropertyChanged += (_, _) =>
                    Dispatcher.Invoke(RebuildUI); // 🔥 обновление overlay при смене триал-состояния

                vm.Localization.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == "CurrentLanguage")
                        Dispatcher.Invoke(RebuildUI); // 🔥 перестройка UI при смене языка — перевод применится к строкам
                };

                // Polling starts and the first build runs at once, so the view fills in as soon as
                // the view model is assigned.
                StartShiftPolling();
                RebuildUI();
            }
        };
    }

    /// <summary>
    /// True while either inline TextBox is open; the Shift timer pauses then, so typing an
    /// uppercase letter into a form does not flip the keyboard's case.
    /// </summary>
    private bool IsInputActive => _isAddingMode || _isSavingPalette;

    /// <summary>
    /// Null when the view is not hosted in a KeyboardWindow; every use goes through ?. or a null
    /// check.
    /// </summary>
    private KeyboardWindow? ParentKeyboardWindow => Window.GetWindow(this) as KeyboardWindow;

    /// <summary>
    /// Only texts change and nothing is rebuilt; multi-character widths were measured on uppercase
    /// text, so the case change fits the existing layout.
    /// </summary>
    private void UpdateShiftDisplay()
    {
        foreach (var (tb, label) in _charTextBlocks)
        {
            // ToUpper uses the current culture, the same conversion used when building buttons and
            // when inserting text.
            tb.Text = VM.IsShiftPressed ? label.ToUpper() : label;
        }
    }

    private void StartShiftPolling()
    {
        // Any earlier timer is stopped before a new one is made, so repeated calls from visibility
        // changes or a reassigned DataContext leave only the newest timer running.
        _shiftTimer?.Stop();
        _shiftTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _shiftTimer.Tick += (_, _) =>
        {
            if (IsInputActive) return; // Если пользователь вводит текст в наше поле, игнорируем Shift!

            // GetAsyncKeyState sets the high-order bit of its result while the key is down, and &
            // 0x8000 tests that bit.
            bool currentState = (GetAsyncKeyState(VK_SHIFT) & 0x8000) != 0;
            if (currentState != _lastShiftState)
            {
                _lastShiftState = currentState;
                VM.IsShiftPressed = currentState;
            }
        };
        _shiftTimer.Start();
    }
    
    private void StopShiftPolling()
    {
        _shiftTimer?.Stop();
        // Hiding while Shift is held would otherwise leave IsShiftPressed true after the keyboard
        // is shown again; this resets both the cached state and the view-model state.
        if (_lastShiftState == true)
        {
            _lastShiftState = false;
            VM.IsShiftPressed = false; // сброс при скрытии
        }
    }

    // ── Расчёт ширины кнопки для одного символа ──

    private double CalculateButtonWidth(string letter, DesignSizes.SizeProfile sz)
    {
        // Length counts UTF-16 units, so an empty string or a single BMP character gets the square
        // ButtonSide, while a surrogate pair or a longer label is measured. Measuring the
        // uppercase text at the reduced multi-char size makes the width fit the Shift display too.
        // Example: text 30.4 wide with TextFieldHorizontalPadding 6 and MultiCharExtraPadding 4
        // gives ceil(30.4 + 16) = 47; with ButtonSide 40 the result is 47, and any smaller value
        // is raised to 40.
        if (letter.Length <= 1)
            return sz.ButtonSide;

        var fontSizeMulti = sz.FontSize * Typo.MultiCharFontScale;
        var typeface = new Typeface(new FontFamily(Typo.FontFamily), FontStyles.Normal, Typo.SymbolFontWeight, FontStretches.Normal);
        var pixelsPerDip = 1.0;
        try
        {
            // GetDpi gives the monitor scale for this visual; if the call fails or reports zero,
            // 1.0 is kept so FormattedText still gets a valid value.
            var dpi = VisualTreeHelper.GetDpi(this);
            if (dpi.PixelsPerDip > 0) pixelsPerDip = dpi.PixelsPerDip;
        }
        catch { /* fallback DPI=1.0 */ }

        var ft = new FormattedText(
            letter.ToUpperInvariant(),
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            typeface,
            fontSizeMulti,
            System.Windows.Media.Brushes.White,
            pixelsPerDip
        );

        var horizontalPadding = sz.TextFieldHorizontalPadding * 2 + Bd.MultiCharExtraPadding;
        var computedWidth = Math.Ceiling(ft.WidthIncludingTrailingWhitespace + horizontalPadding);
        return Math.Max(sz.ButtonSide, computedWidth);
    }

    // ── MaxRowWidth: динамическая ширина ряда ──

    private static double GetMaxRowWidth(DesignSizes.SizeProfile sz)
    {
        // Gives the width of a row of MaxItemsPerRow square buttons; for example 10 buttons of 40
        // with spacing 6 give 400 + 9 × 6 = 454, and Math.Max keeps a count of 0 from subtracting
        // spacing.
        return sz.MaxItemsPerRow * sz.ButtonSide + Math.Max(0, sz.MaxItemsPerRow - 1) * sz.ButtonSpacing;
    }

    // ── Ленивый rebuild клавиатуры ────────────────────────────

    private void RebuildUI()
    {
        // Очищаем список текстовых блоков перед перестроением
        _charTextBlocks.Clear();

        // Перетаскивание окна за фон — только вне режима перестановки
        {
            // IsMovableByBackground is switched off in reorder mode, where presses on the keyboard
            // are meant for dragging buttons, and back on in every normal build.
            var kw = ParentKeyboardWindow;
            if (kw != null)
                kw.IsMovableByBackground = !_isReorderMode; // ← 🔥 Drag ВКЛ точно в обычном режиме
        }

        if (_isReorderMode)
        {
            // Reorder mode builds its own tree and returns early, skipping the normal layout.
            BuildReorderUI();
            return;
        }

        // Every dimension below comes from VM.CurrentSize, which is why a KeyboardSize change
        // needs nothing more than a rebuild.
        var sz = VM.CurrentSize;
        var palette = VM.ActivePalette;
        var baseChars = palette.BaseSymbolsArray;
        var customChars = palette.CustomSymbolsArray;
        var isEmptyPalette = baseChars.Length == 0 && customChars.Length == 0;

        // Использование настроек
        var separateCustom = VM.SeparateCustomSymbols;
        // A separate custom wrap is drawn only in split mode when it has something to show: custom
        // symbols, or the inline form while adding to the custom section. Otherwise the + stays at
        // the end of the base wrap.
        var customGroupEntry = separateCustom && (customChars.Length > 0 || (_isAddingMode && _activeAddingSection == 1));

        var grid = new Grid();

        // Grayish semi-transparent background using cornerRadius
        var bgColor = Win.BackgroundColor;
        var bgBorder = new Border
        {
            CornerRadius = new CornerRadius(sz.WindowCornerRadius),
            Background = new SolidColorBrush(Color.FromArgb(Win.BackgroundOpacity, bgColor.R, bgColor.G, bgColor.B)),
            BorderBrush = new SolidColorBrush(Win.BorderColor),
            BorderThickness = new Thickness(Win.BorderWidth),
            Padding = new Thickness(sz.WindowContentPadding, sz.WindowContentPadding, sz.WindowContentPadding, sz.WindowContentPadding + sz.WindowBottomExtra)
        };

        // 🔥 Клик по пустому месту окна → выход из режимов добавления/сохранения
        bgBorder.MouseLeftButtonDown += (_, e) =>
        {
            // OriginalSource equals the Border only when the press lands on its own padding or
            // background and not on a button inside, so clicks on keys never cancel a form;
            // presses while no form is open are left unhandled.
            if (e.OriginalSource == bgBorder)  // сработало только на Border, не на дочернем элементе
            {
                if (_isAddingMode)
                {
                    CancelAddMode();
                    e.Handled = true;
                }
                else if (_isSavingPalette)
                {
                    CancelSavePaletteMode();
                    e.Handled = true;
                }
            }
        };

        var outerPanel = new StackPanel { Orientation = Orientation.Vertical };

        // With no symbols at all, the only item shown is the + or its inline form.
        if (isEmptyPalette)
        {
            // Empty palette → wrap with add button only
            var wrap = CreateWrapPanel(sz);
            wrap.HorizontalAlignment = HorizontalAlignment.Center;
            wrap.Children.Add(CreateAddButton(sz, isCustom: true));
            outerPanel.Children.Add(wrap);
        }
        else if (separateCustom)
        {
            // Split mode: base group and custom group separately
            if (baseChars.Length > 0)
            {
                var baseWrap = CreateWrapPanel(sz);
                foreach (var letter in baseChars)
                    baseWrap.Children.Add(CreateCharButton(letter, sz, isCustom: false));
                // When no custom wrap follows, the + joins the base wrap, so there is always
                // exactly one add entry.
                if (!customGroupEntry)
                    baseWrap.Children.Add(CreateAddButton(sz, isCustom: true));
                outerPanel.Children.Add(baseWrap);
            }

            if (customGroupEntry)
            {
                var customWrap = CreateWrapPanel(sz);
                foreach (var letter in customChars)
                    customWrap.Children.Add(CreateCharButton(letter, sz, isCustom: true));
                customWrap.Children.Add(CreateAddButton(sz, isCustom: true));
                // The section gap is added only when a base wrap sits above the custom one.
                if (baseChars.Length > 0)
                    customWrap.Margin = new Thickness(0, sz.SectionSpacing, 0, 0);
                outerPanel.Children.Add(customWrap);
            }
        }
        else
        {
            // Merged mode: all symbols in one wrap with add-button at end
            var wrap = CreateWrapPanel(sz);
            foreach (var letter in baseChars)
                wrap.Children.Add(CreateCharButton(letter, sz, isCustom: false));
            foreach (var letter in customChars)
                wrap.Children.Add(CreateCharButton(letter, sz, isCustom: true));
            wrap.Children.Add(CreateAddButton(sz, isCustom: true));
            outerPanel.Children.Add(wrap);
        }

        // 🔥 Кнопка сохранения палитры (только для временной open-sheet)
        if (VM.IsCustomTemporary && !string.IsNullOrEmpty(VM.TemporaryCustomCharacters))
        {
            // The save bar appears only for a temporary palette that has characters;
            // CreateSavePaletteBar picks the button or the name form from _isSavingPalette.
            outerPanel.Children.Add(CreateSavePaletteBar(sz));
        }

        bgBorder.Child = outerPanel;
        // The margin leaves WindowOverflowPadding of free space around the rounded background, and
        // the close button and pagination dots are placed relative to this same padding.
        bgBorder.Margin = new Thickness(sz.WindowOverflowPadding);  // overflow for enlarged buttons
        grid.Children.Add(bgBorder);

        // Close button overlaid on top-right corner of the keyboard
        grid.Children.Add(CreateCloseButton(sz));

        // Pagination dots overlaid at bottom-center of the keyboard
        var dots = CreatePaginationDots(sz);
        // Dots come back null when there is only one palette; the close button and dots are added
        // after the border, so the Grid draws them over it.
        if (dots != null)
            grid.Children.Add(dots);

        // Trial lock overlay — shown when license is expired
        if (VM.LicenseManager.State.Kind == CustomVKBw.Services.LicenseStateKind.TrialExpired)
            grid.Children.Add(CreateTrialLockOverlay(sz));

        // Content is assigned only after the grid is complete, which drops the previous tree
        // together with its handlers.
        Content = grid;
    }

    // ── Trial lock overlay ──────────────────────────────────

    private UIElement CreateTrialLockOverlay(DesignSizes.SizeProfile sz)
    {
        // Semi-transparent overlay with lock icon and message
        // No interactive controls — fully locked state

        var lockPanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // Lock icon
        var lockIcon = new TextBlock
        {
            Text = "🔒",
            FontSize = Win.TrialLockIconSize,
            Foreground = new SolidColorBrush(Win.TrialLockIconColor),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 6),
        };
        // The panel holds only an icon and localized text from VM.Localization, so nothing on the
        // overlay can be clicked.
        lockPanel.Children.Add(lockIcon);

        // Title: trial expired
        var title = new TextBlock
        {
            Text = VM.Localization.String("trial_expired"),
            FontSize = Win.TrialLockTitleSize,
            FontWeight = FontWeights.SemiBold,
            FontFamily = new FontFamily(Typo.FontFamily),
            Foreground = new SolidColorBrush(Typo.TextColor),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 4),
        };
        lockPanel.Children.Add(title);

        // Subtitle: payment hint
        var subtitle = new TextBlock
        {
            Text = VM.Localization.String("trial_expired_hint"),
            FontSize = Win.TrialLockSubtitleSize,
            FontFamily = new FontFamily(Typo.FontFamily),
            Foreground = new SolidColorBrush(Set.SecondaryTextColor),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        lockPanel.Children.Add(subtitle);

        // Overlay border
        var overlayBorder = new Border
        {
            CornerRadius = new CornerRadius(sz.WindowCornerRadius),
            Background = new SolidColorBrush(Win.TrialLockBackground),
            Margin = new Thickness(sz.WindowOverflowPadding),
            Padding = new Thickness(12),
            Child = lockPanel,
        };

        // ZIndex 100 keeps the overlay above the other Grid children, including the close button
        // and the dots.
        Panel.SetZIndex(overlayBorder, 100);

        // Block all mouse interactions on the overlay — no pass-through
        overlayBorder.MouseLeftButtonDown += (_, e) => { e.Handled = true; };
        // The overlay has a Background and covers the same area as the keyboard border, so presses
        // inside it hit the overlay, and marking them handled stops them from bubbling further up.
        overlayBorder.MouseRightButtonDown += (_, e) => { e.Handled = true; };

        return overlayBorder;
    }

    // ── Wrap-раскладка: сгруппированные слоты (для КАЖДОГО item СВОЯ ширина) ──
    private static List<(double left, double top)> ComputeWrapSlots(
        IReadOnlyList<double> widths, double itemHeight, double spacing,
        double maxRowWidth, double startY, double containerWidth,
        out double sectionWidth, out double sectionHeight)
    {
        // Шаг 1: группировка в строки (каждый item с СВОЕЙ шириной)
        var rows = new List<List<(int idx, double w)>>();
        // Rows are filled greedily: an item starts a new row when spacing plus its width would
        // pass maxRowWidth, but the Count > 0 test lets an item wider than the limit still sit
        // alone in a row. Each row is then centered in max(containerWidth, widest row). Example:
        // widths 40, 40, 80 with spacing 6, limit 130 and itemHeight 40 give rows [40, 40] (86
        // wide) and [80], positions (0,0), (46,0) and (3,46), and sectionWidth = sectionHeight =
        // 86.
        var currentRow = new List<(int idx, double w)>();
        double currentWidth = 0, maxContentWidth = 0;

        for (int i = 0; i < widths.Count; i++)
        {
            double w = widths[i];
            if (currentRow.Count > 0 && currentWidth + spacing + w > maxRowWidth)
            {
                maxContentWidth = Math.Max(maxContentWidth, currentWidth);
                rows.Add(currentRow);
                currentRow = [(i, w)];
                currentWidth = w;
            }
            else
            {
                currentRow.Add((i, w));
                // Spacing is counted only between items, never before the first item of a row.
                currentWidth += w + (currentRow.Count > 1 ? spacing : 0);
            }
        }
        if (currentRow.Count > 0)
        {
            maxContentWidth = Math.Max(maxContentWidth, currentWidth);
            rows.Add(currentRow);
        }

        sectionWidth = maxContentWidth;
        // A containerWidth larger than the content centers the rows in that wider area;
        // RecalculateAllSlots uses this to align two sections on one shared width.
        double actualWidth = Math.Max(containerWidth, maxContentWidth);
        var positions = new (double left, double top)[widths.Count];
        double y = startY;

        foreach (var row in rows)
        {
            double rowWidth = row.Sum(it => it.w) + Math.Max(0, row.Count - 1) * spacing;
            double x = (actualWidth - rowWidth) / 2;

            foreach (var (i, w) in row)
            {
                positions[i] = (x, y);
                x += w + spacing;
            }
            y += itemHeight + spacing;
        }

        // Empty input gives a height of 0, a width of 0 and an empty list.
        sectionHeight = rows.Count > 0 ? rows.Count * itemHeight + Math.Max(0, rows.Count - 1) * spacing : 0;
        // Positions are indexed like widths, so callers map slot i straight to item i.
        return positions.ToList();
    }

    // ── Единый пересчёт всех слотов после ЛЮБОГО изменения порядка ──
    private void RecalculateAllSlots(DesignSizes.SizeProfile sz, out double canvasW, out double canvasH)
    {
        // Recomputes every slot from the current width order, so it must run after any swap; the
        // dimmed + always gets the final slot, one past the last symbol.
        int count = _reorderSymbols.Count;
        double itemH = sz.ButtonSide;
        double spacing = sz.ButtonSpacing;
        double maxRowW = GetMaxRowWidth(sz);

        // Если есть раздельная категория — фиксируем секции
        bool hasSplit = VM.SeparateCustomSymbols && _reorderBaseCount > 0 && count > _reorderBaseCount;

        // A split needs both sections to be non-empty; otherwise a single wrap holds everything,
        // which matches RebuildUI, where an empty section is not drawn as a wrap of its own.
        if (hasSplit)
        {
            // base-секция: только base-элементы (первые _reorderBaseCount)
            var baseW = _reorderWidths.Take(_reorderBaseCount).ToList();

            // custom-секция: custom-элементы + add-кнопка в конце
            var customW = _reorderWidths.Skip(_reorderBaseCount).Append(sz.ButtonSide).ToList();

            // Шаг 1: считаем ширину секций
            ComputeWrapSlots(baseW, itemH, spacing, maxRowW, 0, 0,
                out double baseWidth, out double bH);
            // The first pass with containerWidth 0 only measures each section's widest row;
            // canvasW is the larger of the two, and the second pass centers both sections in it so
            // they share one center line.
            ComputeWrapSlots(customW, itemH, spacing, maxRowW, 0, 0,
                out double customWidth, out double cH);

            canvasW = Math.Max(baseWidth, customWidth); // фиксированная ширина = max из двух
            // Финальный пересчёт с единой containerWidth
            var basePos = ComputeWrapSlots(baseW, itemH, spacing, maxRowW, 0, canvasW,
                out _, out bH);
            // The custom section starts below the base section's height plus SectionSpacing, the
            // same gap RebuildUI puts between the two wraps.
            double customStartY = bH + sz.SectionSpacing;
            var customPos = ComputeWrapSlots(customW, itemH, spacing, maxRowW, customStartY, canvasW,
                out _, out cH);

            // Объединяем: [base, custom + add]
            _slotPositions = new List<(double, double)>(basePos.Count + customPos.Count);
            // Base slots come first, then custom slots and the +, so slot indices stay equal to
            // the indices of the parallel lists.
            _slotPositions.AddRange(basePos);
            _slotPositions.AddRange(customPos);
            canvasH = customStartY + cH;
        }
        else
        {
            // Без раздела — единый wrap с add-кнопкой в конце
            var widths = _reorderWidths.Append(sz.ButtonSide).ToList();
            // Without a split the canvas is exactly as wide as its widest row.
            _slotPositions = ComputeWrapSlots(widths, itemH, spacing, maxRowW, 0, 0,
                out canvasW, out canvasH);
        }
    }

    /// <summary>
    /// Each symbol becomes an absolutely positioned, pulsing element on a Canvas, and its drag
    /// handlers reorder the parallel lists live and commit the order on release.
    /// </summary>
    private void BuildReorderUI()
    {
        var sz = VM.CurrentSize;
        var palette = VM.ActivePalette;

        // All session lists are cleared and then filled base-first, so index < _reorderBaseCount
        // means base. Widths are measured once here and travel with their symbols during swaps.
        _reorderSymbols.Clear();
        _reorderIsCustom.Clear();
        _reorderWidths.Clear();
        _reorderElements.Clear();
        _slotPositions.Clear();

        foreach (var s in palette.BaseSymbolsArray) { _reorderSymbols.Add(s); _reorderIsCustom.Add(false); _reorderWidths.Add(CalculateButtonWidth(s, sz)); }
        _reorderBaseCount = _reorderSymbols.Count;
        foreach (var s in palette.CustomSymbolsArray) { _reorderSymbols.Add(s); _reorderIsCustom.Add(true); _reorderWidths.Add(CalculateButtonWidth(s, sz)); }
        int count = _reorderSymbols.Count;
        double btnH = sz.ButtonSide;

        // Начальный расчёт размеров Canvas
        RecalculateAllSlots(sz, out double canvasW, out double canvasH);

        // The Canvas gets its size set explicitly because a Canvas does not size itself to its
        // children; the Transparent background makes its empty areas hit-testable.
        _reorderCanvas = new Canvas
        {
            Width = canvasW,
            Height = canvasH,
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = System.Windows.Media.Brushes.Transparent,
        };

        for (int i = 0; i < count; i++)
        {
            var sym = _reorderSymbols[i];
            var isCust = _reorderIsCustom[i];
            var symWidth = _reorderWidths[i];
            // First placement uses _slotPositions, so elements start exactly on the slots that
            // later drags are compared against.
            var (left, top) = _slotPositions[i];

            var displayText = VM.IsShiftPressed ? sym.ToUpper() : sym;
            var tb = new TextBlock
            {
                Text = displayText,
                FontSize = sym.Length > 1 ? sz.FontSize * Typo.MultiCharFontScale : sz.FontSize,
                FontWeight = Typo.SymbolFontWeight,
                FontFamily = new FontFamily(Typo.FontFamily),
                Foreground = new SolidColorBrush(Typo.TextColor),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Registering the TextBlock keeps Shift updates working in reorder mode too.
            _charTextBlocks.Add((tb, sym)); // Привязка к глобальному списку

            var bevel = CreateBevelBorder(sz, isCust ? "custom" : "base", symWidth, btnH, child: tb);
            bevel.Width = symWidth;
            bevel.Height = btnH;
            bevel.Cursor = Cursors.Hand;
            Canvas.SetLeft(bevel, left);
            Canvas.SetTop(bevel, top);
            _reorderCanvas.Children.Add(bevel);
            _reorderElements.Add(bevel);
            StartPulse(bevel);

            // The press looks up the element's current index because earlier swaps may have moved
            // it, then removes the pulse and any running position animation so the captured
            // coordinates are real. Capturing the mouse keeps MouseMove arriving even when the
            // cursor outruns the element.
            bevel.MouseLeftButtonDown += (_, e) =>
            {
                _dragIndex = _reorderElements.IndexOf(bevel);
                StopPulse(bevel);
                ClearPosAnimation(bevel);   // 🔥 Снимаем анимацию с предыдущего drop → мгновенный захват
                _dragMouseStart = e.GetPosition(_reorderCanvas);
                _dragElStartX = Canvas.GetLeft(bevel);
                _dragElStartY = Canvas.GetTop(bevel);
                bevel.CaptureMouse();
                // ZIndex 100 draws the lifted element over its neighbours while it passes them.
                Panel.SetZIndex(bevel, 100);
                bevel.Effect = new DropShadowEffect
                {
                    Color = DragD.DragShadowColor,
                    Opacity = DragD.DragShadowOpacity,
                    BlurRadius = DragD.DragShadowBlurRadius,
                    ShadowDepth = DragD.DragShadowDepth,
                    Direction = 270
                };
                AnimateScale(bevel, DragD.DragPreviewScale);
                // Handled stops the press from reaching reorderBorder, whose handler leaves
                // reorder mode on presses that are not part of a drag.
                e.Handled = true;
            };

            // 🔥 Плавный drag: inline-режим (без перестройки Canvas во время перетаскивания)
            bevel.MouseMove += (_, e) =>
            {
                // ★ Находим элемент заново по ссылке → индексы не протухают при перестановке
                int liveIndex = _reorderElements.IndexOf(bevel);
                // Moves on other elements, or with no drag in progress, return here; after swaps
                // the dragged bevel's live index still equals _dragIndex because its reference
                // moved along with it.
                if (_dragIndex < 0 || liveIndex != _dragIndex) return;

                // 1. Перемещаем элемент мгновенно за курсором (где бы он ни был)
                var mousePos = e.GetPosition(_reorderCanvas);
                // The element follows the cursor by the mouse delta since the last reference
                // point, so grabbing it off-center does not make it jump.
                double deltaX = mousePos.X - _dragMouseStart.X;
                double deltaY = mousePos.Y - _dragMouseStart.Y;
                double newX = _dragElStartX + deltaX;
                double newY = _dragElStartY + deltaY;
                Canvas.SetLeft(bevel, newX);
                Canvas.SetTop(bevel, newY);

                // 2. Проверяем слот под центром ПЕРЕТАСКИВАЕМОГО элемента
                double dropWidth = _reorderWidths[_dragIndex];
                // The slot test uses the element's center and its own width, not the cursor
                // position.
                double dropCenterX = newX + dropWidth / 2.0;
                double dropCenterY = newY + btnH / 2.0;
                int targetSlot = FindNearestSlot(dropCenterX, dropCenterY, btnH);

                // A result of -1 means no slot is close enough, and the element's own slot is
                // ignored, so nothing changes until its center nears another slot.
                if (targetSlot >= 0 && targetSlot < _reorderSymbols.Count && targetSlot != _dragIndex)
                {
                    // 🔒 Валидация секций!
                    bool isCustom = _reorderIsCustom[_dragIndex];
                    // A move across the base/custom boundary is ignored without any change; the
                    // element still follows the cursor and snaps back to its own slot on release.
                    if (isCustom && targetSlot < _reorderBaseCount) return; // Кастом → base: запрещено
                    if (!isCustom && targetSlot >= _reorderBaseCount) return; // Base → custom: запрещено

                    // 🔥 Конвейерная перестановка элементов:
                    // шаг за шагом меняем содержимое соседних слотов (вперёд или назад до targetSlot)
                    int step = targetSlot > _dragIndex ? 1 : -1;
                    // Moving one step at a time shifts every item between the two slots by one.
                    // Example: dragging from 2 to 5 swaps 2↔3, 3↔4 and 4↔5, so the former items 3,
                    // 4 and 5 end at 2, 3 and 4 and the dragged one ends at 5.
                    while (_dragIndex != targetSlot)
                    {
                        int next = _dragIndex + step;
                        // Меняем местами ВЕСЬ контент слота: символ, кастом-статус, ШИРИНУ и View
                        (_reorderSymbols[_dragIndex], _reorderSymbols[next]) =
                            (_reorderSymbols[next], _reorderSymbols[_dragIndex]);
                        (_reorderIsCustom[_dragIndex], _reorderIsCustom[next]) =
                            (_reorderIsCustom[next], _reorderIsCustom[_dragIndex]);
                        (_reorderWidths[_dragIndex], _reorderWidths[next]) =
                            (_reorderWidths[next], _reorderWidths[_dragIndex]);
                        (_reorderElements[_dragIndex], _reorderElements[next]) =
                            (_reorderElements[next], _reorderElements[_dragIndex]); // Меняемся ссылками на View
                        _dragIndex = next; // поднятый отслеживает реальный слот перетаскиваемого
                    }

                    // Пересчитываем все слоты после перестановки (ширины в слотах изменились)
                    RecalculateAllSlots(sz, out canvasW, out canvasH);
                    // Widths now sit in different slots, so rows can wrap differently and the
                    // canvas size can change.
                    _reorderCanvas.Width = canvasW;
                    _reorderCanvas.Height = canvasH;

                    // Новая точка отсчёта drag — текущая позиция поднятого элемента
                    _dragElStartX = Canvas.GetLeft(bevel);
                    _dragElStartY = Canvas.GetTop(bevel);
                    // Resetting the reference point keeps the next delta relative to this moment,
                    // while the dragged element's own position stays as it is.
                    _dragMouseStart = mousePos;

                    // Все остальные элементы плавно перелетают на новое место (конвейер)
                    for (int j = 0; j < _reorderElements.Count; j++)
                        if (j != _dragIndex)
                            AnimatePos(_reorderElements[j], _slotPositions[j].left, _slotPositions[j].top);
                }
            };

            bevel.MouseLeftButtonUp += (_, _) =>
            {
                // With no drag in progress there is nothing to drop.
                if (_dragIndex < 0) return;
                int dropIdx = _dragIndex;
                var dropEl = _reorderElements[dropIdx]; // 🔥 берём элемент по ИНДЕКСУ ОТПУСКАНИЯ
                // Capture, z-order and the drag shadow are undone before the snap animation; the
                // drag preview scale remains until the pulse restart below replaces the transform.
                dropEl.ReleaseMouseCapture();
                Panel.SetZIndex(dropEl, 0);
                dropEl.Effect = null;
                // Анимация щелчка в свой финальный слот (конечный пункт)
                AnimatePos(dropEl, _slotPositions[dropIdx].left, _slotPositions[dropIdx].top);
                // Clearing _dragIndex ends the drag for MouseMove and lets the border's exit press
                // work again; CommitReorder then writes the order even when nothing moved.
                _dragIndex = -1;
                CommitReorder();
                // Возвращаем пульсацию ПОСЛЕ завершения анимации
                var pulseTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(Anim.ReorderMoveDurationMs + 20)
                };
                // The one-shot timer waits the move duration plus 20 ms, so the pulse resumes
                // after the snap; it checks _isReorderMode because the mode may have been left in
                // the meantime.
                pulseTimer.Tick += (_, _) =>
                {
                    pulseTimer.Stop();
                    if (_isReorderMode) StartPulse(dropEl);
                };
                pulseTimer.Start();
            };
        }

        // Кнопка +
        var addTb = new TextBlock { 
            Text = "+", FontSize = sz.FontSize * Typo.PlusIconFontScale, FontWeight = Typo.PlusIconFontWeight,
            FontFamily = new FontFamily(Typo.FontFamily), Foreground = new SolidColorBrush(Typo.TextColor),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // The + is drawn dimmed, has no handlers and is placed at the extra final slot with index
        // count.
        var addBevel = CreateBevelBorder(sz, "blue", btnH, btnH, child: addTb);
        addBevel.Opacity = DragD.AddButtonDisabledOpacity; // ← 📉 Затемнённый Add в режиме reorder
        Canvas.SetLeft(addBevel, _slotPositions[count].left);
        Canvas.SetTop(addBevel, _slotPositions[count].top);
        _reorderCanvas.Children.Add(addBevel);

        // The card stacks the canvas and, for a temporary palette, the same save bar that the
        // normal layout shows.
        var card = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        card.Children.Add(_reorderCanvas);
        if (VM.IsCustomTemporary && !string.IsNullOrEmpty(VM.TemporaryCustomCharacters))
            card.Children.Add(CreateSavePaletteBar(sz));

        var bgColor = Win.BackgroundColor;
        var reorderBorder = new Border
        {
            CornerRadius = new CornerRadius(sz.WindowCornerRadius),
            Background = new SolidColorBrush(Color.FromArgb(Win.BackgroundOpacity, bgColor.R, bgColor.G, bgColor.B)),
            BorderBrush = new SolidColorBrush(Win.ReorderBorderColor),
            BorderThickness = new Thickness(Win.ReorderBorderWidth),
            Padding = new Thickness(sz.WindowContentPadding, sz.WindowContentPadding, sz.WindowContentPadding, sz.WindowContentPadding + sz.WindowBottomExtra),
            Child = card
        };
        // A press that reaches the border while nothing is being dragged, on its padding or on an
        // empty canvas area, leaves reorder mode.
        reorderBorder.MouseLeftButtonDown += (_, e) =>
        {
            if (_dragIndex < 0) { ExitReorderMode(); e.Handled = true; }
        };
        reorderBorder.Margin = new Thickness(sz.WindowOverflowPadding);  // overflow for enlarged buttons

        var grid = new Grid();
        grid.Children.Add(reorderBorder);

        // Pagination dots overlaid at bottom-center
        var dots = CreatePaginationDots(sz);
        if (dots != null)
            grid.Children.Add(dots);
        Content = grid;
    }

    // ── Антиджиттер: поиск ближайшего слота по предвычисленным позициям ──
    private int FindNearestSlot(double cx, double cy, double btnHeight)
    {
        // Only symbol slots are checked, never the + slot. A slot qualifies when the center lies
        // within 60% of max(width, height) horizontally and within 65% of the height vertically,
        // and the nearest qualifying slot wins. Example: a 40×40 slot accepts centers up to 24 px
        // off horizontally and 26 px off vertically; if no slot qualifies, the result is -1.
        int bestSlot = -1;
        double bestDist = double.MaxValue;
        for (int i = 0; i < _reorderSymbols.Count; i++)
        {
            var (left, top) = _slotPositions[i];
            double btnWidth = _reorderWidths[i];
            double centerX = left + btnWidth / 2;
            double centerY = top + btnHeight / 2;
            double dx = cx - centerX;
            double dy = cy - centerY;
            // Асимметричный допуск: больше по ширине, чем по высоте
            double toleranceX = Math.Max(btnWidth, btnHeight) * 0.6;
            double toleranceY = btnHeight * 0.65;
            if (Math.Abs(dx) <= toleranceX && Math.Abs(dy) <= toleranceY)
            {
                double dist = Math.Sqrt(dx * dx + dy * dy);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    bestSlot = i;
                }
            }
        }
        return bestSlot;
    }

    // ── Пульсация: PulseScaleMax ↔ PulseScaleMin, Forever + Reverse ──
    private static void StartPulse(FrameworkElement el)
    {
        // A fresh ScaleTransform replaces any RenderTransform the element had, including the drag
        // preview scale, and the centered origin makes the element pulse in place.
        var scale = new ScaleTransform(DragD.PulseScaleMax, DragD.PulseScaleMax);
        el.RenderTransform = scale;
        el.RenderTransformOrigin = new Point(0.5, 0.5);

        // One animation object drives both axes; AutoReverse with Forever swings between
        // PulseScaleMax and PulseScaleMin until StopPulse removes it, and PulseDuration in seconds
        // covers one direction.
        var anim = new DoubleAnimation(DragD.PulseScaleMax, DragD.PulseScaleMin, new Duration(TimeSpan.FromSeconds(DragD.PulseDuration)))
        {
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
            EasingFunction = PulseEase
        };

        scale.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
    }

    private static void StopPulse(FrameworkElement el)
    {
        // Removing the animations would leave the base value PulseScaleMax set at creation, so the
        // scale is put back to 1 explicitly; elements without a ScaleTransform are left alone.
        if (el.RenderTransform is ScaleTransform scale)
        {
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            scale.ScaleX = 1.0;
            scale.ScaleY = 1.0;
        }
    }

    // ── Мгновенно убирает любую анимацию позиции с элемента и фиксирует текущее значение ──
    // Вызывать ПЕРЕД захватом мыши: иначе курсор печатает поверх летящей анимации → дерганность.
    private static void ClearPosAnimation(FrameworkElement el)
    {
        // While an animation runs, GetLeft and GetTop return the animated value; removing the
        // animation alone would jump back to the base value, so the value just read is written
        // back as the new base.
        var l = Canvas.GetLeft(el); var t = Canvas.GetTop(el);
        el.BeginAnimation(Canvas.LeftProperty, null);  // ← анимация отменяется СРАЗУ
        el.BeginAnimation(Canvas.TopProperty, null);
        Canvas.SetLeft(el, l);                        // ← и фиксируем реальную позицию
        Canvas.SetTop(el, t);
    }

    // ── Плавная анимация позиции с фиксацией после завершения (FillBehavior.Stop) ──
    // Косметическая плавность при перестановке: элемент едет из старого слота в новый,
    // а по завершении позиция фиксируется прямым SetLeft/SetTop.
    private void AnimatePos(FrameworkElement el, double x, double y)
    {
        // FillBehavior.Stop hands the property back once the animation ends, so each Completed
        // handler removes its animation and stores the target as the base value, and the element
        // stays in its slot.
        var ax = new DoubleAnimation(x, AnimReorderMove) { EasingFunction = EaseOut, FillBehavior = FillBehavior.Stop };
        var ay = new DoubleAnimation(y, AnimReorderMove) { EasingFunction = EaseOut, FillBehavior = FillBehavior.Stop };

        // По завершении анимации снимаем её и явно проставляем конечное значение
        ax.Completed += (_, _) => { el.BeginAnimation(Canvas.LeftProperty, null); Canvas.SetLeft(el, x); };
        ay.Completed += (_, _) => { el.BeginAnimation(Canvas.TopProperty, null); Canvas.SetTop(el, y); };

        el.BeginAnimation(Canvas.LeftProperty, ax);
        el.BeginAnimation(Canvas.TopProperty, ay);
    }

    private static void AnimateScale(FrameworkElement el, double scale)
    {
        // Reuses the element's ScaleTransform when it has one, such as the pulse transform just
        // reset to 1, and otherwise installs a centered one. With the default fill the animation
        // holds its final scale until another transform or animation takes over.
        if (el.RenderTransform is not ScaleTransform st)
        {
            st = new ScaleTransform(1, 1);
            el.RenderTransform = st;
            el.RenderTransformOrigin = new Point(0.5, 0.5);
        }
        var anim = new DoubleAnimation(scale, AnimReorderMove) { EasingFunction = EaseOut };
        st.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
        st.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
    }

    // ── Фиксация перестановки: обновляем палитру из _reorderSymbols ──
    private void CommitReorder()
    {
        // 🔥 Разделяем: base-символы (один символ, суррогатная пара — тоже) и custom (многосимвольные кнопки целиком!)
        var baseChars = new List<char>();
        // Custom entries are kept as whole strings, base entries as their one or two chars.
        var customChars = new List<string>();

        // The current order is walked once and split by the custom flag: each custom label is kept
        // whole, while AddRange copies a base entry's chars one by one, so the base order is
        // rebuilt into one string.
        for (int i = 0; i < _reorderSymbols.Count; i++)
        {
            if (_reorderIsCustom[i])
                customChars.Add(_reorderSymbols[i]); // ← сохраняется как есть!
            else
                baseChars.AddRange(_reorderSymbols[i]);
        }

        // The custom labels are passed as a list to SymbolPalette.JoinSymbols to form the stored
        // custom string.
        var newCustom = SymbolPalette.JoinSymbols(customChars);

        // 🔥 ВРЕМЕННАЯ ПАЛИТРА: обновляем строку напрямую — без вызова PaletteManager!
        if (VM.IsCustomTemporary)
        {
            // For a temporary palette only the custom string is written, to the view model, and
            // PaletteManager is not touched.
            VM.TemporaryCustomCharacters = newCustom;
            return; // ← ничего другого не трогаем, временная палитра остаётся активной
        }

        // Обычная палитра: ищем по Id (не по индексу!)
        var palette = VM.ActivePalette;
        var pm = VM.PaletteManager;
        // The palette is looked up by Id, and if it is no longer in PaletteManager.Palettes
        // nothing is saved.
        var target = pm.Palettes.FirstOrDefault(x => x.Id == palette.Id);
        if (target == null) return;

        target.BaseCharacters = new string(baseChars.ToArray());
        target.CustomCharacters = newCustom; // ← custom-символы сохраняются как есть
        // The edited palette is flagged IsSystem = false, then PaletteManager.NotifyChanged is
        // called once for the whole drop.
        target.IsSystem = false; // 🔒 → editable
        pm.NotifyChanged();
    }

    // ── Выход из reorder-режима → перестройка UI ──
    private void ExitReorderMode()
    {
        // Drag state and the canvas reference are cleared first, so the following RebuildUI takes
        // the normal branch; VM.OnActivePaletteChanged runs before that rebuild.
        _isReorderMode = false;
        _dragIndex = -1;
        _reorderCanvas = null;

        // Перетаскивание окна за фон снова разрешено — ДО перестройки UI
        var kw = ParentKeyboardWindow;
        if (kw != null) kw.IsMovableByBackground = true;

        VM.OnActivePaletteChanged();
        RebuildUI();
    }

    // ── Создание WrapPanel с настроенным maxRowWidth ──

    private static CenteredWrapPanel CreateWrapPanel(DesignSizes.SizeProfile sz)
    {
        // Gives the panel the same row-width limit that ComputeWrapSlots uses for the reorder
        // canvas, along with the item count and spacing.
        return new CenteredWrapPanel
        {
            MaxItemsPerRow = sz.MaxItemsPerRow,
            MaxRowWidth     = GetMaxRowWidth(sz),
            ItemSpacing    = sz.ButtonSpacing
        };
    }

    // ── Кнопка буквы ──

    private UIElement CreateCharButton(string letter, DesignSizes.SizeProfile sz, bool isCustom)
    {
        // Display text, font size and width follow the same rules as BuildReorderUI; the unshifted
        // label is stored with the TextBlock because ToUpper cannot be undone later.
        var displayText = VM.IsShiftPressed ? letter.ToUpper() : letter;
        var fontSize = letter.Length > 1 ? sz.FontSize * Typo.MultiCharFontScale : sz.FontSize;
        var width = CalculateButtonWidth(letter, sz);
        
        var content = new TextBlock
        {
            Text = displayText,
            FontSize = fontSize,
            FontWeight = Typo.SymbolFontWeight,
            FontFamily = new FontFamily(Typo.FontFamily),
            Foreground = new SolidColorBrush(Typo.TextColor),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, Typo.TextOffsetY, 0, 0)
        };
        _charTextBlocks.Add((content, letter));

        var scheme = isCustom ? "custom" : "base";

        // The button gets the same explicit width as the bevel, so the wrap panel lays it out at
        // the measured width.
        var bevel = CreateBevelBorder(sz, scheme, width, sz.ButtonSide, content);

        // быстрый одиночный клик — вставляем
        var button = new Button
        {
            Content = bevel,
            Style = InvisibleButtonStyle(),
            Width = width,
            Height = sz.ButtonSide
        };
        // The guard keeps a Click that arrives while reorder mode is on from typing the symbol.
        // Case is decided at click time from IsShiftPressed, and auto-hide toggles only while the
        // keyboard is visible, so it never reopens it.
        button.Click += (_, _) =>
        {
            if (_isReorderMode) return;
            var textToInsert = VM.IsShiftPressed ? letter.ToUpper() : letter;
            InputInjector.InsertText(textToInsert);
            if (VM.AutoHideAfterInput && VM.IsKeyboardVisible)
                VM.ToggleKeyboard();
        };

        // длинное нажатие (LongPressDuration) — войти в reorder-режим
        DispatcherTimer? longPressTimer = null;

        // Each press starts a fresh timer and stops any earlier one, and reorder mode starts if
        // the timer fires before release or leave. LongPressDuration is in seconds, hence the ×
        // 1000. Preview events are used because Button handles the plain mouse-down itself.
        button.PreviewMouseLeftButtonDown += (_, _) =>
        {
            longPressTimer?.Stop();
            longPressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(DragD.LongPressDuration * 1000.0) };
            longPressTimer.Tick += (_, _) =>
            {
                longPressTimer.Stop();
                _isReorderMode = true;
                RebuildUI();
            };
            longPressTimer.Start();
        };
        button.PreviewMouseLeftButtonUp += (_, _) => longPressTimer?.Stop();
        button.MouseLeave += (_, _) => longPressTimer?.Stop();

        // ПКМ — контекстное меню
        button.ContextMenu = new ContextMenu();
        // The right-click menu deletes this exact label through VM.DeleteCharacter.
        var deleteItem = new MenuItem { Header = VM.Localization.String("delete") };
        deleteItem.Click += (_, _) => VM.DeleteCharacter(letter);
        button.ContextMenu.Items.Add(deleteItem);

        return button;  // ← Button: клик = вставка
    }

    // ── Кнопка добавления (+) или инлайн-форма ──

    private UIElement CreateAddButton(DesignSizes.SizeProfile sz, bool isCustom)
    {
        // When the add form belongs to this section, the form takes the place of the + entirely.
        if (_isAddingMode && _activeAddingSection == (isCustom ? 1 : 0))
            return CreateInlineAddForm(sz, isCustom);

        var plusTb = new TextBlock
        {
            Text = "+",
            FontSize = sz.FontSize * Typo.PlusIconFontScale,
            FontWeight = Typo.PlusIconFontWeight,
            FontFamily = new FontFamily(Typo.FontFamily),
            Foreground = new SolidColorBrush(Typo.TextColor),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        var plusBevel = CreateBevelBorder(sz, "blue", sz.ButtonSide, sz.ButtonSide, child: plusTb);

        var addButton = new Button
        {
            Content = plusBevel,
            Style = InvisibleButtonStyle(),
            Width = sz.ButtonSide,
            Height = sz.ButtonSide
        };
        addButton.Click += (_, _) =>
        {
            // Entering add mode lets the window take activation so the TextBox can receive keys,
            // then rebuilds so this same method returns the form. Focus is requested at Loaded
            // priority because the new TextBox is not yet in a loaded tree right after RebuildUI.
            _isAddingMode = true;
            _activeAddingSection = isCustom ? 1 : 0;
            ParentKeyboardWindow?.SetAllowActivation(true);
            RebuildUI();
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                _addTextBox?.Focus();
                Keyboard.Focus(_addTextBox);
            }));
        };

        return addButton;
    }

    // ── Инлайн-форма ввода ──

    private UIElement CreateInlineAddForm(DesignSizes.SizeProfile sz, bool isCustom)
    {
        // The form starts transparent and shrunk to FormInitialScale, and it is animated to full
        // opacity and scale once loaded.
        var formPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Opacity = 0,
            RenderTransform = new ScaleTransform(Anim.FormInitialScale, Anim.FormInitialScale),
            RenderTransformOrigin = new Point(0.5, 0.5)
        };

        // The width is ButtonSide × TextFieldWidthMultiplier + TextFieldWidthExtra; the bevel
        // repeats the same formula, so the TextBox fills it exactly.
        var textField = new TextBox
        {
            Width = sz.ButtonSide * sz.TextFieldWidthMultiplier + sz.TextFieldWidthExtra,
            Height = sz.ButtonSide,
            FontSize = sz.FontSize,
            FontFamily = new FontFamily(Typo.FontFamily),
            MaxLength = Bd.MaxCustomSymbolLength,  // лимит символов на кастомную кнопку
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = System.Windows.Media.Brushes.Transparent,
            Foreground = new SolidColorBrush(Typo.TextColor),
            BorderThickness = new Thickness(0),
            CaretBrush = new SolidColorBrush(Typo.TextColor),
            Padding = new Thickness(sz.TextFieldHorizontalPadding, 0, sz.TextFieldHorizontalPadding, 0)
        };

        var textBevel = CreateBevelBorder(sz, "custom", sz.ButtonSide * sz.TextFieldWidthMultiplier + sz.TextFieldWidthExtra, sz.ButtonSide, child: textField);
        // Kept for ConfirmAddSymbol and for the focus call queued by the + click.
        _addTextBox = textField;
        textField.KeyDown += (_, e) =>
        {
            // Enter confirms and Escape cancels; both rebuild the UI, which discards this TextBox.
            if (e.Key == Key.Enter) { ConfirmAddSymbol(isCustom); e.Handled = true; }
            if (e.Key == Key.Escape) { CancelAddMode(); e.Handled = true; }
        };

        formPanel.Children.Add(textBevel);
        formPanel.Children.Add(CreateFormSpacing(sz.InlineFormSpacing));
        formPanel.Children.Add(CreateIconButton(sz, "✓", "blue", () => ConfirmAddSymbol(isCustom)));
        formPanel.Children.Add(CreateFormSpacing(sz.InlineFormSpacing));
        formPanel.Children.Add(CreateIconButton(sz, "✕", "red", CancelAddMode));

        // Animate in
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
        {
            var anim = new DoubleAnimation(1, AnimFormAppear) { EasingFunction = EaseOut };
            formPanel.BeginAnimation(OpacityProperty, anim);
            if (formPanel.RenderTransform is ScaleTransform st)
            {
                var sa = new DoubleAnimation(1, AnimFormAppear) { EasingFunction = EaseOut };
                st.BeginAnimation(ScaleTransform.ScaleXProperty, sa);
                st.BeginAnimation(ScaleTransform.ScaleYProperty, sa);
            }
        }));

        return formPanel;
    }

    // ── Кнопка сохранения палитры (под временной open-sheet) ──

    private UIElement CreateSavePaletteBar(DesignSizes.SizeProfile sz)
    {
        // Returns a save button or, while _isSavingPalette is set, a name field with confirm and
        // cancel buttons; both RebuildUI and BuildReorderUI place it under the symbols for a
        // temporary palette.
        var bar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, sz.ContentVStackSpacing, 0, 0)
        };

        if (_isSavingPalette)
        {
            // Инлайн-форма ввода имени
            var placeholder = new TextBlock
            {
                Text = VM.Localization.String("palette_name_placeholder"),
                FontSize = sz.FontSize * Typo.SaveButtonFontScale,
                FontFamily = new FontFamily(Typo.FontFamily),
                Foreground = new SolidColorBrush(Typo.PlaceholderTextColor),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };

            var nameField = new TextBox
            {
                Width = sz.ButtonSide * sz.SaveFieldWidthMultiplier + sz.TextFieldWidthExtra,
                Height = sz.ButtonSide,
                FontSize = sz.FontSize,
                FontFamily = new FontFamily(Typo.FontFamily),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = new SolidColorBrush(Typo.TextColor),
                BorderThickness = new Thickness(0),
                CaretBrush = new SolidColorBrush(Typo.TextColor),
                Padding = new Thickness(sz.TextFieldHorizontalPadding, 0, sz.TextFieldHorizontalPadding, 0)
            };

            // The placeholder shares one Grid cell with the transparent TextBox drawn above it,
            // and it is collapsed as soon as the field holds text.
            nameField.TextChanged += (_, _) =>
                placeholder.Visibility = string.IsNullOrEmpty(nameField.Text)
                    ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            var grid = new Grid { Width = sz.ButtonSide * sz.SaveFieldWidthMultiplier + sz.TextFieldWidthExtra, Height = sz.ButtonSide };
            grid.Children.Add(placeholder);
            grid.Children.Add(nameField);

            var nameBevel = CreateBevelBorder(sz, "custom", sz.ButtonSide * sz.SaveFieldWidthMultiplier + sz.TextFieldWidthExtra, sz.ButtonSide, child: grid);
            _saveTextBox = nameField;
            nameField.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter) { ConfirmSavePalette(); e.Handled = true; }
                if (e.Key == Key.Escape) { CancelSavePaletteMode(); e.Handled = true; }
            };

            bar.Children.Add(nameBevel);
            bar.Children.Add(CreateFormSpacing(sz.InlineFormSpacing));
            bar.Children.Add(CreateIconButton(sz, "✓", "blue", ConfirmSavePalette));
            bar.Children.Add(CreateFormSpacing(sz.InlineFormSpacing));
            bar.Children.Add(CreateIconButton(sz, "✕", "red", CancelSavePaletteMode));

            // Activation and focus are requested after load on every rebuild in saving mode,
            // because each rebuild creates a new TextBox.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                // 🔥 Окно должно принимать фокус для ввода имени!
                ParentKeyboardWindow?.SetAllowActivation(true);
                _saveTextBox?.Focus();
                Keyboard.Focus(_saveTextBox);
            }));
        }
        else
        {
            // Кнопка сохранения палитры
            var saveLabel = new TextBlock
            {
                Text = VM.Localization.String("save_palette"),
                FontSize = sz.FontSize * Typo.SaveButtonFontScale,
                FontWeight = FontWeights.Medium,
                FontFamily = new FontFamily(Typo.FontFamily),
                Foreground = new SolidColorBrush(Typo.TextColor),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(sz.TextFieldHorizontalPadding * 2, 0, sz.TextFieldHorizontalPadding * 2, 0)
            };

            // Width 0 leaves the bevel unsized, so the button grows with the label text and its
            // margins.
            var saveBevel = CreateBevelBorder(sz, "blue", 0, sz.ButtonSide, child: saveLabel);
            var saveButton = new Button
            {
                Content = saveBevel,
                Style = InvisibleButtonStyle(),
                Height = sz.ButtonSide
            };
            // The click only sets the flag and rebuilds; the name form comes from this same method
            // on the next build.
            saveButton.Click += (_, _) =>
            {
                _isSavingPalette = true;
                ParentKeyboardWindow?.SetAllowActivation(true);
                RebuildUI();
            };
            bar.Children.Add(saveButton);
        }

        return bar;
    }

    // ── Инлайн-форма: подтверждение/отмена ──

    private void ConfirmAddSymbol(bool isCustom)
    {
        // Input that is empty after trimming adds nothing, but the form still closes.
        var text = _addTextBox?.Text?.Trim() ?? "";
        if (!string.IsNullOrEmpty(text))
            VM.AddSymbol(text, isCustom);
        CancelAddMode();
    }

    private void CancelAddMode()
    {
        _isAddingMode = false;
        // Activation is withdrawn only when the save form is closed too, since both forms need
        // keyboard input.
        if (!_isSavingPalette) ParentKeyboardWindow?.SetAllowActivation(false);
        RebuildUI();
    }

    private void ConfirmSavePalette()
    {
        // Unlike the add form, an empty name leaves the name form open; otherwise the palette is
        // saved under the trimmed name and the form closes.
        var text = _saveTextBox?.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(text)) return;
        VM.SaveCustomPalette(text, false);
        CancelSavePaletteMode();
    }

    private void CancelSavePaletteMode()
    {
        _isSavingPalette = false;
        // Mirrors CancelAddMode: activation stays allowed while the add form is still open.
        if (!_isAddingMode) ParentKeyboardWindow?.SetAllowActivation(false);
        RebuildUI();
    }

    // ── Иконка-кнопка (✓, ✕) ──

    private Button CreateIconButton(DesignSizes.SizeProfile sz, string icon, string colorScheme, Action onClick)
    {
        // Builds the square ✓ and ✕ buttons of both inline forms; colorScheme picks the bevel
        // colours and onClick runs on Click.
        var tb = new TextBlock
        {
            Text = icon,
            FontSize = sz.FontSize * Typo.IconFontScale,
            FontWeight = Typo.IconFontWeight,
            FontFamily = new FontFamily(Typo.FontFamily),
            Foreground = new SolidColorBrush(Typo.TextColor),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        var container = CreateBevelBorder(sz, colorScheme, sz.ButtonSide, sz.ButtonSide, child: tb);
        var btn = new Button
        {
            Content = container,
            Style = InvisibleButtonStyle(),
            Width = sz.ButtonSide,
            Height = sz.ButtonSide
        };
        btn.Click += (_, _) => onClick();
        return btn;
    }

    // ── Кнопка закрытия (X) ─────────────────────────────────
    // Circular close button on the top-right corner of the keyboard.
    // Uses WindowOverflowPadding margin and an offset from the corner.

    private UIElement CreateCloseButton(DesignSizes.SizeProfile sz)
    {
        var crossTb = new TextBlock
        {
            Text = "✕",
            FontSize = CloseBtn.IconSize,
            FontWeight = CloseBtn.IconWeight,
            Foreground = new SolidColorBrush(CloseBtn.IconColor),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        // A CornerRadius of half the size turns the square border into a circle.
        var crossBorder = new Border
        {
            Width = CloseBtn.Size,
            Height = CloseBtn.Size,
            CornerRadius = new CornerRadius(CloseBtn.Size / 2),
            Background = new SolidColorBrush(Win.CloseButtonBackground),
            BorderBrush = new SolidColorBrush(CloseBtn.BorderColor),
            BorderThickness = new Thickness(CloseBtn.BorderWidth),
            Child = crossTb
        };
        crossBorder.HorizontalAlignment = HorizontalAlignment.Right;
        // The top margin is the overflow padding plus OffsetY and the right margin is the padding
        // minus OffsetX, so a positive OffsetX pushes the button further out past the keyboard
        // edge. Example: padding 10, OffsetY 2 and OffsetX 4 give 12 from the top and 6 from the
        // right.
        crossBorder.VerticalAlignment = VerticalAlignment.Top;
        // Overflow + offset from the corner
        crossBorder.Margin = new Thickness(0,
            sz.WindowOverflowPadding + CloseBtn.OffsetY,
            sz.WindowOverflowPadding - CloseBtn.OffsetX,
            0);

        var button = new Button
        {
            Content = crossBorder,
            Style = InvisibleButtonStyle(),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top
        };
        // Closing goes through VM.ToggleKeyboard, the same call used for auto-hide.
        button.Click += (_, _) => VM.ToggleKeyboard();
        return button;
    }

    // ── Пагинация (точки внизу окна) ────────────────────────
    // Overlaid on the keyboard window.
    // Only visible when multiple palettes exist.

    private UIElement? CreatePaginationDots(DesignSizes.SizeProfile sz)
    {
        // There is one dot for each fast-switch palette, plus a trailing active dot for a
        // temporary palette. Example: one palette plus a temporary one gives 1 + 1 = 2, so dots
        // are shown, while one palette alone returns null.
        var palettes = VM.PaletteManager.FastSwitchPalettes;
        var isTemp = VM.IsCustomTemporary;
        var activeId = VM.ActivePaletteID;

        // Палитр ≤ 1 и нет временной → без точек
        if (palettes.Count + (isTemp ? 1 : 0) <= 1) return null;

        // The bottom margin places each dot's center OffsetY below the keyboard border's bottom
        // edge. Example: padding 10, size 8 and OffsetY 2 give a margin of 4, a center at 8 and a
        // border edge at 10.
        var dotsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, sz.WindowOverflowPadding - PagDots.Size / 2 - PagDots.OffsetY)
        };

        for (int i = 0; i < palettes.Count; i++)
        {
            // The active dot is found by comparing the Id's string form with ActivePaletteID;
            // while a temporary palette is shown, no listed dot is active.
            bool isActive = !isTemp && palettes[i].Id.ToString() == activeId;
            var dot = CreateDotElement(isActive);
            // idx copies i so each handler keeps its own index and not the loop's final value.
            int idx = i;
            dot.MouseLeftButtonDown += (_, e) =>
            {
                // Reorder mode is left before switching, so the new palette appears in the normal
                // layout; Handled stops the press from bubbling further up.
                if (_isReorderMode) ExitReorderMode(); // ← auto-exit при клике на пагинацию
                VM.SetActivePalette(palettes[idx]);
                e.Handled = true;
            };
            dotsPanel.Children.Add(dot);
        }

        // Если текущая палитра временная → доп. active-точка
        if (isTemp)
        {
            // The temporary palette's dot has no click handler.
            var tempDot = CreateDotElement(true);
            dotsPanel.Children.Add(tempDot);
        }

        return dotsPanel;  // располагается поверх клавиатуры
    }

    private UIElement CreateDotElement(bool isActive)
    {
        var grid = new Grid
        {
            Width = PagDots.Size,
            Height = PagDots.Size,
            Margin = new Thickness(PagDots.Spacing / 2, 0, PagDots.Spacing / 2, 0),
            Cursor = Cursors.Hand
        };

        // An active dot is a single ellipse; an inactive dot draws an InactiveColor ellipse above
        // one filled with the close-button background.
        if (isActive)
        {
            grid.Children.Add(new Ellipse { Width = PagDots.Size, Height = PagDots.Size,
                Fill = new SolidColorBrush(PagDots.ActiveColor) });
        }
        else
        {
            grid.Children.Add(new Ellipse { Width = PagDots.Size, Height = PagDots.Size,
                Fill = new SolidColorBrush(Win.CloseButtonBackground) });
            grid.Children.Add(new Ellipse { Width = PagDots.Size, Height = PagDots.Size,
                Fill = new SolidColorBrush(PagDots.InactiveColor) });
        }

        return grid;
    }

    // ── Bevel border factory (outer frame with shadow + inner gradient) ──

    private Grid CreateBevelBorder(DesignSizes.SizeProfile sz, string colorScheme, double width, double height,
        UIElement? child = null)
    {
        Color topColor, bottomColor;
        // Scheme names that are not matched, including "base", fall through to the base colours.
        switch (colorScheme)
        {
            case "blue":
                topColor = BtnColor.BlueTop;
                bottomColor = BtnColor.BlueBottom;
                break;
            case "red":
                topColor = BtnColor.RedTop;
                bottomColor = BtnColor.RedBottom;
                break;
            case "custom":
                topColor = BtnColor.CustomTop;
                bottomColor = BtnColor.CustomBottom;
                break;
            case "glass":
                topColor = BtnColor.GlassTop;
                bottomColor = BtnColor.GlassBottom;
                break;
            default:
                topColor = BtnColor.BaseTop;
                bottomColor = BtnColor.BaseBottom;
                break;
        }

        // 🔥 WPF layering: [ shadow+bevel-gradient | inner-gradient(margin) ]
        var outer = new Grid();

        // Outer frame — always the bevel gradient; the scheme colours only the inner box
        var outerBorder = new Border
        {
            CornerRadius = new CornerRadius(sz.ButtonCornerRadius),
            Background = new LinearGradientBrush(Bd.BevelTopColor, Bd.BevelBottomColor, 90),
            Effect = new DropShadowEffect
            {
                Color = Bd.ShadowColor,
                Opacity = Bd.ShadowOpacity,
                BlurRadius = Bd.ShadowRadius,
                ShadowDepth = Bd.ShadowOffsetY, // ← дистанция тени
                Direction = 270           //  ← вниз
            }
        };

        // Inner gradient box — градиент схемы, отступает на BevelStrokeWidth
        var innerBorder = new Border
        {
            CornerRadius = new CornerRadius(Math.Max(0, sz.ButtonCornerRadius - sz.BevelStrokeWidth)),
            Background = new LinearGradientBrush(topColor, bottomColor, 90),
            Margin = new Thickness(sz.BevelStrokeWidth),
            Child = child
        };

        // A positive width fixes the outer frame's size, while width 0 leaves both borders sizing
        // to the child, which the save button relies on.
        if (width > 0)
        {
            outerBorder.Width = width;
            outerBorder.Height = height;
        }

        // Both borders share one Grid cell, and the inner one, added second, is drawn on top inset
        // by BevelStrokeWidth, so a rim of the bevel gradient shows around it. Its radius is
        // reduced by the same stroke, for example 8 − 1 = 7 and never below 0, so the two curves
        // stay parallel.
        outer.Children.Add(outerBorder);
        outer.Children.Add(innerBorder);

        return outer;
    }

    private static FrameworkElement CreateFormSpacing(double spacing)
    {
        // An empty Border of fixed width serves as a horizontal gap between form parts.
        return new Border { Width = spacing };
    }

    private static Style InvisibleButtonStyle()
    {
        // The template is a bare ContentPresenter, so the Button draws only its content, with no
        // default chrome, hover or focus visuals, while still raising Click; a new Style is
        // created on every call.
        var style = new Style(typeof(Button));
        var template = new ControlTemplate(typeof(Button));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        template.VisualTree = presenter;
        style.Setters.Add(new Setter(TemplateProperty, template));
        style.Setters.Add(new Setter(CursorProperty, Cursors.Hand));
        style.Setters.Add(new Setter(BackgroundProperty, System.Windows.Media.Brushes.Transparent));
        style.Setters.Add(new Setter(BorderBrushProperty, System.Windows.Media.Brushes.Transparent));
        style.Setters.Add(new Setter(PaddingProperty, new Thickness(0)));
        style.Setters.Add(new Setter(MarginProperty, new Thickness(0)));
        return style;
    }
}
