/*
 * Builds and runs an About window whose content is created in code: a logo, the version number, a
 * website link, an update check and localized usage tips. SetViewModel must be called first,
 * because it applies the dark styling and builds the content from the view model's localized
 * strings. The whole content is rebuilt each time the language changes. CheckForUpdates rebuilds
 * only the update row, adding an install button when the update manager reports a newer release.
 * Dragging anywhere on the border moves the window, except on elements that show a hand cursor.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using CustomVKBw.ViewModels;
using CustomVKBw.Services;

namespace CustomVKBw.Views;

public partial class AboutWindow : Window
{
    /// <summary>
    /// Set by SetViewModel; until that call, BuildContent and the update check would dereference
    /// null.
    /// </summary>
    private KeyboardViewModel _vm = null!;
    /// <summary>
    /// These controls are recreated on every BuildContent call, so the fields always point at the
    /// controls currently shown.
    /// </summary>
    private Button _updateButton = null!;
    /// <summary>
    /// Non-null only while an update offer is shown; CheckForUpdates removes it and resets the
    /// field before each new check.
    /// </summary>
    private Button _installButton = null!;
    private TextBlock _updateStatus = null!;

    /// <summary>
    /// Created once when the type is first used and shared by every AboutWindow; other colors go
    /// through Brush on each use.
    /// </summary>
    private static readonly SolidColorBrush TextBrush = Brush(Helpers.Design.Settings.TextColor);
    private static readonly SolidColorBrush SecondaryBrush = Brush(Helpers.Design.Settings.SecondaryTextColor);
    private static readonly SolidColorBrush DividerBrush = Brush(Helpers.Design.Settings.DividerColor);

    public AboutWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Call once per window: each call attaches another language handler, and ApplyDarkTheme wires
    /// the close button's click and hover handlers again.
    /// </summary>
    public void SetViewModel(KeyboardViewModel vm)
    {
        _vm = vm;
        ApplyDarkTheme();
        BuildContent();
        // Dispatcher.Invoke runs the rebuild synchronously on the UI thread, so a language change
        // raised from another thread still updates the controls safely.
        System.ComponentModel.PropertyChangedEventHandler onLanguageChanged = (_, e) =>
        {
            if (e.PropertyName == "CurrentLanguage")
                Dispatcher.Invoke(BuildContent);
        };
        _vm.Localization.PropertyChanged += onLanguageChanged;
        // The view model outlives the window, so the handler goes with the window.
        Closed += (_, _) => _vm.Localization.PropertyChanged -= onLanguageChanged;
    }

    private static SolidColorBrush Brush(Color c) => new(c);

    private void ApplyDarkTheme()
    {
        Width = Helpers.Design.About.WindowWidth;
        Height = Helpers.Design.About.WindowHeight;
        WindowBorder.CornerRadius = new CornerRadius(Helpers.Design.Settings.WindowCornerRadius);
        WindowBorder.Margin = new Thickness(Helpers.Design.Settings.WindowShadowMargin);
        WindowBorder.Background = Brush(Helpers.Design.Settings.Background);
        RootGrid.Background = Brushes.Transparent;

        // A Button template made of a bare ContentPresenter removes the default chrome, so the
        // close button shows only its content and the foreground swaps below.
        var emptyTemplateStyle = new Style(typeof(Button));
        var emptyTemplate = new ControlTemplate(typeof(Button));
        emptyTemplate.VisualTree = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
        emptyTemplateStyle.Setters.Add(new Setter(Control.TemplateProperty, emptyTemplate));

        CloseBtn.Style = emptyTemplateStyle;
        CloseBtn.Background = Brushes.Transparent;
        CloseBtn.Foreground = SecondaryBrush;
        CloseBtn.BorderThickness = new Thickness(0);
        CloseBtn.Click += (_, _) => Close();
        CloseBtn.MouseEnter += (_, _) => CloseBtn.Foreground = TextBrush;
        CloseBtn.MouseLeave += (_, _) => CloseBtn.Foreground = SecondaryBrush;

        // In this interpolated string, doubled braces produce the literal braces of the {x:Type}
        // markup extension; single braces insert the design constants.
        var scrollBarXaml = $@"
        <Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
               xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
               TargetType='{{x:Type ScrollBar}}'>
            <Setter Property='Width' Value='{Helpers.Design.ScrollBar.Width}'/>
            <Setter Property='MinWidth' Value='{Helpers.Design.ScrollBar.Width}'/>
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
        // Keying the style by type makes it the implicit style for every ScrollBar inside this
        // window, including those of ContentStack's scroll viewer.
        Resources[typeof(ScrollBar)] = (Style)System.Windows.Markup.XamlReader.Parse(scrollBarXaml);
    }

    /// <summary>
    /// Clears ContentStack before adding, so repeated calls on language change replace the content
    /// instead of appending a second copy.
    /// </summary>
    private void BuildContent()
    {
        ContentStack.Children.Clear();

        // Logo
        var logoPanel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 20, 0, 4) };

        var logoImage = LoadLogoImage();
        // When the embedded image is missing, LoadLogoImage returns null and the panel starts with
        // the version text instead.
        if (logoImage != null)
        {
            var img = new System.Windows.Controls.Image
            {
                Source = logoImage,
                Width = Helpers.Design.About.LogoWidth,
                MaxHeight = Helpers.Design.About.LogoHeight,
                Stretch = System.Windows.Media.Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10)
            };
            logoPanel.Children.Add(img);
        }

        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0";
        logoPanel.Children.Add(new TextBlock
        {
            Text = _vm.Localization.String("about_version") + " " + version,
            FontSize = Helpers.Design.About.VersionFontSize,
            Foreground = SecondaryBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 4)
        });

        var linkTb = new TextBlock
        {
            Text = "vkeyboard.example",
            FontSize = Helpers.Design.About.VersionFontSize,
            Foreground = SecondaryBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
            Cursor = Cursors.Hand
        };
        linkTb.MouseEnter += (_, _) =>
        {
            linkTb.Foreground = Brush(Helpers.Design.Settings.AdditionalColor);
            linkTb.TextDecorations = TextDecorations.Underline;
        };
        linkTb.MouseLeave += (_, _) =>
        {
            linkTb.Foreground = SecondaryBrush;
            linkTb.TextDecorations = null;
        };
        linkTb.MouseLeftButtonDown += (_, e) =>
        {
            // Marking the event handled stops it from bubbling to the border's drag handler, where
            // e.Handled makes it return early.
            e.Handled = true;
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://vkeyboard.example",
                    UseShellExecute = true
                });
            }
            catch { /* Browser launch failed silently */ }
        };
        logoPanel.Children.Add(linkTb);

        ContentStack.Children.Add(logoPanel);

        ContentStack.Children.Add(CreateDivider());

        // Check for Updates button
        var updateRow = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 4)
        };

        _updateButton = CreateStyledButton(_vm.Localization.String("check_updates"));
        _updateButton.Click += async (_, _) => await CheckForUpdates();
        updateRow.Children.Add(_updateButton);

        // Stays collapsed until a check finishes, so the row shows only the button at first.
        _updateStatus = new TextBlock
        {
            FontSize = Helpers.Design.Settings.CaptionFontSize,
            Foreground = SecondaryBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0),
            Visibility = Visibility.Collapsed
        };
        updateRow.Children.Add(_updateStatus);

        ContentStack.Children.Add(updateRow);

        ContentStack.Children.Add(CreateDivider());

        // How to Use
        var helpPanel = new StackPanel
        {
            Margin = new Thickness(20, 8, 20, 16)
        };

        helpPanel.Children.Add(new TextBlock
        {
            Text = _vm.Localization.String("how_to_use_title"),
            FontSize = Helpers.Design.About.SectionTitleFontSize,
            FontWeight = FontWeights.SemiBold,
            Foreground = TextBrush,
            Margin = new Thickness(0, 0, 0, 12)
        });

        helpPanel.Children.Add(new TextBlock
        {
            Text = _vm.Localization.String("inst_kbd_title"),
            FontSize = Helpers.Design.About.SubSectionTitleFontSize,
            FontWeight = FontWeights.Medium,
            Foreground = TextBrush,
            Margin = new Thickness(0, 0, 0, 6)
        });

        helpPanel.Children.Add(CreateBulletItem(_vm.Localization.String("inst_kbd_1")));
        helpPanel.Children.Add(CreateBulletItem(_vm.Localization.String("inst_kbd_2")));
        helpPanel.Children.Add(CreateBulletItem(_vm.Localization.String("inst_kbd_3")));
        helpPanel.Children.Add(CreateBulletItem(_vm.Localization.String("inst_kbd_4")));

        helpPanel.Children.Add(new TextBlock
        {
            Text = _vm.Localization.String("inst_sets_title"),
            FontSize = Helpers.Design.About.SubSectionTitleFontSize,
            FontWeight = FontWeights.Medium,
            Foreground = TextBrush,
            Margin = new Thickness(0, 12, 0, 6)
        });

        helpPanel.Children.Add(CreateBulletItem(_vm.Localization.String("inst_sets_1")));
        helpPanel.Children.Add(CreateBulletItem(_vm.Localization.String("inst_sets_2")));

        ContentStack.Children.Add(helpPanel);
    }

    /// <summary>
    /// A fixed-width bullet column beside a star column keeps wrapped lines aligned under the text
    /// rather than under the bullet.
    /// </summary>
    private static UIElement CreateBulletItem(string text)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Helpers.Design.About.BulletColumnWidth) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var bullet = new TextBlock
        {
            Text = "•",
            FontSize = Helpers.Design.About.InstructionFontSize,
            Foreground = SecondaryBrush,
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(bullet, 0);
        grid.Children.Add(bullet);

        var content = new TextBlock
        {
            Text = text,
            FontSize = Helpers.Design.About.InstructionFontSize,
            Foreground = SecondaryBrush,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = Helpers.Design.About.InstructionLineHeight
        };
        Grid.SetColumn(content, 1);
        grid.Children.Add(content);

        return grid;
    }

    /// <summary>
    /// A 1-pixel-high Border filled with the divider color serves as a horizontal rule between
    /// sections.
    /// </summary>
    private static Border CreateDivider()
    {
        return new Border
        {
            Height = 1,
            Background = DividerBrush,
            Margin = new Thickness(20, 12, 20, 12)
        };
    }

    /// <summary>
    /// The template's Border uses its own fixed brushes and padding; it does not bind to the
    /// button's Background, BorderBrush or Padding, so those values must be kept in step with the
    /// properties above.
    /// </summary>
    private Button CreateStyledButton(string text)
    {
        var btn = new Button
        {
            Content = text,
            FontSize = Helpers.Design.Settings.BodyFontSize,
            Foreground = TextBrush,
            Background = Brush(Helpers.Design.Settings.ControlBackground),
            BorderBrush = Brush(Helpers.Design.Settings.ControlBorderColor),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(24, 8, 24, 8),
            Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.Name = "BtnBorder";
        border.SetValue(Border.BackgroundProperty, Brush(Helpers.Design.Settings.ControlBackground));
        border.SetValue(Border.BorderBrushProperty, Brush(Helpers.Design.Settings.ControlBorderColor));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(Helpers.Design.Settings.ControlCornerRadius));
        // ContentPresenter in this template does not receive the button's Padding, so the same
        // 24,8 padding is set on the Border.
        border.SetValue(Border.PaddingProperty, new Thickness(24, 8, 24, 8));

        var presenter = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
        presenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);

        template.VisualTree = border;

        var hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        // TargetName points the hover setter at the named Border, because the Button's own
        // Background is not shown through this template.
        hoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, Brush(Helpers.Design.Settings.HoverColor)) { TargetName = "BtnBorder" });
        template.Triggers.Add(hoverTrigger);

        var disabledTrigger = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        // Without a TargetName, this setter applies to the button itself, dimming it to half
        // opacity while the button is disabled during a check.
        disabledTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.5));
        template.Triggers.Add(disabledTrigger);

        btn.Template = template;
        return btn;
    }

    /// <summary>
    /// Runs on the UI thread; after the await, execution resumes there, so the controls can be
    /// updated directly.
    /// </summary>
    private async System.Threading.Tasks.Task CheckForUpdates()
    {
        // Disabling the button blocks a second click from starting an overlapping check until the
        // finally block re-enables it.
        _updateButton.IsEnabled = false;
        _updateButton.Content = _vm.Localization.String("checking_updates");
        _updateStatus.Visibility = Visibility.Collapsed;

        // Remove any previous install button
        if (_installButton != null)
        {
            ((StackPanel)_installButton.Parent).Children.Remove(_installButton);
            _installButton = null!;
        }

        try
        {
            // A null result means no newer release; any exception from the manager goes to the
            // catch below and shows the error text.
            var update = await _vm.UpdateManager.CheckForUpdateAsync();

            // Reached only after the check completes without throwing, so a failed check does not
            // record a check time.
            _vm.UpdateManager.RecordCheckTime();

            if (update != null)
            {
                // The localized text is a format string; its {0} placeholder receives
                // update.Version.
                _updateStatus.Text = string.Format(_vm.Localization.String("update_available"), update.Version);
                _updateStatus.Foreground = Brush(Helpers.Design.Settings.AdditionalColor);
                _updateStatus.Visibility = Visibility.Visible;

                _installButton = CreateStyledButton(_vm.Localization.String("update_install"));
                _installButton.Margin = new Thickness(0, 8, 0, 0);
                // The handler captures this check's update object, so clicking it opens the
                // download for the release found in this check.
                _installButton.Click += (_, _) =>
                {
                    try
                    {
                        _vm.UpdateManager.OpenDownloadUrl(update);
                    }
                    catch
                    {
                        // A failure to open the download replaces the offer text with the error
                        // message in the delete color, while the install button stays in place.
                        _updateStatus.Text = _vm.Localization.String("update_error");
                        _updateStatus.Foreground = Brush(Helpers.Design.Settings.DeleteColor);
                    }
                };
                ((StackPanel)_updateStatus.Parent).Children.Add(_installButton);
            }
            else
            {
                _updateStatus.Text = _vm.Localization.String("update_not_available");
                _updateStatus.Foreground = Brush(Helpers.Design.Settings.MainCheckColor);
                _updateStatus.Visibility = Visibility.Visible;
            }
        }
        catch
        {
            _updateStatus.Text = _vm.Localization.String("update_error");
            _updateStatus.Foreground = Brush(Helpers.Design.Settings.DeleteColor);
            _updateStatus.Visibility = Visibility.Visible;
        }
        finally
        {
            // Runs on success, on no update and on error, so the button always returns to its idle
            // label and state.
            _updateButton.Content = _vm.Localization.String("check_updates");
            _updateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns null when the embedded resource cannot be found, leaving BuildContent to skip the
    /// logo.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapImage? LoadLogoImage()
    {
        using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("CustomVKBw.Resources.logo_h_w.png");
        if (stream == null) return null;

        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        image.StreamSource = stream;
        // OnLoad makes EndInit decode the whole stream at once, so the using declaration can
        // dispose the stream when the method returns.
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.EndInit();
        // Freezing makes the bitmap immutable, which lets it be used from any thread and skips
        // change tracking.
        image.Freeze();
        return image;
    }

    private void WindowBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks already handled by child elements, such as the website link, do not start a drag.
        if (e.Handled) return;

        var src = e.OriginalSource as FrameworkElement;
        // Elements with a hand cursor, such as the styled buttons and the link, are treated as
        // clickable and left to their own handlers.
        if (src != null && src.Cursor == Cursors.Hand) return;

        // DragMove works only while the left button is held down; otherwise it throws, so the
        // state is checked before calling it.
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }
}
