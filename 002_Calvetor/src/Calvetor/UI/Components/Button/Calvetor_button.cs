/*
 * A WPF button that draws itself through a template built in code, with a color scheme, an
 * optional vector icon and preset sizes. Dependency property callbacks and the mouse and enabled
 * events all lead to one visual-state routine. That routine picks a set of brushes for the current
 * color and mouse state, sets Background, BorderBrush and Foreground, and then rebuilds the
 * content so the icon and label pick up the new foreground. The caller's content is kept in
 * originalContent, and the applyingContent flag stops the button's own content and width writes
 * from being mistaken for the caller's. isBlinking shuts out normal state updates while a blink
 * runs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Calvetor.UI.Components.Button
{
    /// <summary>
    /// Sealed subclass of the WPF Button; the visual tree comes only from
    /// UI__button__create_template, so any look the default Button theme gives is not used.
    /// </summary>
    public sealed class Calvetor_button : System.Windows.Controls.Button
    {
        /// <summary>
        /// The two corner radii that bRounded_corners switches between, in device-independent
        /// units: square when false, 3 when true.
        /// </summary>
        private static readonly CornerRadius Corner_radius_none = new(0.0);
        private static readonly CornerRadius Corner_radius_rounded = new(3.0);

        /// <summary>
        /// Static brushes are shared by every instance. They are grouped into three-state sets
        /// (normal, hover, down) that UI__button__get_visual_spec bundles per color part.
        /// </summary>
        private static readonly Brush Background_normal = new SolidColorBrush(System.Windows.Media.Color.FromRgb(8, 26, 42));
        private static readonly Brush Background_hover = new SolidColorBrush(System.Windows.Media.Color.FromRgb(10, 42, 68));
        private static readonly Brush Background_down = new SolidColorBrush(System.Windows.Media.Color.FromRgb(4, 20, 34));
        private static readonly Brush Background_red_normal = new SolidColorBrush(System.Windows.Media.Color.FromRgb(54, 10, 18));
        private static readonly Brush Background_red_hover = new SolidColorBrush(System.Windows.Media.Color.FromRgb(84, 17, 28));
        private static readonly Brush Background_red_down = new SolidColorBrush(System.Windows.Media.Color.FromRgb(42, 6, 14));

        private static readonly Brush Border_normal = new SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 107, 147));
        private static readonly Brush Border_red = new SolidColorBrush(System.Windows.Media.Color.FromRgb(178, 50, 72));

        private static readonly Brush Fill_blue_normal = new SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 107, 147));
        private static readonly Brush Fill_blue_hover = new SolidColorBrush(System.Windows.Media.Color.FromRgb(39, 145, 190));
        private static readonly Brush Fill_blue_down = new SolidColorBrush(System.Windows.Media.Color.FromRgb(11, 76, 113));
        private static readonly Brush Fill_blue_border_normal = new SolidColorBrush(System.Windows.Media.Color.FromRgb(11, 76, 113));
        private static readonly Brush Fill_blue_border_hover = new SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 107, 147));
        private static readonly Brush Fill_blue_border_down = new SolidColorBrush(System.Windows.Media.Color.FromRgb(4, 50, 82));

        private static readonly Brush Fill_red_normal = new SolidColorBrush(System.Windows.Media.Color.FromRgb(178, 50, 72));
        private static readonly Brush Fill_red_hover = new SolidColorBrush(System.Windows.Media.Color.FromRgb(216, 78, 99));
        private static readonly Brush Fill_red_down = new SolidColorBrush(System.Windows.Media.Color.FromRgb(125, 27, 45));
        private static readonly Brush Fill_red_border_normal = new SolidColorBrush(System.Windows.Media.Color.FromRgb(125, 27, 45));
        private static readonly Brush Fill_red_border_hover = new SolidColorBrush(System.Windows.Media.Color.FromRgb(178, 50, 72));
        private static readonly Brush Fill_red_border_down = new SolidColorBrush(System.Windows.Media.Color.FromRgb(80, 14, 28));

        private static readonly Brush Fill_grey_normal = new SolidColorBrush(System.Windows.Media.Color.FromRgb(88, 101, 112));
        private static readonly Brush Fill_grey_hover = new SolidColorBrush(System.Windows.Media.Color.FromRgb(112, 128, 140));
        private static readonly Brush Fill_grey_down = new SolidColorBrush(System.Windows.Media.Color.FromRgb(62, 73, 82));
        private static readonly Brush Fill_grey_border_normal = new SolidColorBrush(System.Windows.Media.Color.FromRgb(54, 65, 74));
        private static readonly Brush Fill_grey_border_hover = new SolidColorBrush(System.Windows.Media.Color.FromRgb(88, 101, 112));
        private static readonly Brush Fill_grey_border_down = new SolidColorBrush(System.Windows.Media.Color.FromRgb(39, 48, 56));

        /// <summary>
        /// Label and icon brushes: light or dark is chosen by background brightness, and
        /// Text_disabled overrides both while IsEnabled is false.
        /// </summary>
        private static readonly Brush Text_light = Brushes.White;
        private static readonly Brush Text_dark = Brushes.Black;
        private static readonly Brush Text_disabled = new SolidColorBrush(System.Windows.Media.Color.FromRgb(72, 102, 118));

        /// <summary>
        /// Default Blue_O__Blue_O. A change repaints for the current hover state and rebuilds the
        /// content, because split schemes can change which part shows.
        /// </summary>
        public static readonly DependencyProperty ColorProperty = DependencyProperty.Register(
            nameof(Color),
            typeof(Calvetor_button_color),
            typeof(Calvetor_button),
            new PropertyMetadata(Calvetor_button_color.Blue_O__Blue_O, UI__button__visual_property_changed));

        /// <summary>
        /// Default None, which leaves the caller's content untouched. Any other value makes
        /// UI__button__apply_content replace the content with an icon, or with an icon plus label.
        /// </summary>
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
            nameof(Icon),
            typeof(Calvetor_button_icon),
            typeof(Calvetor_button),
            new PropertyMetadata(Calvetor_button_icon.None, UI__button__visual_property_changed));

        /// <summary>
        /// Default Custom. The callback runs only on a change, so a new button keeps whatever Width
        /// and HorizontalAlignment it is given until Content or Stretch is chosen.
        /// </summary>
        public static readonly DependencyProperty WidthModeProperty = DependencyProperty.Register(
            nameof(WidthMode),
            typeof(Calvetor_button_width_mode),
            typeof(Calvetor_button),
            new PropertyMetadata(Calvetor_button_width_mode.Custom, UI__button__width_mode_changed));

        /// <summary>
        /// Default Standard. The constructor sets the Standard height and padding itself, because
        /// the change callback never runs for the default value.
        /// </summary>
        public static readonly DependencyProperty SizeProperty = DependencyProperty.Register(
            nameof(Size),
            typeof(Calvetor_button_size),
            typeof(Calvetor_button),
            new PropertyMetadata(Calvetor_button_size.Standard, UI__button__size_changed));

        /// <summary>
        /// Drives the private corner radius below. The template binds to that radius, not to this
        /// bool, because a template binding needs a property of matching type.
        /// </summary>
        public static readonly DependencyProperty bRounded_cornersProperty = DependencyProperty.Register(
            nameof(bRounded_corners),
            typeof(bool),
            typeof(Calvetor_button),
            new PropertyMetadata(false, UI__button__rounded_corners_changed));

        /// <summary>
        /// Private dependency property so the template's Border can bind CornerRadius to it. It
        /// only ever holds Corner_radius_none or Corner_radius_rounded.
        /// </summary>
        private static readonly DependencyProperty Button_corner_radiusProperty = DependencyProperty.Register(
            nameof(Button_corner_radius),
            typeof(CornerRadius),
            typeof(Calvetor_button),
            new PropertyMetadata(Corner_radius_none));

        /// <summary>
        /// The content the caller last assigned, kept apart from the icon or panel that may
        /// actually be shown. It is used to rebuild the content and to restore it when Icon returns
        /// to None.
        /// </summary>
        private object? originalContent;
        /// <summary>
        /// True while this class itself writes Content or Width. OnContentChanged and
        /// OnPropertyChanged check it to tell their own writes from the caller's.
        /// </summary>
        private bool applyingContent;
        /// <summary>
        /// Set for the length of a blink. The mouse and enabled handlers skip their updates while
        /// it is set, so the blink colors are not overwritten midway.
        /// </summary>
        private bool isBlinking;
        /// <summary>
        /// True when the current Width was set automatically for an icon-only button. Only then may
        /// it be recomputed or reset to NaN; a Width the caller sets clears it.
        /// </summary>
        private bool flag__auto_icon_width_applied;

        public Calvetor_button_color Color
        {
            get => (Calvetor_button_color)GetValue(ColorProperty);
            set => SetValue(ColorProperty, value);
        }

        public Calvetor_button_icon Icon
        {
            get => (Calvetor_button_icon)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public Calvetor_button_width_mode WidthMode
        {
            get => (Calvetor_button_width_mode)GetValue(WidthModeProperty);
            set => SetValue(WidthModeProperty, value);
        }

        public Calvetor_button_size Size
        {
            get => (Calvetor_button_size)GetValue(SizeProperty);
            set => SetValue(SizeProperty, value);
        }

        public bool bRounded_corners
        {
            get => (bool)GetValue(bRounded_cornersProperty);
            set => SetValue(bRounded_cornersProperty, value);
        }

        private CornerRadius Button_corner_radius
        {
            get => (CornerRadius)GetValue(Button_corner_radiusProperty);
            set => SetValue(Button_corner_radiusProperty, value);
        }

        /// <summary>
        /// These values match the Standard branch of UI__button__apply_size, apart from
        /// VerticalAlignment. OverridesDefaultStyle comes before the template so the theme style
        /// cannot replace it.
        /// </summary>
        public Calvetor_button()
        {
            Height = 34;
            MinHeight = 34;
            BorderThickness = new Thickness(1);
            Padding = new Thickness(10, 7, 10, 7);
            Margin = new Thickness(6);
            FontWeight = FontWeights.SemiBold;
            HorizontalContentAlignment = HorizontalAlignment.Center;
            VerticalContentAlignment = VerticalAlignment.Center;
            Cursor = Cursors.Hand;
            OverridesDefaultStyle = true;
            Template = UI__button__create_template();
            // Sets the starting radius directly, because the bRounded_corners callback does not
            // run for its default false.
            UI__button__apply_corner_radius();

            // The template has no triggers, so all hover, press and disabled looks come from these
            // handlers. Loaded gives the first paint.
            Loaded += (_, _) => UI__button__apply_visual_state(Is_mouse_over: false);
            IsEnabledChanged += (_, _) => UI__button__apply_visual_state(Is_mouse_over: false);
            MouseEnter += (_, _) => UI__button__apply_visual_state(Is_mouse_over: true);
            MouseLeave += (_, _) => UI__button__apply_visual_state(Is_mouse_over: false);
            // The tunneling Preview events reach this handler before the Button's own bubbling
            // mouse handling. Mouse up returns to hover or normal depending on whether the pointer
            // is still over the button.
            PreviewMouseDown += (_, _) => UI__button__apply_visual_state(Is_mouse_over: true, Is_mouse_down: true);
            PreviewMouseUp += (_, _) => UI__button__apply_visual_state(Is_mouse_over: IsMouseOver);
        }

        /// <summary>
        /// Flashes the button between its hover and down brushes: three cycles of two 83 ms steps,
        /// six steps in all. A call made while a blink is running returns at once.
        /// </summary>
        public async void Make_button_blink_for_1_second()
        {
            if (isBlinking)
            {
                return;
            }

            isBlinking = true;
            try
            {
                // Asks for the hover part, so a split scheme such as Blue_O__Red_O blinks in its
                // hover part's colors. The content is not rebuilt during the blink, so the icon
                // and label keep the brush they had.
                var blinkSpec = UI__button__get_visual_spec(Use_hover_part: true);
                for (var index = 0; index < 3; index++)
                {
                    Background = blinkSpec.Background_hover;
                    BorderBrush = blinkSpec.Border_hover;
                    Foreground = UI__button__foreground_for_background(blinkSpec.Background_hover);
                    await System.Threading.Tasks.Task.Delay(83);

                    Background = blinkSpec.Background_down;
                    BorderBrush = blinkSpec.Border_down;
                    Foreground = UI__button__foreground_for_background(blinkSpec.Background_down);
                    await System.Threading.Tasks.Task.Delay(83);
                }
            }
            finally
            {
                // The flag is cleared before the restore so that later mouse events are handled
                // again. The restore uses the live IsMouseOver, because events during the blink
                // were dropped.
                isBlinking = false;
                UI__button__apply_visual_state_core(IsMouseOver);
            }
        }

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);

            if (applyingContent)
            {
                return;
            }

            // Only content from outside reaches this point. Without the applyingContent guard, the
            // icon or panel built by UI__button__apply_content would replace originalContent and
            // the caller's text would be lost.
            originalContent = newContent;
            UI__button__apply_content();
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs Event_args)
        {
            base.OnPropertyChanged(Event_args);

            // A Width that the caller sets replaces the automatic icon width, so later rebuilds
            // leave it alone.
            if (Event_args.Property == WidthProperty && !applyingContent)
            {
                flag__auto_icon_width_applied = false;
            }
        }

        /// <summary>
        /// Shared callback for Color and Icon: repaint for the current pointer state, then rebuild
        /// the content with the new icon or brush.
        /// </summary>
        private static void UI__button__visual_property_changed(DependencyObject Dependency_object, DependencyPropertyChangedEventArgs Event_args)
        {
            var The_button = (Calvetor_button)Dependency_object;
            The_button.UI__button__apply_visual_state(The_button.IsMouseOver);
            The_button.UI__button__apply_content();
        }

        /// <summary>
        /// Content and Stretch both clear Width to NaN so layout sizes the button. This Width write
        /// is not under applyingContent, so OnPropertyChanged also clears the auto icon width flag.
        /// Custom changes nothing.
        /// </summary>
        private static void UI__button__width_mode_changed(DependencyObject Dependency_object, DependencyPropertyChangedEventArgs Event_args)
        {
            var The_button = (Calvetor_button)Dependency_object;
            if (The_button.WidthMode == Calvetor_button_width_mode.Content)
            {
                The_button.Width = double.NaN;
                The_button.HorizontalAlignment = HorizontalAlignment.Center;
                return;
            }

            if (The_button.WidthMode == Calvetor_button_width_mode.Stretch)
            {
                The_button.Width = double.NaN;
                The_button.HorizontalAlignment = HorizontalAlignment.Stretch;
            }
        }

        /// <summary>
        /// A size change can move the height and padding that UI__button__create_icon reads, so the
        /// content is rebuilt after the new size is applied.
        /// </summary>
        private static void UI__button__size_changed(DependencyObject Dependency_object, DependencyPropertyChangedEventArgs Event_args)
        {
            var The_button = (Calvetor_button)Dependency_object;
            The_button.UI__button__apply_size();
            The_button.UI__button__apply_content();
        }

        private static void UI__button__rounded_corners_changed(DependencyObject Dependency_object, DependencyPropertyChangedEventArgs Event_args)
        {
            ((Calvetor_button)Dependency_object).UI__button__apply_corner_radius();
        }

        private void UI__button__apply_corner_radius()
        {
            Button_corner_radius = bRounded_corners ? Corner_radius_rounded : Corner_radius_none;
        }

        /// <summary>
        /// Grid gives a 22-unit button with 2-unit padding. Custom only drops MinHeight and keeps
        /// the current Height and Padding. Standard and any other value restore the 34-unit values
        /// from the constructor.
        /// </summary>
        private void UI__button__apply_size()
        {
            if (Size == Calvetor_button_size.Grid)
            {
                Height = 22;
                MinHeight = 0;
                Padding = new Thickness(2);
                VerticalAlignment = VerticalAlignment.Center;
                return;
            }

            if (Size == Calvetor_button_size.Custom)
            {
                MinHeight = 0;
                VerticalAlignment = VerticalAlignment.Center;
                return;
            }

            Height = 34;
            MinHeight = 34;
            Padding = new Thickness(10, 7, 10, 7);
            VerticalAlignment = VerticalAlignment.Stretch;
        }

        /// <summary>
        /// Builds a Border bound to the button's brushes, border thickness and private corner
        /// radius, holding a ContentPresenter whose margin is the button's Padding.
        /// RecognizesAccessKey lets an underscore in string content mark an access key.
        /// </summary>
        private static ControlTemplate UI__button__create_template()
        {
            var The_border = new FrameworkElementFactory(typeof(Border));
            The_border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            The_border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
            The_border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));
            The_border.SetValue(Border.CornerRadiusProperty, new TemplateBindingExtension(Button_corner_radiusProperty));

            var The_content = new FrameworkElementFactory(typeof(ContentPresenter));
            The_content.SetValue(ContentPresenter.MarginProperty, new TemplateBindingExtension(PaddingProperty));
            The_content.SetValue(ContentPresenter.HorizontalAlignmentProperty, new TemplateBindingExtension(HorizontalContentAlignmentProperty));
            The_content.SetValue(ContentPresenter.VerticalAlignmentProperty, new TemplateBindingExtension(VerticalContentAlignmentProperty));
            The_content.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
            The_border.AppendChild(The_content);

            return new ControlTemplate(typeof(System.Windows.Controls.Button))
            {
                VisualTree = The_border
            };
        }

        /// <summary>
        /// The entry point for events and property callbacks. It does nothing while a blink runs.
        /// </summary>
        private void UI__button__apply_visual_state(bool Is_mouse_over, bool Is_mouse_down = false)
        {
            if (isBlinking)
            {
                return;
            }

            UI__button__apply_visual_state_core(Is_mouse_over, Is_mouse_down);
        }

        /// <summary>
        /// Disabled buttons always use the normal brushes of the non-hover part, with the disabled
        /// text brush. In both branches the content is rebuilt last, because the icon and label
        /// copy Foreground when they are created.
        /// </summary>
        private void UI__button__apply_visual_state_core(bool Is_mouse_over, bool Is_mouse_down = false)
        {
            if (!IsEnabled)
            {
                var The_disabled_spec = UI__button__get_visual_spec(Use_hover_part: false);
                Background = The_disabled_spec.Background_normal;
                BorderBrush = The_disabled_spec.Border_normal;
                Foreground = Text_disabled;
                UI__button__apply_content();
                return;
            }

            // Pressing counts as hovering when choosing the part. For example, Blue_O__Red_O held
            // down paints Background_red_down with Border_red.
            var Use_hover_part = Is_mouse_over || Is_mouse_down;
            var The_spec = UI__button__get_visual_spec(Use_hover_part);
            Background = Is_mouse_down
                ? The_spec.Background_down
                : Is_mouse_over
                    ? The_spec.Background_hover
                    : The_spec.Background_normal;
            BorderBrush = Is_mouse_down
                ? The_spec.Border_down
                : Is_mouse_over
                    ? The_spec.Border_hover
                    : The_spec.Border_normal;
            Foreground = UI__button__foreground_for_background(Background);
            UI__button__apply_content();
        }

        /// <summary>
        /// First maps the scheme to one part. The two split schemes switch part only when
        /// Use_hover_part is true; otherwise they fall to Blue_O, as does any unlisted value. The
        /// part is then turned into its six brushes.
        /// </summary>
        private Button_visual_spec UI__button__get_visual_spec(bool Use_hover_part)
        {
            var The_part = Color switch
            {
                Calvetor_button_color.Red_O__Red_O => Button_color_part.Red_O,
                Calvetor_button_color.Blue_R__Blue_R => Button_color_part.Blue_R,
                Calvetor_button_color.Red_R__Red_R => Button_color_part.Red_R,
                Calvetor_button_color.Grey_R__Grey_R => Button_color_part.Grey_R,
                Calvetor_button_color.Blue_O__Red_O when Use_hover_part => Button_color_part.Red_O,
                Calvetor_button_color.Blue_O__Blue_R when Use_hover_part => Button_color_part.Blue_R,
                _ => Button_color_part.Blue_O
            };

            // Red_O and the default Blue_O keep one border brush in all three states. The Blue_R,
            // Red_R and Grey_R parts change both fill and border for each state.
            return The_part switch
            {
                Button_color_part.Red_O => new Button_visual_spec(
                    Background_red_normal,
                    Background_red_hover,
                    Background_red_down,
                    Border_red,
                    Border_red,
                    Border_red),
                Button_color_part.Blue_R => new Button_visual_spec(
                    Fill_blue_normal,
                    Fill_blue_hover,
                    Fill_blue_down,
                    Fill_blue_border_normal,
                    Fill_blue_border_hover,
                    Fill_blue_border_down),
                Button_color_part.Red_R => new Button_visual_spec(
                    Fill_red_normal,
                    Fill_red_hover,
                    Fill_red_down,
                    Fill_red_border_normal,
                    Fill_red_border_hover,
                    Fill_red_border_down),
                Button_color_part.Grey_R => new Button_visual_spec(
                    Fill_grey_normal,
                    Fill_grey_hover,
                    Fill_grey_down,
                    Fill_grey_border_normal,
                    Fill_grey_border_hover,
                    Fill_grey_border_down),
                _ => new Button_visual_spec(
                    Background_normal,
                    Background_hover,
                    Background_down,
                    Border_normal,
                    Border_normal,
                    Border_normal)
            };
        }

        /// <summary>
        /// Weighted brightness with weights 0.299, 0.587 and 0.114 for R, G and B. For example,
        /// Fill_grey_hover (112, 128, 140) gives 33.488 + 75.136 + 15.96 = 124.584, which is below
        /// 128, so the text is light. Non-solid brushes also get light text.
        /// </summary>
        private static Brush UI__button__foreground_for_background(Brush The_background)
        {
            if (The_background is not SolidColorBrush The_solid_color_brush)
            {
                return Text_light;
            }

            var The_color = The_solid_color_brush.Color;
            var Perceived_intensity = (0.299 * The_color.R) + (0.587 * The_color.G) + (0.114 * The_color.B);
            return Perceived_intensity < 128 ? Text_light : Text_dark;
        }

        /// <summary>
        /// Builds what the ContentPresenter shows from originalContent and Icon. It is called after
        /// every repaint, so each hover change creates a new icon with the current brush.
        /// </summary>
        private void UI__button__apply_content()
        {
            // An icon removed at run time gives the caller's own content back and drops its icon
            // width.
            if (Icon == Calvetor_button_icon.None)
            {
                if (flag__auto_icon_width_applied)
                {
                    Width = double.NaN;
                    flag__auto_icon_width_applied = false;
                }

                // The write is wrapped in applyingContent so that OnContentChanged does not treat
                // the restored value as new caller content. The reference check skips a write when
                // nothing changed.
                if (!ReferenceEquals(Content, originalContent))
                {
                    applyingContent = true;
                    Content = originalContent;
                    applyingContent = false;
                }

                return;
            }

            // Any non-null content whose ToString result is not blank counts as text, and that
            // string becomes the label.
            var Has_text = originalContent is not null && !string.IsNullOrWhiteSpace(originalContent.ToString());
            var The_icon = UI__button__create_icon(Icon);

            // Must be set before any Width or Content write below, so that OnPropertyChanged keeps
            // the auto width flag and OnContentChanged keeps originalContent. The finally clears
            // it even when a write throws.
            applyingContent = true;
            try
            {
                if (!Has_text)
                {
                    // The width is recomputed only when none is set or the last one was automatic,
                    // so a Width chosen by the caller survives. For example, a Standard icon-only
                    // button gets 46, Grid gets 22, and Custom with Height 28 gets 28.
                    if (double.IsNaN(Width) || flag__auto_icon_width_applied)
                    {
                        Width = Size switch
                        {
                            Calvetor_button_size.Grid => 22,
                            Calvetor_button_size.Custom => double.IsNaN(Height) ? 34 : Height,
                            _ => 46
                        };
                        flag__auto_icon_width_applied = true;
                    }

                    Content = The_icon;
                    return;
                }

                // The button now has text beside its icon, so an earlier icon-only width is
                // dropped and layout sizes the button again.
                if (flag__auto_icon_width_applied)
                {
                    Width = double.NaN;
                    flag__auto_icon_width_applied = false;
                }

                // The panel and its children are not hit-test visible, so clicks and hover land on
                // the button itself. The TextBlock copies Foreground and FontWeight at build time,
                // which is why every repaint rebuilds the content.
                var The_panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center,
                    IsHitTestVisible = false
                };
                The_panel.Children.Add(The_icon);
                The_panel.Children.Add(new TextBlock
                {
                    Text = originalContent?.ToString() ?? string.Empty,
                    Margin = new Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = Foreground,
                    FontWeight = FontWeight,
                    IsHitTestVisible = false
                });

                Content = The_panel;
            }
            finally
            {
                applyingContent = false;
            }
        }

        /// <summary>
        /// Draws the icon on a fixed 20 by 20 canvas inside a Viewbox of the computed size.
        /// Standard gives 34 - 7 - 7 - 2 = 18. Custom at Height 50 with the default padding gives
        /// 34, clamped to 20. Grid always gives 16.
        /// </summary>
        private FrameworkElement UI__button__create_icon(Calvetor_button_icon The_icon)
        {
            var Button_height = double.IsNaN(Height)
                ? (Size == Calvetor_button_size.Grid ? 22 : 34)
                : Height;
            var The_icon_size = Size == Calvetor_button_size.Grid
                ? 16
                : Math.Clamp(Button_height - Padding.Top - Padding.Bottom - 2, 12, 20);
            // A disabled button draws its icon in Text_disabled, whatever Foreground says.
            var The_brush = IsEnabled ? Foreground : Text_disabled;
            var The_canvas = new Canvas
            {
                Width = 20,
                Height = 20,
                IsHitTestVisible = false
            };

            // Shapes are placed in the 20-unit canvas space. Rectangles, dots and the circle are
            // offset through Margin, while lines, paths and the polygon use absolute points. An
            // icon value not listed here leaves the canvas empty.
            switch (The_icon)
            {
                case Calvetor_button_icon.Copy:
                    The_canvas.Children.Add(UI__button__rectangle(4, 3, 9, 11, The_brush));
                    The_canvas.Children.Add(UI__button__rectangle(8, 7, 9, 11, The_brush));
                    break;

                case Calvetor_button_icon.New:
                    The_canvas.Children.Add(new Ellipse
                    {
                        Width = 16,
                        Height = 16,
                        Margin = new Thickness(2),
                        Stroke = The_brush,
                        StrokeThickness = 2,
                        IsHitTestVisible = false
                    });
                    The_canvas.Children.Add(UI__button__line(10, 6, 10, 14, The_brush));
                    The_canvas.Children.Add(UI__button__line(6, 10, 14, 10, The_brush));
                    break;

                case Calvetor_button_icon.Clear:
                    The_canvas.Children.Add(new Rectangle
                    {
                        Width = 12,
                        Height = 2.5,
                        Margin = new Thickness(4, 5, 0, 0),
                        Fill = The_brush,
                        IsHitTestVisible = false
                    });
                    The_canvas.Children.Add(UI__button__rectangle(5, 8, 10, 8, The_brush));
                    The_canvas.Children.Add(UI__button__line(8, 10, 8, 14, The_brush));
                    The_canvas.Children.Add(UI__button__line(12, 10, 12, 14, The_brush));
                    break;

                case Calvetor_button_icon.Menu:
                    The_canvas.Children.Add(UI__button__dot(4, 8, The_brush));
                    The_canvas.Children.Add(UI__button__dot(9, 8, The_brush));
                    The_canvas.Children.Add(UI__button__dot(14, 8, The_brush));
                    break;

                case Calvetor_button_icon.Delete:
                    The_canvas.Children.Add(UI__button__line(5, 5, 15, 15, The_brush));
                    The_canvas.Children.Add(UI__button__line(15, 5, 5, 15, The_brush));
                    break;

                case Calvetor_button_icon.Save:
                    The_canvas.Children.Add(UI__button__rectangle(4, 3, 12, 14, The_brush));
                    The_canvas.Children.Add(new Rectangle
                    {
                        Width = 7,
                        Height = 4,
                        Margin = new Thickness(7, 3, 0, 0),
                        Fill = The_brush,
                        IsHitTestVisible = false
                    });
                    The_canvas.Children.Add(new Rectangle
                    {
                        Width = 7,
                        Height = 5,
                        Margin = new Thickness(7, 11, 0, 0),
                        Stroke = The_brush,
                        StrokeThickness = 2,
                        IsHitTestVisible = false
                    });
                    break;

                case Calvetor_button_icon.Refresh:
                    The_canvas.Children.Add(UI__button__line(14, 4, 17, 4, The_brush));
                    The_canvas.Children.Add(UI__button__line(17, 4, 17, 7, The_brush));
                    The_canvas.Children.Add(UI__button__line(6, 16, 3, 16, The_brush));
                    The_canvas.Children.Add(UI__button__line(3, 16, 3, 13, The_brush));
                    // Two arcs of radius 7 in path markup, each paired with the two short lines
                    // above that form a corner at its free end.
                    The_canvas.Children.Add(UI__button__arc_path("M 16 7 A 7 7 0 0 0 5 5", The_brush));
                    The_canvas.Children.Add(UI__button__arc_path("M 4 13 A 7 7 0 0 0 15 15", The_brush));
                    break;

                case Calvetor_button_icon.Trash:
                    The_canvas.Children.Add(new Rectangle
                    {
                        Width = 10,
                        Height = 2,
                        Margin = new Thickness(5, 4, 0, 0),
                        Fill = The_brush,
                        IsHitTestVisible = false
                    });
                    The_canvas.Children.Add(UI__button__line(8, 3, 12, 3, The_brush));
                    The_canvas.Children.Add(UI__button__rectangle(6, 7, 8, 10, The_brush));
                    The_canvas.Children.Add(UI__button__line(8, 9, 8, 15, The_brush));
                    The_canvas.Children.Add(UI__button__line(12, 9, 12, 15, The_brush));
                    break;

                case Calvetor_button_icon.Open_dropdown:
                    The_canvas.Children.Add(new Polygon
                    {
                        Points = new PointCollection
                        {
                            new Point(3, 6),
                            new Point(17, 6),
                            new Point(10, 15)
                        },
                        Fill = The_brush,
                        IsHitTestVisible = false
                    });
                    break;
            }

            // Uniform stretch scales the whole 20-unit drawing, strokes included. At size 16, a
            // 2-unit stroke becomes 1.6 units wide.
            var The_viewbox = new Viewbox
            {
                Width = The_icon_size,
                Height = The_icon_size,
                Stretch = Stretch.Uniform,
                IsHitTestVisible = false
            };
            The_viewbox.Child = The_canvas;

            return The_viewbox;
        }

        /// <summary>
        /// Outlined rectangle with a 2-unit stroke, its top-left corner at (X, Y) through Margin.
        /// </summary>
        private static Rectangle UI__button__rectangle(double X, double Y, double Width, double Height, Brush Brush)
        {
            return new Rectangle
            {
                Width = Width,
                Height = Height,
                Margin = new Thickness(X, Y, 0, 0),
                Stroke = Brush,
                StrokeThickness = 2,
                IsHitTestVisible = false
            };
        }

        /// <summary>
        /// Straight 2-unit line with rounded caps, so the ends of crossing or touching lines meet
        /// without square corners.
        /// </summary>
        private static Line UI__button__line(double X1, double Y1, double X2, double Y2, Brush Brush)
        {
            return new Line
            {
                X1 = X1,
                Y1 = Y1,
                X2 = X2,
                Y2 = Y2,
                Stroke = Brush,
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                IsHitTestVisible = false
            };
        }

        /// <summary>
        /// Parses path markup into geometry and strokes it with a transparent fill, so an open arc
        /// shows no filled wedge.
        /// </summary>
        private static Path UI__button__arc_path(string The_path_data, Brush Brush)
        {
            return new Path
            {
                Data = Geometry.Parse(The_path_data),
                Stroke = Brush,
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Fill = Brushes.Transparent,
                IsHitTestVisible = false
            };
        }

        /// <summary>
        /// Filled 4-unit circle with its top-left corner at (X, Y); the Menu icon uses three of
        /// these.
        /// </summary>
        private static Ellipse UI__button__dot(double X, double Y, Brush Brush)
        {
            return new Ellipse
            {
                Width = 4,
                Height = 4,
                Margin = new Thickness(X, Y, 0, 0),
                Fill = Brush,
                IsHitTestVisible = false
            };
        }

        /// <summary>
        /// The five brush sets a scheme can resolve to. A split scheme picks between two of them by
        /// hover state.
        /// </summary>
        private enum Button_color_part
        {
            Blue_O,
            Red_O,
            Blue_R,
            Red_R,
            Grey_R
        }

        /// <summary>
        /// The brushes for one part, covering the normal, hover and down states of both background
        /// and border.
        /// </summary>
        private readonly record struct Button_visual_spec(
            Brush Background_normal,
            Brush Background_hover,
            Brush Background_down,
            Brush Border_normal,
            Brush Border_hover,
            Brush Border_down);
    }
}
