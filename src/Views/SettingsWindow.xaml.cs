/*
 * Builds a borderless settings window with four tabs: general options, symbol palettes, hotkeys
 * and license. All of its controls are created in code rather than in markup. SetViewModel must be
 * called once before the window is useful: it applies the theme, builds the tab strip and shows
 * the first tab. After that, each user action writes through the view model and then rebuilds the
 * whole tab, so the controls always show fresh state. Rebuilds discard the old controls, so
 * unfinished input (a new palette name, a typed license key, the last activation result) is kept
 * in fields and restored on the next build.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using CustomVKBw.ViewModels;
using WinColor = System.Windows.Media.Color;
using WinBrushes = System.Windows.Media.Brushes;
using WinButton = System.Windows.Controls.Button;
using WinCanvas = System.Windows.Controls.Canvas;
using WinGrid = System.Windows.Controls.Grid;

namespace CustomVKBw.Views
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// View model that every tab builder and handler reads and writes through. It is assigned
        /// only in SetViewModel, so no tab can be built before that call.
        /// </summary>
        private KeyboardViewModel _vm;
        /// <summary>
        /// Index of the tab on screen, 0 to 3 in the order general, palettes, hotkeys, license. The
        /// palette-change handler reads it to decide whether the palette list needs rebuilding.
        /// </summary>
        private int _selectedTab;
        /// <summary>
        /// Sizes the segment arrays and bounds every tab loop. The tab-name arrays and the switch
        /// in SelectTab each have exactly this many entries, so all of them must change together.
        /// </summary>
        private const int TabCount = 4;

        /// <summary>
        /// True while the "new custom palette" row is shown as a name editor instead of an add
        /// button. It lives in a field because BuildPalettesTab recreates the row from scratch on
        /// every rebuild.
        /// </summary>
        private bool _isCreatingNewPalette;
        /// <summary>
        /// Text typed into the new-palette box. It is copied on every keystroke so a rebuild can
        /// refill the box and keep the placeholder and Save opacity consistent.
        /// </summary>
        private string _newPaletteName = "";
        /// <summary>
        /// License key typed so far. It survives license-tab rebuilds, and ActivateCurrentKeyAsync
        /// sends exactly this string.
        /// </summary>
        private string _licenseKeyInput = "";
        /// <summary>
        /// True while an activate or deactivate call is awaited. It blocks a second call and makes
        /// the license tab draw its buttons dimmed with an arrow cursor.
        /// </summary>
        private bool _isActivating;
        /// <summary>
        /// Localization key returned by the last activate or deactivate call. When it is non-empty,
        /// the license tab shows a banner for it. Only the next activation or deactivation replaces
        /// it, so the banner reappears when the user returns to the tab.
        /// </summary>
        private string _activationMessageKey = "";

        /// <summary>
        /// One border and one label per tab. BuildSegmentedControl fills both arrays, and SelectTab
        /// and UpdateSegmentLabels index them, so those two methods fail until the strip is built.
        /// </summary>
        private readonly Border[] _segmentBorders = new Border[TabCount];
        private readonly TextBlock[] _segmentLabels = new TextBlock[TabCount];

        public SettingsWindow()
        {
            // Loads the markup that defines the named parts used below (WindowBorder, RootGrid,
            // SegmentGrid, TabContent, FooterText, CloseBtn). Tab content only appears after
            // SetViewModel.
            InitializeComponent();
        }

        /// <summary>
        /// Connects the window to its view model and shows the first tab. Each call also adds
        /// another palette-change handler, so it is meant to be called once per window.
        /// </summary>
        public void SetViewModel(KeyboardViewModel vm)
        {
            _vm = vm;
            // The order matters: the theme sets sizes and the scroll bar style first, the segment
            // arrays must exist before SelectTab indexes them, and SelectTab(0) finally builds the
            // general tab into TabContent.
            ApplyDarkTheme();
            BuildSegmentedControl();
            UpdateFooter();
            SelectTab(0);

            // Rebuilds the palette list when the palette manager reports any property change, but
            // only if the palettes tab is showing. Other tabs read palette data fresh when they
            // are next selected.
            _vm.PaletteManager.PropertyChanged += (_, _) =>
            {
                // The rebuild is queued at background priority instead of run inline. It therefore
                // happens after the click handler that caused the change has finished, and several
                // changes raised in one action each queue their own rebuild.
                if (_selectedTab == 1)
                    Dispatcher.BeginInvoke(new Action(BuildPalettesTab), System.Windows.Threading.DispatcherPriority.Background);
            };
        }

        // ==================== Theme ====================

        private void ApplyDarkTheme()
        {
            // Window size, corner radius, shadow margin and colours all come from the shared
            // design constants. The root grid is made transparent so only the rounded WindowBorder
            // paints.
            Width = Helpers.Design.Settings.WindowWidth;
            Height = Helpers.Design.Settings.WindowHeight;
            WindowBorder.CornerRadius = new CornerRadius(Helpers.Design.Settings.WindowCornerRadius);
            WindowBorder.Margin = new Thickness(Helpers.Design.Settings.WindowShadowMargin);
            WindowBorder.Background = new SolidColorBrush(Helpers.Design.Settings.Background);
            RootGrid.Background = WinBrushes.Transparent;
            SegmentContainer.Background = new SolidColorBrush(Helpers.Design.Settings.SegmentBackground);
            SegmentContainer.Height = Helpers.Design.Settings.SegmentHeight;
            SegmentContainer.CornerRadius = new CornerRadius(Helpers.Design.Settings.SegmentCornerRadius);
            FooterText.Foreground = new SolidColorBrush(Helpers.Design.Settings.SecondaryTextColor);

            // Registered before any tab is built, so the scroll viewer created by the palettes tab
            // picks up the custom bar.
            ApplyGlobalScrollBarStyle();

            // Replaces the close button's template with a bare ContentPresenter. This drops the
            // default button chrome and hover background, leaving only the glyph, whose colour the
            // enter and leave handlers swap.
            var btnStyle = new Style(typeof(WinButton));
            var ctpl = new ControlTemplate(typeof(WinButton));
            ctpl.VisualTree = new FrameworkElementFactory(typeof(ContentPresenter));
            btnStyle.Setters.Add(new Setter(WinButton.TemplateProperty, ctpl));
            CloseBtn.Style = btnStyle;
            CloseBtn.Background = WinBrushes.Transparent;
            CloseBtn.Foreground = new SolidColorBrush(Helpers.Design.Settings.SecondaryTextColor);
            CloseBtn.BorderThickness = new Thickness(0);
            // Close ends the window. Nothing here saves state on close; each tab saves or applies
            // changes as they are made.
            CloseBtn.Click += (_, _) => Close();
            CloseBtn.MouseEnter += (_, _) => CloseBtn.Foreground = new SolidColorBrush(Helpers.Design.Settings.TextColor);
            CloseBtn.MouseLeave += (_, _) => CloseBtn.Foreground = new SolidColorBrush(Helpers.Design.Settings.SecondaryTextColor);
        }

        /// <summary>Global ScrollBar style applied to every scroll bar in this window.</summary>
        private void ApplyGlobalScrollBarStyle()
        {
            // Markup for the scroll bar style, with design values interpolated into it. Doubled
            // braces are escapes for the interpolated string, so the parsed text contains
            // single-brace x:Type markup extensions. The thumb border is named so its hover
            // trigger can change just the thumb colour.
            var xaml = $@"
        <Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
               xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
               TargetType='{{x:Type ScrollBar}}'>
            <Setter Property='Width' Value='{Helpers.Design.ScrollBar.Width}'/>
            <Setter Property='MinWidth' Value='{Helpers.Design.ScrollBar.Width}'/>
            <Setter Property='Background' Value='{Helpers.Design.ScrollBar.TrackBackgroundHex}'/>
            <Setter Property='Template'>
                <Setter.Value>
                    <ControlTemplate TargetType='{{x:Type ScrollBar}}'>
                        <Grid Background='{Helpers.Design.ScrollBar.TrackBackgroundHex}' Width='{Helpers.Design.ScrollBar.Width}'>
                            <Track x:Name='PART_Track' IsDirectionReversed='True'>
                                <Track.Thumb>
                                    <Thumb>
                                        <Thumb.Template>
                                            <ControlTemplate TargetType='{{x:Type Thumb}}'>
                                                <Border x:Name='ThumbBd' Background='{Helpers.Design.ScrollBar.ThumbBackgroundHex}'
                                                        CornerRadius='{Helpers.Design.ScrollBar.ThumbCornerRadius}' Margin='1'/>
                                                <ControlTemplate.Triggers>
                                                    <Trigger Property='IsMouseOver' Value='True'>
                                                        <Setter TargetName='ThumbBd' Property='Background' Value='{Helpers.Design.ScrollBar.ThumbHoverBackgroundHex}'/>
                                                    </Trigger>
                                                </ControlTemplate.Triggers>
                                            </ControlTemplate>
                                        </Thumb.Template>
                                    </Thumb>
                                </Track.Thumb>
                            </Track>
                        </Grid>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>";
            // XamlReader.Parse turns the assembled string into a Style object at runtime. A
            // malformed design value, such as a colour string the parser cannot read, throws here.
            var style = (Style)System.Windows.Markup.XamlReader.Parse(xaml);
            // Keying the resource by the ScrollBar type makes it an implicit style for every
            // scroll bar inside this window, including those created later in code.
            Resources[typeof(System.Windows.Controls.Primitives.ScrollBar)] = style;
        }

        // ==================== Window Dragging ====================

        private void WindowBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // An inner control that set Handled has already consumed the click; the palette and
            // license buttons do this so that clicking them never starts a drag.
            if (e.Handled) return;
            // Anything showing the hand cursor, or sitting inside an element that does, counts as
            // interactive. For example, a click on the TextBlock inside a tab segment finds the
            // segment border's hand cursor and skips the drag.
            if (e.OriginalSource is FrameworkElement fe &&
                (fe.Cursor == Cursors.Hand || FindParentWithCursor(fe, Cursors.Hand) != null)) return;
            // DragMove throws if the left button is not down, so the state is checked first.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        /// <summary>
        /// Walks up the visual tree from the element's parent and returns the first
        /// FrameworkElement whose Cursor is the same cursor object, or null at the root. The child
        /// itself is not tested; the caller checks it separately.
        /// </summary>
        private static DependencyObject FindParentWithCursor(DependencyObject child, System.Windows.Input.Cursor cursor)
        {
            DependencyObject parent = VisualTreeHelper.GetParent(child);
            while (parent != null)
            {
                if (parent is FrameworkElement fe && fe.Cursor == cursor)
                    return parent;
                parent = VisualTreeHelper.GetParent(parent);
            }
            return null;
        }

        // ==================== Segmented Control ====================

        private void BuildSegmentedControl()
        {
            // Tab captions are looked up through localization, so the same keys are read again in
            // UpdateSegmentLabels after a language change.
            string[] tabNames = {
                _vm.Localization.String("general_tab"),
                _vm.Localization.String("palettes_tab"),
                _vm.Localization.String("hotkeys_tab"),
                _vm.Localization.String("license_tab")
            };
            // Clearing first lets the method rebuild the strip without doubling segments; the
            // arrays are overwritten slot by slot.
            SegmentGrid.Children.Clear();
            for (int i = 0; i < TabCount; i++)
            {
                // The for-loop variable is shared by all iterations, so each click handler needs
                // its own copy. Without it, every segment would select index 4 and match no case.
                int index = i;
                // The inner radius is 2 smaller than the container's, and the 3-unit margin keeps
                // the highlight inset from the outer pill.
                var border = new Border
                {
                    CornerRadius = new CornerRadius(Helpers.Design.Settings.SegmentCornerRadius - 2),
                    Margin = new Thickness(3),
                    Cursor = Cursors.Hand,
                    Background = WinBrushes.Transparent
                };
                var label = new TextBlock
                {
                    Text = tabNames[i],
                    FontSize = Helpers.Design.Settings.SegmentFontSize,
                    FontWeight = FontWeights.Medium,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                border.Child = label;
                // Clicking a segment rebuilds that tab even when it is already selected.
                border.MouseLeftButtonDown += (_, _) => SelectTab(index);
                // Places each segment in its own SegmentGrid column, which assumes the markup
                // defines four columns.
                Grid.SetColumn(border, i);
                SegmentGrid.Children.Add(border);
                _segmentBorders[i] = border;
                _segmentLabels[i] = label;
            }
        }

        /// <summary>
        /// Makes the given tab the active one and builds its content into TabContent.
        /// </summary>
        private void SelectTab(int index)
        {
            // Stored before building so the palette-change handler sees the new tab at once.
            _selectedTab = index;
            // Every segment is repainted, not just the old and new ones, so no earlier highlight
            // can survive.
            for (int i = 0; i < TabCount; i++)
            {
                bool isActive = (i == index);
                _segmentBorders[i].Background = isActive
                    ? new SolidColorBrush(Helpers.Design.Settings.SegmentActiveBackground)
                    : WinBrushes.Transparent;
                _segmentLabels[i].Foreground = new SolidColorBrush(isActive
                    ? Helpers.Design.Settings.SegmentActiveTextColor
                    : Helpers.Design.Settings.SegmentTextColor);
            }

            // An index outside 0 to 3 updates the highlight and _selectedTab but leaves the
            // previous content in place.
            switch (index)
            {
                case 0: BuildGeneralTab(); break;
                case 1: BuildPalettesTab(); break;
                case 2: BuildHotkeysTab(); break;
                case 3: BuildLicenseTab(); break;
            }
        }

        /// <summary>
        /// Re-reads the four captions after the app language changes, without rebuilding the
        /// borders or losing the current highlight.
        /// </summary>
        private void UpdateSegmentLabels()
        {
            string[] names = {
                _vm.Localization.String("general_tab"),
                _vm.Localization.String("palettes_tab"),
                _vm.Localization.String("hotkeys_tab"),
                _vm.Localization.String("license_tab")
            };
            for (int i = 0; i < TabCount; i++)
                _segmentLabels[i].Text = names[i];
        }

        /// <summary>
        /// Leaves the footer text blank. It runs at start-up and again after each language change.
        /// </summary>
        private void UpdateFooter()
        {
            FooterText.Text = "";
        }

        // ==================== Helpers ====================

        private static SolidColorBrush Brush(WinColor c) => new SolidColorBrush(c);
        /// <summary>
        /// Each access creates a new brush, so controls never share a brush instance.
        /// </summary>
        private static SolidColorBrush TextBrush => Brush(Helpers.Design.Settings.TextColor);
        private static SolidColorBrush SecondaryBrush => Brush(Helpers.Design.Settings.SecondaryTextColor);
        private static SolidColorBrush ControlBgBrush => Brush(Helpers.Design.Settings.ControlBackground);
        private static SolidColorBrush ControlBorderBrush => Brush(Helpers.Design.Settings.ControlBorderColor);

        // ==================== Tab 1: General ====================

        private void BuildGeneralTab()
        {
            // The tab is rebuilt in full after each choice, so each control simply reflects the
            // view model's current value.
            var panel = new StackPanel();
            panel.Children.Add(SettingsRow(_vm.Localization.String("language"), () =>
            {
                // The labels and values arrays are parallel: the dropdown shows labels[i] and
                // hands values[i] to the callback.
                string[] labels = { _vm.Localization.String("system_auto"), _vm.Localization.String("english"), _vm.Localization.String("russian") };
                string[] values = { "auto", "en", "ru" };
                // Maps the stored language to a dropdown row: "en" selects 1 and "ru" selects 2.
                // "auto" or any other value falls back to row 0, the system option.
                int selectedIndex = _vm.Localization.AppLanguage switch
                {
                    "en" => 1,
                    "ru" => 2,
                    _ => 0
                };
                // The dropdown attaches its change handler only after setting the initial index,
                // so building the tab does not fire this callback.
                return CreateDarkDropdown(labels, values, selectedIndex, val =>
                {
                    // After the language is saved, the captions, the footer and this tab are
                    // rebuilt so every visible string is looked up again in the new language.
                    _vm.Localization.AppLanguage = val;
                    _vm.SaveSettings();
                    UpdateSegmentLabels();
                    UpdateFooter();
                    // Rebuilding swaps in a new dropdown; the one that fired this callback is
                    // discarded along with the rest of the old panel.
                    BuildGeneralTab();
                });
            }));
            panel.Children.Add(CreateDivider());
            panel.Children.Add(SettingsRow(_vm.Localization.String("keyboard_size"), () =>
            {
                // A two-part segmented switch: a padded pill with two equal star columns, one per
                // keyboard size.
                var container = new Border
                {
                    CornerRadius = new CornerRadius(Helpers.Design.Settings.ControlCornerRadius),
                    Background = ControlBgBrush,
                    Padding = new Thickness(2),
                    Width = Helpers.Design.Settings.ControlWidth
                };
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // The highlight comes from an exact string match. A size other than "Compact" or
                // "Full" leaves both halves unhighlighted.
                var compactSeg = CreateMiniSegment(_vm.Localization.String("compact"), _vm.KeyboardSize == "Compact");
                var fullSeg = CreateMiniSegment(_vm.Localization.String("full"), _vm.KeyboardSize == "Full");

                // A click sets the size on the view model and rebuilds so the highlight moves.
                // Clicking the half that is already active sets the same value again.
                compactSeg.MouseLeftButtonDown += (_, _) => { _vm.KeyboardSize = "Compact"; BuildGeneralTab(); };
                fullSeg.MouseLeftButtonDown += (_, _) => { _vm.KeyboardSize = "Full"; BuildGeneralTab(); };

                Grid.SetColumn(compactSeg, 0);
                Grid.SetColumn(fullSeg, 1);
                grid.Children.Add(compactSeg);
                grid.Children.Add(fullSeg);
                container.Child = grid;
                return container;
            }));
            panel.Children.Add(CreateDivider());
            // Each toggle starts from the current setting and writes the new state straight back
            // through the callback. No rebuild is needed because the switch animates itself.
            panel.Children.Add(SettingsRow(_vm.Localization.String("separate_custom"), () =>
                CreateToggleSwitch(_vm.SeparateCustomSymbols, isOn => _vm.SeparateCustomSymbols = isOn)));
            panel.Children.Add(CreateDivider());
            panel.Children.Add(SettingsRow(_vm.Localization.String("auto_hide_after_input"), () =>
                CreateToggleSwitch(_vm.AutoHideAfterInput, isOn => _vm.AutoHideAfterInput = isOn)));
            panel.Children.Add(CreateDivider());
            // The start-up option reads from and writes to the startup manager, not the view
            // model, so the switch shows the real registration state every time the tab is built.
            panel.Children.Add(SettingsRow(_vm.Localization.String("launch_at_startup"), () =>
                CreateToggleSwitch(Services.StartupManager.IsEnabled, isOn => Services.StartupManager.SetEnabled(isOn))));
            // Replacing TabContent's content discards the previous tab's controls and their
            // handlers.
            TabContent.Content = panel;
        }

        /// <summary>
        /// Draws one half of the keyboard-size switch; the caller attaches the click handler. Its
        /// radius is one less than the container's so it fits inside the 2-unit padding.
        /// </summary>
        private Border CreateMiniSegment(string text, bool isActive)
        {
            var seg = new Border
            {
                CornerRadius = new CornerRadius(Helpers.Design.Settings.ControlCornerRadius - 1),
                Background = isActive ? Brush(Helpers.Design.Settings.SegmentActiveBackground) : WinBrushes.Transparent,
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(1),
                Cursor = Cursors.Hand
            };
            seg.Child = new TextBlock
            {
                Text = text,
                FontSize = Helpers.Design.Settings.SegmentFontSize,
                Foreground = isActive ? Brush(Helpers.Design.Settings.SegmentActiveTextColor) : SecondaryBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            return seg;
        }

        /// <summary>
        /// Draws an iOS-style switch on a canvas: a rounded track plus a white thumb. It keeps its
        /// own on/off state in a captured local variable and reports each flip through onChanged.
        /// </summary>
        private UIElement CreateToggleSwitch(bool isOn, Action<bool> onChanged)
        {
            double w = Helpers.Design.Settings.ToggleWidth;
            double h = Helpers.Design.Settings.ToggleHeight;
            // The thumb is 4 smaller than the track height and sits 2 from the top, leaving an
            // equal 2-unit gap above and below it.
            double thumbSize = h - 4;
            bool state = isOn;
            var elCanvas = new WinCanvas { Width = w, Height = h, Cursor = Cursors.Hand };

            var track = new Border
            {
                Width = w,
                Height = h,
                CornerRadius = new CornerRadius(h / 2),
                Background = Brush(state ? Helpers.Design.Settings.ToggleOnColor : Helpers.Design.Settings.ToggleOffColor)
            };
            WinCanvas.SetLeft(track, 0);
            WinCanvas.SetTop(track, 0);
            elCanvas.Children.Add(track);

            var thumb = new Ellipse
            {
                Width = thumbSize,
                Height = thumbSize,
                Fill = WinBrushes.White
            };
            WinCanvas.SetTop(thumb, 2);
            // Off places the thumb 2 from the left and on places it 2 from the right. For a track
            // 40 wide and 22 high, the thumb is 18 and its left edge is 2 when off and 20 when on.
            WinCanvas.SetLeft(thumb, state ? w - thumbSize - 2 : 2);
            elCanvas.Children.Add(thumb);

            // The whole canvas is the hit area, so a click anywhere on the track flips the switch.
            elCanvas.MouseLeftButtonDown += (_, _) =>
            {
                // The local state flips before the visuals and the callback, so onChanged receives
                // the new value.
                state = !state;
                track.Background = Brush(state ? Helpers.Design.Settings.ToggleOnColor : Helpers.Design.Settings.ToggleOffColor);
                WinCanvas.SetLeft(thumb, state ? w - thumbSize - 2 : 2);
                onChanged(state);
            };
            return elCanvas;
        }

        // ==================== Tab 2: Palettes ====================

        private void BuildPalettesTab()
        {
            // The header row and every palette row dock their fixed columns to the right in the
            // same order: delete, additional, then main. Matching widths keep the captions aligned
            // over the indicators.
            var panel = new StackPanel();

            // Column headers
            var headerDock = new DockPanel { Margin = new Thickness(8, 0, 16, 4) };

            // A blank spacer as wide as the delete buttons, so the header columns line up with the
            // rows below.
            var deleteSpacer = new Border { Width = Helpers.Design.Settings.DeleteColumnWidth };
            DockPanel.SetDock(deleteSpacer, Dock.Right);
            headerDock.Children.Add(deleteSpacer);

            var addOnLabel = new TextBlock
            {
                Text = _vm.Localization.String("additional_palette"),
                FontSize = Helpers.Design.Settings.SubCaptionFontSize,
                Foreground = SecondaryBrush,
                Width = Helpers.Design.Settings.AdditionalColumnWidth,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(addOnLabel, Dock.Right);
            headerDock.Children.Add(addOnLabel);

            var mainLabel = new TextBlock
            {
                Text = _vm.Localization.String("main_palette"),
                FontSize = Helpers.Design.Settings.SubCaptionFontSize,
                Foreground = SecondaryBrush,
                Width = Helpers.Design.Settings.MainColumnWidth,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(mainLabel, Dock.Right);
            headerDock.Children.Add(mainLabel);

            // An empty last child fills the remaining width on the left, where the palette names
            // sit in the rows.
            var nameHeader = new Border();
            headerDock.Children.Add(nameHeader);

            panel.Children.Add(headerDock);

            // Scrollable palette list
            var scroll = CreateDarkScrollViewer(Helpers.Design.Settings.PaletteListMaxHeight + 24);
            var list = new StackPanel();
            // scrollToFrame is the row to bring into view after layout: the active palette
            // normally, or the new-palette editor while one is being typed.
            FrameworkElement scrollToFrame = null;
            TextBox newPaletteTextBox = null;

            // Rows follow the palette manager's own order. The active palette is matched by
            // comparing its Id, turned into a string, with the stored active id.
            foreach (var pal in _vm.PaletteManager.Palettes)
            {
                var row = CreatePaletteRow(pal);
                list.Children.Add(row);
                // While the editor is open, the active palette is not scrolled to, so the editor
                // wins.
                if (!_isCreatingNewPalette && pal.Id.ToString() == _vm.ActivePaletteID) scrollToFrame = row;
            }

            // "Add Custom Palette" block
            var newPaletteElement = CreateNewPaletteListItem(out newPaletteTextBox);
            list.Children.Add(newPaletteElement);
            // In creation mode the editor is the scroll target, even when another row matched
            // earlier.
            if (_isCreatingNewPalette) scrollToFrame = newPaletteElement;

            scroll.Content = list;
            panel.Children.Add(scroll);

            // When no palette is active and no editor is open, nothing is scrolled.
            if (scrollToFrame != null)
            {
                // Queued at Loaded priority so the new panel has been measured and arranged before
                // BringIntoView and Focus run. Called inline, the elements would not have a layout
                // yet.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    scrollToFrame.BringIntoView();
                    if (newPaletteTextBox != null)
                    {
                        newPaletteTextBox.Focus();
                        System.Windows.Input.Keyboard.Focus(newPaletteTextBox);
                    }
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }

            // Factory reset restores both the palettes and the hotkey defaults, then re-registers
            // the hotkeys and reactivates the main palette. Any half-typed palette name is dropped
            // first so the rebuilt list shows the plain add button.
            panel.Children.Add(CreateResetButton(_vm.Localization.String("factory_reset"), () =>
            {
                _isCreatingNewPalette = false;
                _newPaletteName = "";
                _vm.PaletteManager.RestoreFactoryDefaults();
                _vm.HotkeySettings.RestoreDefaults();
                ReregisterHotkeys();
                // If the restored set has no main palette, the active palette is left unchanged.
                CustomVKBw.Models.SymbolPalette mainPalette = _vm.PaletteManager.MainPalette;
                if (mainPalette != null)
                    _vm.SetActivePalette(mainPalette);
                BuildPalettesTab();
            }));
            // The palette change handler may queue extra rebuilds of this tab as well; each
            // rebuild replaces the content completely, so repeats are harmless to the layout.
            TabContent.Content = panel;
        }

        /// <summary>
        /// Builds one palette row. The row docks delete, additional and main columns on the right,
        /// with a name-and-preview column filling the rest. Each interactive part marks its click
        /// handled so the window does not start a drag.
        /// </summary>
        private Border CreatePaletteRow(Models.SymbolPalette pal)
        {
            var row = new Border
            {
                CornerRadius = new CornerRadius(Helpers.Design.Settings.ControlCornerRadius),
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 1, 0, 1),
                Background = WinBrushes.Transparent,
                Cursor = Cursors.Hand
            };
            row.MouseEnter += (_, _) => row.Background = Brush(Helpers.Design.Settings.ListItemHoverColor);
            row.MouseLeave += (_, _) => row.Background = WinBrushes.Transparent;

            var dock = new DockPanel();
            // The id is copied into a local so that every handler below captures the id itself
            // rather than the palette object.
            var pid = pal.Id;

            // ---------- Delete Button (Fixed Dimension) ----------
            var delBtn = CreateFixedIconButton("🗑", 12, Helpers.Design.Settings.SecondaryTextColor, Helpers.Design.Settings.DeleteColumnWidth);
            delBtn.ToolTip = _vm.Localization.String("delete");
            // Deletion asks for Yes/No confirmation and does nothing on No.
            delBtn.MouseLeftButtonDown += (_, e) =>
            {
                e.Handled = true;
                if (System.Windows.MessageBox.Show(_vm.Localization.String("delete_palette_confirm"), "EasyGlifi", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    // Whether this palette was the active one is checked before it is deleted.
                    bool isActive = _vm.ActivePaletteID == pid.ToString();
                    _vm.PaletteManager.DeletePalette(pid);
                    if (isActive)
                    {
                        // When the active palette is deleted, the main palette takes over. If
                        // there is no main palette, the first remaining palette does; if the list
                        // is empty, the active id is set to a literal "customEmpty" and the
                        // temporary characters are cleared.
                        var fallback = _vm.PaletteManager.MainPalette ?? _vm.PaletteManager.Palettes.FirstOrDefault();
                        if (fallback != null)
                            _vm.SetActivePalette(fallback);
                        else
                        {
                            _vm.ActivePaletteID = "customEmpty";
                            _vm.TemporaryCustomCharacters = "";
                        }
                    }
                    BuildPalettesTab();
                }
            };
            DockPanel.SetDock(delBtn, Dock.Right);
            dock.Children.Add(delBtn);

            // ---------- Additional palette radio button (Fixed Dimension) ----------
            Border addOnIndicator;
            // The main palette cannot also be an additional one. It gets an invisible,
            // non-clickable placeholder of the same size so its row's columns stay aligned with
            // the others.
            if (pal.IsMain)
            {
                addOnIndicator = new Border
                {
                    Width = Helpers.Design.Settings.AdditionalColumnWidth,
                    Height = 24,
                    Opacity = 0,
                    IsHitTestVisible = false
                };
            }
            else
            {
                // Filled circle when the palette is additional, outlined circle otherwise. Both
                // show a "+".
                addOnIndicator = pal.IsAdditional
                    ? CreateCircleButton(Helpers.Design.Settings.AdditionalColor, "+", Helpers.Design.Settings.AdditionalColumnWidth, true)
                    : CreateCircleButton(Helpers.Design.Settings.InactiveCheckColor, "+", Helpers.Design.Settings.AdditionalColumnWidth, false);

                addOnIndicator.ToolTip = _vm.Localization.String("add_to_quick_access");
                // Toggling asks the palette manager to flip the additional flag, then rebuilds the
                // list to redraw the circles.
                addOnIndicator.MouseLeftButtonDown += (_, e) =>
                {
                    e.Handled = true;
                    _vm.PaletteManager.ToggleAdditional(pid);
                    BuildPalettesTab();
                };
            }
            DockPanel.SetDock(addOnIndicator, Dock.Right);
            dock.Children.Add(addOnIndicator);

            // ---------- Main palette radio button (Fixed Dimension) ----------
            var mainIndicator = pal.IsMain
                ? CreateCircleButton(Helpers.Design.Settings.MainCheckColor, "✓", Helpers.Design.Settings.MainColumnWidth, true)
                : CreateCircleButton(Helpers.Design.Settings.InactiveCheckColor, "", Helpers.Design.Settings.MainColumnWidth, false);

            // Clicking the main circle makes this palette the main one and also activates it.
            // First throws if the id is no longer in the list.
            mainIndicator.ToolTip = _vm.Localization.String("set_as_main");
            mainIndicator.MouseLeftButtonDown += (_, e) =>
            {
                e.Handled = true;
                _vm.PaletteManager.SetMain(pid);
                // SetActivePalette receives the palette object found again by id after SetMain,
                // not the object this row was built from.
                _vm.SetActivePalette(_vm.PaletteManager.Palettes.First(p => p.Id == pid));
                BuildPalettesTab();
            };
            DockPanel.SetDock(mainIndicator, Dock.Right);
            dock.Children.Add(mainIndicator);

            // ---------- Name block (Fills remaining width) ----------
            var nameCol = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // The palette's name is passed through the localization lookup as a key. What appears
            // for a name that has no entry depends on the localization service.
            nameCol.Children.Add(new TextBlock
            {
                Text = _vm.Localization.String(pal.Name),
                FontSize = Helpers.Design.Settings.BodyFontSize,
                Foreground = TextBrush
            });
            // Long previews are cut to 34 characters plus "...". A 40-character preview shows as
            // 37 characters; one of 34 or fewer is shown whole.
            string previewText = pal.CleanPreviewText;
            if (previewText.Length > 34) previewText = previewText.Substring(0, 34) + "...";
            nameCol.Children.Add(new TextBlock
            {
                Text = previewText,
                FontSize = Helpers.Design.Settings.SubCaptionFontSize,
                Foreground = SecondaryBrush
            });
            // Clicking the name or preview does the same as the main circle: make main, activate,
            // rebuild.
            nameCol.MouseLeftButtonDown += (_, e) =>
            {
                e.Handled = true;
                _vm.PaletteManager.SetMain(pid);
                _vm.SetActivePalette(_vm.PaletteManager.Palettes.First(p => p.Id == pid));
                BuildPalettesTab();
            };
            // Added last, so the DockPanel gives it all the width left after the three fixed
            // columns.
            dock.Children.Add(nameCol);

            row.Child = dock;
            return row;
        }

        /// <summary>
        /// Returns the last list item: a clickable "custom palette" row when not creating, or a
        /// name box with Cancel and Save while creating. createdTextBox is set only in the second
        /// case, so the caller can focus it.
        /// </summary>
        private FrameworkElement CreateNewPaletteListItem(out TextBox createdTextBox)
        {
            // An out parameter must be assigned on every path, so it starts as null for the button
            // branch.
            createdTextBox = null;
            // The branch is chosen by the creation flag, so the list shows at most one editor.
            if (!_isCreatingNewPalette)
            {
                var btnRow = new Border
                {
                    CornerRadius = new CornerRadius(Helpers.Design.Settings.ControlCornerRadius),
                    Padding = new Thickness(8, 8, 8, 8),
                    Margin = new Thickness(0, 4, 0, 2),
                    Background = WinBrushes.Transparent,
                    Cursor = Cursors.Hand
                };
                btnRow.MouseEnter += (_, _) => btnRow.Background = Brush(Helpers.Design.Settings.ListItemHoverColor);
                btnRow.MouseLeave += (_, _) => btnRow.Background = WinBrushes.Transparent;

                // Centered + and text
                var innerCenterPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

                // Round plus badge
                var plusBorder = new Border
                {
                    Width = Helpers.Design.Settings.CircleIndicatorSize,
                    Height = Helpers.Design.Settings.CircleIndicatorSize,
                    CornerRadius = new CornerRadius(Helpers.Design.Settings.CircleIndicatorSize / 2),
                    Background = Brush(Helpers.Design.Settings.AdditionalColor),
                    Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                plusBorder.Child = new TextBlock
                {
                    Text = "+",
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    Foreground = WinBrushes.Black,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, -1, 0, 0)
                };
                innerCenterPanel.Children.Add(plusBorder);

                innerCenterPanel.Children.Add(new TextBlock
                {
                    Text = _vm.Localization.String("custom_palette"),
                    FontSize = Helpers.Design.Settings.BodyFontSize,
                    Foreground = TextBrush,
                    VerticalAlignment = VerticalAlignment.Center
                });
                btnRow.Child = innerCenterPanel;

                // Switching into creation mode clears any earlier name and rebuilds, which
                // replaces this row with the editor.
                btnRow.MouseLeftButtonDown += (_, e) =>
                {
                    e.Handled = true;
                    _isCreatingNewPalette = true;
                    _newPaletteName = "";
                    BuildPalettesTab();
                };
                return btnRow;
            }
            else
            {
                // The editor is rebuilt from the stored name each time, so the typed text survives
                // rebuilds caused by other palette changes.
                var container = new Border
                {
                    CornerRadius = new CornerRadius(Helpers.Design.Settings.ControlCornerRadius),
                    Background = Brush(Helpers.Design.Settings.SurfaceColor),
                    Padding = new Thickness(10, 8, 10, 8),
                    Margin = new Thickness(0, 4, 0, 4)
                };
                var col = new StackPanel();

                var nameGrid = new WinGrid { Height = Helpers.Design.Settings.ControlHeight };
                var tf = new TextBox
                {
                    Text = _newPaletteName,
                    Height = Helpers.Design.Settings.ControlHeight,
                    FontSize = Helpers.Design.Settings.BodyFontSize,
                    Background = ControlBgBrush,
                    Foreground = TextBrush,
                    BorderBrush = ControlBorderBrush,
                    BorderThickness = new Thickness(1),
                    CaretBrush = TextBrush,
                    Padding = new Thickness(8, 4, 8, 4),
                    VerticalContentAlignment = VerticalAlignment.Center
                };
                // The placeholder overlays the text box in the same grid cell and ignores hit
                // tests, so clicks pass through to the box.
                var placeholder = new TextBlock
                {
                    Text = _vm.Localization.String("palette_name_placeholder"),
                    FontSize = Helpers.Design.Settings.BodyFontSize,
                    Foreground = SecondaryBrush,
                    IsHitTestVisible = false,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10, 0, 0, 0),
                    Visibility = string.IsNullOrEmpty(_newPaletteName) ? Visibility.Visible : Visibility.Collapsed
                };
                var saveBtn = CreateSmallActionButton(_vm.Localization.String("save"), true);
                // Save is dimmed for empty or whitespace-only names, but it stays clickable;
                // SaveNewCustomPalette ignores such names.
                saveBtn.Opacity = string.IsNullOrWhiteSpace(_newPaletteName) ? 0.5 : 1.0;

                // Each keystroke updates the stored name, the placeholder (hidden for any text,
                // even spaces) and the Save opacity (dim until there is a non-space character).
                tf.TextChanged += (_, _) =>
                {
                    _newPaletteName = tf.Text;
                    placeholder.Visibility = string.IsNullOrEmpty(tf.Text) ? Visibility.Visible : Visibility.Collapsed;
                    saveBtn.Opacity = string.IsNullOrWhiteSpace(tf.Text) ? 0.5 : 1.0;
                };
                // Enter saves like the Save button. Escape leaves creation mode and rebuilds,
                // discarding the typed name.
                tf.KeyDown += (_, e) =>
                {
                    if (e.Key == Key.Enter)
                    {
                        SaveNewCustomPalette();
                        e.Handled = true;
                    }
                    else if (e.Key == Key.Escape)
                    {
                        // Escape clears the stored name as well as the flag, so reopening the
                        // editor starts empty.
                        _isCreatingNewPalette = false;
                        _newPaletteName = "";
                        BuildPalettesTab();
                        e.Handled = true;
                    }
                };

                // Box first, then placeholder, so the placeholder draws on top.
                nameGrid.Children.Add(tf);
                nameGrid.Children.Add(placeholder);
                col.Children.Add(nameGrid);

                var actionsDock = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };

                var cancelBtn = CreateSmallActionButton(_vm.Localization.String("cancel"), false);
                // Cancel does the same as Escape.
                cancelBtn.MouseLeftButtonDown += (_, e) =>
                {
                    e.Handled = true;
                    _isCreatingNewPalette = false;
                    _newPaletteName = "";
                    BuildPalettesTab();
                };
                DockPanel.SetDock(cancelBtn, Dock.Left);
                actionsDock.Children.Add(cancelBtn);

                saveBtn.HorizontalAlignment = HorizontalAlignment.Right;
                // Save is docked to the right and Cancel to the left, so the two buttons sit at
                // opposite ends of the row.
                saveBtn.MouseLeftButtonDown += (_, e) =>
                {
                    e.Handled = true;
                    SaveNewCustomPalette();
                };
                DockPanel.SetDock(saveBtn, Dock.Right);
                actionsDock.Children.Add(saveBtn);

                col.Children.Add(actionsDock);
                container.Child = col;

                // Hands the box back to BuildPalettesTab, which focuses it after layout.
                createdTextBox = tf;
                return container;
            }
        }

        /// <summary>Creates an empty custom palette with the typed name, makes it the main and active palette,
        /// shows the keyboard if it is hidden and rebuilds the list.</summary>
        private void SaveNewCustomPalette()
        {
            // The name is trimmed before use, so "  Math  " becomes "Math" and a whitespace-only
            // name stops here.
            string newName = _newPaletteName.Trim();
            // An empty name returns without leaving creation mode, so the editor stays open.
            if (string.IsNullOrEmpty(newName)) return;
            // The new palette starts with empty base and custom character sets.
            var newPal = new Models.SymbolPalette { Name = newName, BaseCharacters = "", CustomCharacters = "" };
            // The palette manager receives the new palette before SetMain, which refers to it by
            // id.
            _vm.PaletteManager.AddPalette(newPal);
            _vm.PaletteManager.SetMain(newPal.Id);
            _vm.SetActivePalette(newPal);
            _isCreatingNewPalette = false;
            _newPaletteName = "";
            // Makes sure the keyboard is on screen, so the newly active palette can be seen at
            // once.
            if (!_vm.IsKeyboardVisible)
                _vm.ToggleKeyboard();
            BuildPalettesTab();
        }

        /// <summary>Small "Cancel"/"Save" pill button used by the custom-palette creation row.</summary>
        private Border CreateSmallActionButton(string text, bool isPrimary)
        {
            // The primary (Save) variant is filled with the accent colour and has white text. The
            // secondary (Cancel) variant uses the control background with a visible border. Both
            // keep a 1-unit border so the two have the same size.
            var btn = new Border
            {
                CornerRadius = new CornerRadius(Helpers.Design.Settings.ControlCornerRadius),
                Background = isPrimary ? Brush(Helpers.Design.Settings.AccentColor) : ControlBgBrush,
                BorderBrush = isPrimary ? WinBrushes.Transparent : ControlBorderBrush,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 4, 12, 4),
                Cursor = Cursors.Hand
            };
            // The caption takes the segment font size, matching the tab strip.
            btn.Child = new TextBlock
            {
                Text = text,
                FontSize = Helpers.Design.Settings.SegmentFontSize,
                FontWeight = FontWeights.Medium,
                Foreground = isPrimary ? WinBrushes.White : TextBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            return btn;
        }

        /// <summary>Fixed-size icon button used for the delete column of the palette list.</summary>
        private Border CreateFixedIconButton(string icon, double fontSize, System.Windows.Media.Color color, double fixedWidth)
        {
            // The width is fixed by the caller and the height is 24, the same as the circle
            // buttons, so list columns align whatever the glyph's width.
            var border = new Border
            {
                Width = fixedWidth,
                Height = 24,
                CornerRadius = new CornerRadius(4),
                Cursor = Cursors.Hand,
                Background = WinBrushes.Transparent
            };

            var text = new TextBlock
            {
                Text = icon,
                FontSize = fontSize,
                Foreground = Brush(color),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            border.Child = text;

            // The hover background sits behind the glyph; the caller attaches the click handler.
            border.MouseEnter += (_, _) => border.Background = Brush(Helpers.Design.Settings.HoverColor);
            border.MouseLeave += (_, _) => border.Background = WinBrushes.Transparent;
            return border;
        }

        /// <summary>
        /// A fixed-width hit area holding a centred circle. A filled circle has no border and black
        /// icon text; an outlined one has a 1.5 border and an icon in the circle colour. An empty
        /// icon leaves the circle blank.
        /// </summary>
        private Border CreateCircleButton(WinColor circleColor, string icon, double fixedWidth, bool isFilled)
        {
            var border = new Border
            {
                Width = fixedWidth,
                Height = 24,
                CornerRadius = new CornerRadius(4),
                Cursor = Cursors.Hand,
                Background = WinBrushes.Transparent
            };

            // The circle is sized from the same constant as the plus badge in the add row, so both
            // look alike.
            double size = Helpers.Design.Settings.CircleIndicatorSize;
            var circle = new Border
            {
                Width = size,
                Height = size,
                CornerRadius = new CornerRadius(size / 2),
                Background = isFilled ? Brush(circleColor) : WinBrushes.Transparent,
                BorderBrush = Brush(circleColor),
                BorderThickness = new Thickness(isFilled ? 0 : 1.5),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            // An empty icon means no TextBlock at all, which is how the inactive main indicator
            // appears as an empty ring.
            if (!string.IsNullOrEmpty(icon))
            {
                circle.Child = new TextBlock
                {
                    Text = icon,
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    Foreground = isFilled ? WinBrushes.Black : Brush(circleColor),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, -1, 0, 0),
                    LineHeight = 10,
                    LineStackingStrategy = LineStackingStrategy.BlockLineHeight
                };
            }

            border.Child = circle;

            border.MouseEnter += (_, _) => border.Background = Brush(Helpers.Design.Settings.HoverColor);
            border.MouseLeave += (_, _) => border.Background = WinBrushes.Transparent;

            return border;
        }

        // ==================== HOTKEYS Tab ====================

        private void BuildHotkeysTab()
        {
            // Four recorder rows, one per hotkey. Each writes the new combination into the hotkey
            // settings and re-registers all hotkeys at once.
            var panel = new StackPanel();
            // The current configuration is passed in so the recorder shows it. The callback stores
            // whichever combination the user records or clears.
            panel.Children.Add(CreateHotkeyRow(_vm.Localization.String("hotkey_toggle"), _vm.HotkeySettings.ToggleKeyboard, c =>
            {
                _vm.HotkeySettings.ToggleKeyboard = c;
                ReregisterHotkeys();
            }));
            panel.Children.Add(CreateDivider());
            panel.Children.Add(CreateHotkeyRow(_vm.Localization.String("hotkey_palette1"), _vm.HotkeySettings.SwitchPalette1, c =>
            {
                _vm.HotkeySettings.SwitchPalette1 = c;
                ReregisterHotkeys();
            }));
            panel.Children.Add(CreateDivider());
            panel.Children.Add(CreateHotkeyRow(_vm.Localization.String("hotkey_palette2"), _vm.HotkeySettings.SwitchPalette2, c =>
            {
                _vm.HotkeySettings.SwitchPalette2 = c;
                ReregisterHotkeys();
            }));
            panel.Children.Add(CreateDivider());
            panel.Children.Add(CreateHotkeyRow(_vm.Localization.String("hotkey_palette3"), _vm.HotkeySettings.SwitchPalette3, c =>
            {
                _vm.HotkeySettings.SwitchPalette3 = c;
                ReregisterHotkeys();
            }));

            // A 20-unit spacer keeps the reset link away from the last row.
            panel.Children.Add(new Border { Height = 20 });
            // Reset restores the hotkey defaults, re-registers them and rebuilds so each recorder
            // shows the restored combination.
            panel.Children.Add(CreateResetButton(_vm.Localization.String("hotkeys_reset"), () =>
            {
                _vm.HotkeySettings.RestoreDefaults();
                ReregisterHotkeys();
                BuildHotkeysTab();
            }));
            TabContent.Content = panel;
        }

        /// <summary>
        /// Builds a label plus a click-to-record box. While recording, a hidden button takes
        /// keyboard focus to capture the next key combination. config is captured and replaced
        /// inside the handlers, so the box always shows the latest value.
        /// </summary>
        private UIElement CreateHotkeyRow(string label, Models.HotkeyConfig config, Action<Models.HotkeyConfig> onChanged)
        {
            // Half the row spacing above and below, so two stacked rows are one full spacing
            // apart.
            var dock = new DockPanel { Margin = new Thickness(0, Helpers.Design.Settings.RowSpacing / 2, 0, Helpers.Design.Settings.RowSpacing / 2) };
            var recorder = new Border
            {
                Width = Helpers.Design.Settings.HotkeyRecorderWidth,
                Height = Helpers.Design.Settings.ControlHeight,
                CornerRadius = new CornerRadius(Helpers.Design.Settings.ControlCornerRadius),
                Background = ControlBgBrush,
                BorderBrush = ControlBorderBrush,
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand
            };
            var recorderText = new TextBlock
            {
                Text = config.DisplayString,
                FontSize = Helpers.Design.Settings.BodyFontSize,
                FontWeight = FontWeights.Medium,
                Foreground = config.IsEmpty ? SecondaryBrush : TextBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            recorder.Child = recorderText;
            // Recording state is local to this row, so only one row's handlers see it and a
            // rebuild resets it to false.
            bool isRecording = false;

            // Redraws the box from isRecording and config. Recording shows the prompt with the
            // accent border and a thicker 1.5 edge. Otherwise it shows the combination, greyed
            // when empty.
            void UpdateRecorder()
            {
                recorderText.Text = isRecording ? _vm.Localization.String("hotkey_record_placeholder") : config.DisplayString;
                recorderText.Foreground = isRecording ? SecondaryBrush : (config.IsEmpty ? SecondaryBrush : TextBrush);
                recorder.Background = isRecording ? Brush(Helpers.Design.Settings.HotkeyRecordingBackground) : ControlBgBrush;
                recorder.BorderBrush = isRecording ? Brush(Helpers.Design.Settings.AccentColor) : ControlBorderBrush;
                recorder.BorderThickness = new Thickness(isRecording ? 1.5 : 1);
            }

            // The Border cannot take keyboard focus, so this zero-size, fully transparent button
            // does. It is focusable but out of the Tab order, so it receives KeyDown events only
            // after a recorder click.
            var hiddenBtn = new WinButton
            {
                Width = 0,
                Height = 0,
                Opacity = 0,
                Focusable = true,
                IsTabStop = false
            };

            // Each click toggles recording. Turning it on moves focus to the hidden button;
            // turning it off leaves focus in place, where LostFocus then does nothing.
            recorder.MouseLeftButtonDown += (_, e) =>
            {
                e.Handled = true;
                isRecording = !isRecording;
                UpdateRecorder();
                // Focus is moved only when recording starts, because the key handler listens on
                // the hidden button.
                if (isRecording) hiddenBtn.Focus();
            };

            // Clicking elsewhere or switching windows takes focus away, which cancels recording
            // and keeps the old combination.
            hiddenBtn.LostFocus += (_, _) =>
            {
                if (!isRecording) return;
                isRecording = false;
                UpdateRecorder();
            };

            // Handles the key press that completes a recording.
            hiddenBtn.KeyDown += (_, e) =>
            {
                // Key presses that arrive while not recording are ignored and left unhandled.
                if (!isRecording) return;

                // Escape or Backspace clears the hotkey to key 0 with no modifiers, which the
                // recorder shows as empty. The empty config is passed on to be saved and
                // registered.
                if (e.Key == System.Windows.Input.Key.Escape || e.Key == Key.Back)
                {
                    // Replacing the captured config makes UpdateRecorder show the cleared value.
                    config = new Models.HotkeyConfig { KeyCode = 0, Modifiers = 0 };
                    onChanged(config);
                    isRecording = false;
                    UpdateRecorder();
                    e.Handled = true;
                    return;
                }

                // Modifier bits use the Win32 hotkey values: Alt 1, Ctrl 2, Shift 4, Win 8. The
                // mask below is Alt|Ctrl|Win, so Shift on its own does not count. For example,
                // Ctrl+Shift+K gives mods 6 and vk 75.
                int mods = 0;
                // Modifiers are read from the current keyboard state rather than from the event.
                // Holding Alt and pressing F gives mods 1.
                if (System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control)) mods |= Models.HotkeyConfig.MOD_CTRL;
                if (System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Alt)) mods |= Models.HotkeyConfig.MOD_ALT;
                if (System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift)) mods |= Models.HotkeyConfig.MOD_SHIFT;
                if (System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Windows)) mods |= Models.HotkeyConfig.MOD_WIN;

                // Ctrl, Alt or Win is required
                if ((mods & (Models.HotkeyConfig.MOD_ALT | Models.HotkeyConfig.MOD_CTRL | Models.HotkeyConfig.MOD_WIN)) == 0)
                {
                    // A key without Ctrl, Alt or Win, such as Shift+A, is ignored. Recording stays
                    // on, waiting for a valid combination.
                    return;
                }

                // With Alt held, WPF reports the key as Key.System and puts the real key in
                // SystemKey. Alt+F arrives as Key.System, and SystemKey gives F, whose virtual key
                // code is 70.
                Key key = e.Key;
                // Only an Alt combination reports Key.System; other keys pass through unchanged.
                if (key == Key.System) key = e.SystemKey;
                // Codes 16–18 are the generic Shift, Ctrl and Alt virtual keys, 160–165 their left
                // and right forms, which WPF reports, and 91/92 are the left and right Win keys.
                // When a key press is ignored, recording stays on and e.Handled stays false.
                int vk = System.Windows.Input.KeyInterop.VirtualKeyFromKey(key);

                // Shift, Ctrl, Alt and the Win keys alone are not a hotkey
                if ((vk >= 16 && vk <= 18) || (vk >= 160 && vk <= 165) || vk == 91 || vk == 92)
                {
                    return;
                }

                // A valid press stores the key code with every modifier bit collected above,
                // including Shift when it is held alongside another modifier.
                config = new Models.HotkeyConfig { KeyCode = vk, Modifiers = mods };
                onChanged(config);
                isRecording = false;
                UpdateRecorder();
                e.Handled = true;
            };

            // The hidden button sits next to the recorder in a horizontal stack. With zero width,
            // it takes no room.
            var recorderStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            recorderStack.Children.Add(recorder);
            recorderStack.Children.Add(hiddenBtn);

            DockPanel.SetDock(recorderStack, Dock.Right);
            dock.Children.Add(recorderStack);
            dock.Children.Add(new TextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = Helpers.Design.Settings.BodyFontSize,
                Foreground = TextBrush
            });
            return dock;
        }

        /// <summary>
        /// All four hotkeys are registered again from the current settings, not just the one that
        /// changed.
        /// </summary>
        private void ReregisterHotkeys()
        {
            _vm.HotkeyManager.Reregister(_vm.HotkeySettings);
        }

        // ==================== LICENSE Tab ====================

        private void BuildLicenseTab()
        {
            // The centred stack goes inside a DockPanel, which fills the tab area.
            var root = new DockPanel();
            var panel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 18, 0, 0)
            };

            // The state is read once per build. After an activate or deactivate call, the rebuild
            // reads the updated state and switches between the licensed and unlicensed layouts.
            var state = _vm.LicenseManager.State;
            string headlineText;
            WinColor headlineColor;

            // An active trial shows the days left in normal text and an expired trial uses the
            // delete colour. Any other kind, including fully licensed, uses the main check colour
            // and the licensed text.
            switch (state.Kind)
            {
                case Services.LicenseStateKind.ActiveTrial:
                    // The remaining days sit between two localized strings; for example, 5 days
                    // left gives "<trial text>: 5 <days text>".
                    headlineText = $"{_vm.Localization.String("trial_active")}: {state.DaysLeft} {_vm.Localization.String("days_left")}";
                    headlineColor = Helpers.Design.Settings.TextColor;
                    break;
                case Services.LicenseStateKind.TrialExpired:
                    headlineText = _vm.Localization.String("trial_expired");
                    headlineColor = Helpers.Design.Settings.DeleteColor;
                    break;
                default:
                    headlineText = _vm.Localization.String("fully_licensed");
                    headlineColor = Helpers.Design.Settings.MainCheckColor;
                    break;
            }

            panel.Children.Add(new TextBlock
            {
                Text = headlineText,
                FontSize = Helpers.Design.Settings.LicenseHeadlineFontSize,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brush(headlineColor),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 20)
            });

            // Every kind except fully licensed gets the key entry, activate and purchase controls.
            // A licensed state gets the seal and a deactivate button instead.
            if (state.Kind != Services.LicenseStateKind.FullyLicensed)
            {
                var keyRow = new WinGrid { Width = Helpers.Design.Settings.LicenseContentWidth, Height = Helpers.Design.Settings.ControlHeight, Margin = new Thickness(0, 0, 0, 12) };
                // The field is refilled from _licenseKeyInput, so a rebuild during activation
                // keeps what the user typed.
                var keyField = new TextBox
                {
                    Width = Helpers.Design.Settings.LicenseContentWidth,
                    Height = Helpers.Design.Settings.ControlHeight,
                    FontSize = Helpers.Design.Settings.BodyFontSize,
                    Background = ControlBgBrush,
                    Foreground = TextBrush,
                    BorderBrush = ControlBorderBrush,
                    BorderThickness = new Thickness(1),
                    CaretBrush = TextBrush,
                    Padding = new Thickness(8, 4, 8, 4),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Text = _licenseKeyInput
                };
                var placeholder = new TextBlock
                {
                    Text = _vm.Localization.String("enter_license_key"),
                    FontSize = Helpers.Design.Settings.BodyFontSize,
                    Foreground = SecondaryBrush,
                    IsHitTestVisible = false,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10, 0, 0, 0),
                    Visibility = string.IsNullOrEmpty(_licenseKeyInput) ? Visibility.Visible : Visibility.Collapsed
                };
                // Each keystroke updates the stored key and the placeholder.
                keyField.TextChanged += (_, _) =>
                {
                    _licenseKeyInput = keyField.Text;
                    placeholder.Visibility = string.IsNullOrEmpty(keyField.Text) ? Visibility.Visible : Visibility.Collapsed;
                };
                keyRow.Children.Add(keyField);
                keyRow.Children.Add(placeholder);
                panel.Children.Add(keyRow);

                // While a request runs, the button is dimmed to 0.6 opacity, shows the
                // "activating" caption and uses an arrow cursor. It is only rebuilt in that form;
                // clicks still reach the handler, which returns early.
                var activateBtn = new Border
                {
                    CornerRadius = new CornerRadius(Helpers.Design.Settings.ControlCornerRadius),
                    Background = Brush(Helpers.Design.Settings.AccentColor),
                    Padding = new Thickness(20, 6, 20, 6),
                    Cursor = _isActivating ? Cursors.Arrow : Cursors.Hand,
                    Opacity = _isActivating ? 0.6 : 1.0,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                var activateText = new TextBlock
                {
                    Text = _isActivating ? _vm.Localization.String("license_activating") : _vm.Localization.String("activate"),
                    FontSize = Helpers.Design.Settings.BodyFontSize,
                    FontWeight = FontWeights.Medium,
                    Foreground = WinBrushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                activateBtn.Child = activateText;
                // The async lambda awaits activation on the UI thread, so the rebuilds after the
                // await touch controls safely.
                activateBtn.MouseLeftButtonDown += async (_, e) =>
                {
                    e.Handled = true;
                    await ActivateCurrentKeyAsync();
                };
                // Enter in the key field starts activation just like the button.
                keyField.KeyDown += async (_, e) =>
                {
                    if (e.Key == Key.Enter)
                    {
                        e.Handled = true;
                        await ActivateCurrentKeyAsync();
                    }
                };
                panel.Children.Add(activateBtn);

                // Purchase button - secondary, below activate
                var purchaseBtn = new Border
                {
                    CornerRadius = new CornerRadius(Helpers.Design.Settings.ControlCornerRadius),
                    Background = ControlBgBrush,
                    BorderBrush = ControlBorderBrush,
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(20, 6, 20, 6),
                    Margin = new Thickness(0, 10, 0, 0),
                    Cursor = Cursors.Hand,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                purchaseBtn.Child = new TextBlock
                {
                    Text = _vm.Localization.String("license_purchase"),
                    FontSize = Helpers.Design.Settings.BodyFontSize,
                    Foreground = TextBrush,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                purchaseBtn.MouseEnter += (_, _) => purchaseBtn.Background = Brush(Helpers.Design.Settings.HoverColor);
                purchaseBtn.MouseLeave += (_, _) => purchaseBtn.Background = ControlBgBrush;
                // The purchase page is opened through the license manager; nothing in this tab
                // changes.
                purchaseBtn.MouseLeftButtonDown += (_, e) =>
                {
                    e.Handled = true;
                    _vm.LicenseManager.OpenPurchasePage();
                };
                panel.Children.Add(purchaseBtn);
            }
            else
            {
                // The seal is a filled circle with a check glyph at 0.55 of its size. An icon size
                // of 40 gives a glyph of 22.
                double iconSize = Helpers.Design.Settings.LicenseSealIconSize;

                var iconHost = new Border
                {
                    Width = iconSize,
                    Height = iconSize,
                    CornerRadius = new CornerRadius(iconSize / 2),
                    Background = Brush(Helpers.Design.Settings.MainCheckColor),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 16)
                };
                iconHost.Child = new TextBlock
                {
                    Text = "✓",
                    FontSize = iconSize * 0.55,
                    FontWeight = FontWeights.Bold,
                    Foreground = WinBrushes.Black,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                panel.Children.Add(iconHost);

                // Deactivate uses the same dimming as activate while a request is in flight.
                var deactivateBtn = new Border
                {
                    CornerRadius = new CornerRadius(Helpers.Design.Settings.ControlCornerRadius),
                    Background = ControlBgBrush,
                    BorderBrush = ControlBorderBrush,
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(16, 6, 16, 6),
                    Cursor = _isActivating ? Cursors.Arrow : Cursors.Hand,
                    Opacity = _isActivating ? 0.6 : 1.0,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                deactivateBtn.Child = new TextBlock
                {
                    Text = _vm.Localization.String("deactivate_license"),
                    FontSize = Helpers.Design.Settings.SegmentFontSize,
                    Foreground = TextBrush,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                deactivateBtn.MouseEnter += (_, _) =>
                {
                    if (!_isActivating) deactivateBtn.Background = Brush(Helpers.Design.Settings.HoverColor);
                };
                deactivateBtn.MouseLeave += (_, _) => deactivateBtn.Background = ControlBgBrush;
                // Deactivation follows the same pattern as ActivateCurrentKeyAsync: set the busy
                // flag, rebuild to show it, await, clear the flag, store the result key and
                // rebuild.
                deactivateBtn.MouseLeftButtonDown += async (_, e) =>
                {
                    e.Handled = true;
                    // Checked before the flag is set, so repeated clicks during a request start
                    // nothing new.
                    if (_isActivating) return;
                    _isActivating = true;
                    BuildLicenseTab();

                    // Only the message key from the returned tuple is used; the first element is
                    // discarded.
                    var (_, key) = await _vm.LicenseManager.Deactivate();
                    _isActivating = false;
                    _activationMessageKey = key;
                    BuildLicenseTab();
                };
                panel.Children.Add(deactivateBtn);
            }

            // Inline notification banner
            if (!string.IsNullOrEmpty(_activationMessageKey))
                panel.Children.Add(CreateNotificationBanner(_activationMessageKey));

            // The banner, when present, is the last child of the stack, below the buttons.
            root.Children.Add(panel);
            TabContent.Content = root;
        }

        /// <summary>
        /// Shows a localized result message with an icon and colour chosen from its key.
        /// </summary>
        private UIElement CreateNotificationBanner(string messageKey)
        {
            WinColor c;
            string iconGlyph;
            // Successful activation is green with a check; successful deactivation is neutral with
            // an info sign. An empty-key error is a warning, and every other key is treated as an
            // error with a cross.
            if (messageKey == "lic_success_activation") { c = Helpers.Design.Settings.MainCheckColor; iconGlyph = "✓"; }
            else if (messageKey == "lic_success_deactivation") { c = Helpers.Design.Settings.SecondaryTextColor; iconGlyph = "ℹ"; }
            else if (messageKey == "lic_err_empty") { c = Helpers.Design.Settings.WarningColor; iconGlyph = "⚠"; }
            else { c = Helpers.Design.Settings.DeleteColor; iconGlyph = "✕"; }

            // The banner takes the chosen colour's RGB with alpha 38 for the fill and 80 for the
            // border. Out of 255, that is about 15% and 31% opacity, a faint tint over the dark
            // background.
            var banner = new Border
            {
                Width = Helpers.Design.Settings.LicenseContentWidth,
                CornerRadius = new CornerRadius(Helpers.Design.Settings.ControlCornerRadius),
                Background = Brush(WinColor.FromArgb(38, c.R, c.G, c.B)),
                BorderBrush = Brush(WinColor.FromArgb(80, c.R, c.G, c.B)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 14, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center
            };

            // A fixed 20-unit icon column; the message wraps in the star column beside it.
            var inner = new WinGrid();
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var iconText = new TextBlock
            {
                Text = iconGlyph,
                FontSize = Helpers.Design.Settings.SegmentFontSize,
                FontWeight = FontWeights.Bold,
                Foreground = Brush(c),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(iconText, 0);
            inner.Children.Add(iconText);

            var messageText = new TextBlock
            {
                Text = _vm.Localization.String(messageKey),
                FontSize = Helpers.Design.Settings.CaptionFontSize,
                Foreground = TextBrush,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(messageText, 1);
            inner.Children.Add(messageText);

            banner.Child = inner;
            return banner;
        }

        // ==================== Generic Helpers ====================

        private UIElement SettingsRow(string label, Func<UIElement> controlFactory)
        {
            // Shared row layout: the control is docked right and the label fills what remains. The
            // vertical margins match the hotkey rows.
            var row = new DockPanel { Margin = new Thickness(0, Helpers.Design.Settings.RowSpacing / 2, 0, Helpers.Design.Settings.RowSpacing / 2) };
            // The factory runs immediately, while the row is being built, so it reads the view
            // model's current values.
            var ctrl = controlFactory();
            DockPanel.SetDock(ctrl, Dock.Right);
            row.Children.Add(ctrl);
            row.Children.Add(new TextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = Helpers.Design.Settings.BodyFontSize,
                Foreground = TextBrush
            });
            return row;
        }

        /// <summary>
        /// Only vertical scrolling is allowed, so long content wraps or clips instead of growing
        /// sideways. The bar appears only when content exceeds maxHeight.
        /// </summary>
        private static ScrollViewer CreateDarkScrollViewer(double maxHeight) => new ScrollViewer
        {
            MaxHeight = maxHeight,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Background = WinBrushes.Transparent
        };

        /// <summary>
        /// Each call returns a new separator, because an element can have only one parent.
        /// </summary>
        private static Separator CreateDivider() => new Separator
        {
            Margin = new Thickness(0, 2, 0, 2),
            Background = Brush(Helpers.Design.Settings.DividerColor)
        };

        /// <summary>
        /// Builds a ComboBox whose whole template is made in code: a rounded background, a
        /// transparent toggle button covering the control, the selected item's content, and a popup
        /// listing the items. labels and values are parallel arrays; onChanged receives the Tag
        /// string of the newly selected item.
        /// </summary>
        private ComboBox CreateDarkDropdown(string[] labels, string[] values, int selectedIndex, Action<string> onChanged)
        {
            var combo = new ComboBox
            {
                Width = Helpers.Design.Settings.ControlWidth,
                Height = Helpers.Design.Settings.ControlHeight,
                FontSize = Helpers.Design.Settings.BodyFontSize,
                Foreground = TextBrush,
                Cursor = Cursors.Hand
            };

            // Each item keeps its value in Tag, so values needs at least as many entries as
            // labels.
            for (int i = 0; i < labels.Length; i++)
                combo.Items.Add(new ComboBoxItem { Content = labels[i], Tag = values[i] });
            // Set once the items exist: an index past the items is not kept.
            combo.SelectedIndex = selectedIndex;

            // The template is replaced completely, so none of the default ComboBox chrome remains.
            var style = new Style(typeof(ComboBox));
            var template = new ControlTemplate(typeof(ComboBox));

            var grid = new FrameworkElementFactory(typeof(Grid));

            // Named "Border" so template parts can refer to it; it paints the closed control's
            // background and outline.
            var bgBorder = new FrameworkElementFactory(typeof(Border), "Border");
            bgBorder.SetValue(Border.BackgroundProperty, ControlBgBrush);
            bgBorder.SetValue(Border.BorderBrushProperty, ControlBorderBrush);
            bgBorder.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            bgBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(Helpers.Design.Settings.ControlCornerRadius));
            grid.AppendChild(bgBorder);

            // The toggle covers the whole control and catches clicks. The content presenter above
            // it ignores hit tests so that clicks pass through to it.
            var toggle = new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.ToggleButton), "ToggleBtn");
            toggle.SetValue(Control.BackgroundProperty, WinBrushes.Transparent);
            toggle.SetValue(Control.BorderThicknessProperty, new Thickness(0));
            toggle.SetValue(CursorProperty, System.Windows.Input.Cursors.Hand);
            // Two-way binding to IsDropDownOpen means a click on the toggle opens the list, and
            // closing the list unchecks the toggle.
            toggle.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                new System.Windows.Data.Binding("IsDropDownOpen")
                {
                    RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent),
                    Mode = System.Windows.Data.BindingMode.TwoWay
                });

            // The toggle's own template is a transparent border around a ContentPresenter, so its
            // only visible content is the arrow glyph appended below.
            var toggleTemplate = new ControlTemplate(typeof(System.Windows.Controls.Primitives.ToggleButton));
            var toggleBorder = new FrameworkElementFactory(typeof(Border));
            toggleBorder.SetValue(Border.BackgroundProperty, WinBrushes.Transparent);
            var toggleContent = new FrameworkElementFactory(typeof(ContentPresenter));
            toggleBorder.AppendChild(toggleContent);
            toggleTemplate.VisualTree = toggleBorder;
            toggle.SetValue(Control.TemplateProperty, toggleTemplate);

            // The arrow is the toggle's content and sits at its right edge.
            var arrow = new FrameworkElementFactory(typeof(TextBlock));
            arrow.SetValue(TextBlock.TextProperty, "▾");
            arrow.SetValue(TextBlock.FontSizeProperty, Helpers.Design.Settings.CaptionFontSize);
            arrow.SetValue(TextBlock.ForegroundProperty, SecondaryBrush);
            arrow.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Right);
            arrow.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            arrow.SetValue(MarginProperty, new Thickness(0, 0, 8, 0));
            // Appended after the background border, so the toggle draws above it.
            toggle.AppendChild(arrow);
            grid.AppendChild(toggle);

            // Named "ContentSite" and bound to SelectionBoxItem, so it shows the selected item's
            // label. The right margin of 24 keeps the text clear of the arrow.
            var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter), "ContentSite");
            // TemplateBindingExtension links this presenter to the ComboBox that uses the
            // template.
            contentPresenter.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ComboBox.SelectionBoxItemProperty));
            contentPresenter.SetValue(MarginProperty, new Thickness(10, 0, 24, 0));
            contentPresenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            // Without this, clicks on the label would land on the presenter and never reach the
            // toggle.
            contentPresenter.SetValue(IsHitTestVisibleProperty, false);
            grid.AppendChild(contentPresenter);

            // AllowsTransparency lets the popup's rounded border corners show the window behind
            // them.
            var popup = new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.Popup), "Popup");
            popup.SetValue(System.Windows.Controls.Primitives.Popup.PlacementProperty, System.Windows.Controls.Primitives.PlacementMode.Bottom);
            popup.SetValue(System.Windows.Controls.Primitives.Popup.AllowsTransparencyProperty, true);
            // The popup opens and closes with IsDropDownOpen, the same property the toggle drives.
            popup.SetBinding(System.Windows.Controls.Primitives.Popup.IsOpenProperty,
                new System.Windows.Data.Binding("IsDropDownOpen")
                {
                    RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
                });

            // The list is at least as wide as the control and starts 2 units below it.
            var popupBg = new FrameworkElementFactory(typeof(Border));
            popupBg.SetValue(Border.BackgroundProperty, ControlBgBrush);
            popupBg.SetValue(Border.BorderBrushProperty, ControlBorderBrush);
            popupBg.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            popupBg.SetValue(Border.CornerRadiusProperty, new CornerRadius(Helpers.Design.Settings.ControlCornerRadius));
            popupBg.SetValue(MarginProperty, new Thickness(0, 2, 0, 0));
            popupBg.SetValue(MinWidthProperty, Helpers.Design.Settings.ControlWidth);

            // ItemsPresenter is where the ComboBox puts its items; without it the popup would be
            // empty.
            var popupItems = new FrameworkElementFactory(typeof(ItemsPresenter));
            popupItems.SetValue(MarginProperty, new Thickness(0, 4, 0, 4));
            popupBg.AppendChild(popupItems);
            popup.AppendChild(popupBg);
            grid.AppendChild(popup);

            template.VisualTree = grid;
            style.Setters.Add(new Setter(Control.TemplateProperty, template));
            combo.Style = style;

            // Every item gets a plain padded border as its template, and a trigger highlights the
            // item under the mouse.
            var itemStyle = new Style(typeof(ComboBoxItem));
            var itemTemplate = new ControlTemplate(typeof(ComboBoxItem));
            var itemBorder = new FrameworkElementFactory(typeof(Border), "ItemBorder");
            itemBorder.SetValue(Border.PaddingProperty, new Thickness(10, 5, 10, 5));
            itemBorder.SetValue(Border.BackgroundProperty, WinBrushes.Transparent);
            var itemContent = new FrameworkElementFactory(typeof(ContentPresenter));
            itemBorder.AppendChild(itemContent);
            itemTemplate.VisualTree = itemBorder;

            // The setter names "ItemBorder", so the trigger changes that border's background
            // rather than the item's own.
            var hoverTrigger = new Trigger { Property = IsMouseOverProperty, Value = true };
            hoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, Brush(Helpers.Design.Settings.HoverColor), "ItemBorder"));
            itemTemplate.Triggers.Add(hoverTrigger);

            itemStyle.Setters.Add(new Setter(Control.TemplateProperty, itemTemplate));
            itemStyle.Setters.Add(new Setter(Control.ForegroundProperty, TextBrush));
            itemStyle.Setters.Add(new Setter(Control.FontSizeProperty, Helpers.Design.Settings.BodyFontSize));
            itemStyle.Setters.Add(new Setter(CursorProperty, Cursors.Hand));
            combo.ItemContainerStyle = itemStyle;

            // Attached after SelectedIndex is set, so only user changes reach onChanged.
            combo.SelectionChanged += (_, _) =>
            {
                // Selections without a string Tag are skipped.
                if (combo.SelectedItem is ComboBoxItem item && item.Tag is string val)
                    onChanged(val);
            };

            return combo;
        }

        /// <summary>
        /// A text-only link-style button: grey text that brightens on hover and runs the action on
        /// click.
        /// </summary>
        private UIElement CreateResetButton(string label, Action action)
        {
            var tb = new TextBlock
            {
                Text = label,
                FontSize = Helpers.Design.Settings.CaptionFontSize,
                Foreground = SecondaryBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 10, 0, 10),
                Cursor = Cursors.Hand
            };
            tb.MouseEnter += (_, _) => tb.Foreground = TextBrush;
            tb.MouseLeave += (_, _) => tb.Foreground = SecondaryBrush;
            // Marked handled before the action runs, so the click does not start a window drag
            // even though the action may rebuild the tab.
            tb.MouseLeftButtonDown += (_, e) => { e.Handled = true; action(); };
            return tb;
        }

        /// <summary>
        /// Sends the typed key for activation and shows the outcome. The busy flag and the rebuild
        /// before and after the await keep the tab showing the request's progress.
        /// </summary>
        private async Task ActivateCurrentKeyAsync()
        {
            // Re-entry guard: a second Enter or click while waiting returns at once.
            if (_isActivating) return;
            _isActivating = true;
            // Rebuilt at once so the button switches to its busy look before the await.
            BuildLicenseTab();

            // The raw typed text is sent without trimming; the returned message key decides which
            // banner appears.
            var (_, key) = await _vm.LicenseManager.Activate(_licenseKeyInput);
            _isActivating = false;
            _activationMessageKey = key;
            // This rebuild reads the new license state, so success switches the tab to the
            // licensed layout with its banner.
            BuildLicenseTab();
        }
    }
}
