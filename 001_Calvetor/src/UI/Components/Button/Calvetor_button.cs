/*
 * Turns a WPF button into a self-drawing control: a code-built template with a Border and a
 * ContentPresenter, colours picked from a fixed palette by the Color property and the mouse state,
 * and an optional vector icon shown alone or beside the caller's text. Mouse and enable events
 * feed UI__button__apply_visual_state, which sets Background, BorderBrush and Foreground and then
 * rebuilds the content so the icon and label pick up the new text brush. originalContent keeps the
 * caller's content apart from the icon or panel the class puts in its place, and applyingContent
 * marks those internal writes. A short blink animation takes over the colours, and isBlinking
 * holds off ordinary state updates until it restores them.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Calvetor.UI.Components.Button
{
    /// <summary>
    /// Every state change is applied in code from events and property callbacks, not by template
    /// triggers, so each new visual rule must go through UI__button__apply_visual_state_core to
    /// stay in step.
    /// </summary>
    public sealed class Calvetor_button : System.Windows.Controls.Button
    {
        /// <summary>
        /// Corner radius is 0 or 3 only; bRounded_corners picks between these two through
        /// UI__button__apply_corner_radius.
        /// </summary>
        private static readonly CornerRadius Corner_radius_none = new(0);
        private static readonly CornerRadius Corner_radius_rounded = new(3);

        /// <summary>
        /// Palette brushes are static, so every button instance shares the same brush objects.
        /// </summary>
        private static readonly Brush Background_normal = new SolidColorBrush(
            System.Windows.Media.Color.FromRgb(8, 26, 42));

        private static readonly Brush Background_hover = new SolidColorBrush(
            System.Windows.Media.Color.FromRgb(10, 42, 68));

        private static readonly Brush Background_down = new SolidColorBrush(
            System.Windows.Media.Color.FromRgb(4, 20, 34));

        private static readonly Brush Background_red_normal = new SolidColorBrush(
            System.Windows.Media.Color.FromRgb(54, 10, 18));

        private static readonly Brush Background_red_hover = new SolidColorBrush(
            System.Windows.Media.Color.FromRgb(84, 17, 28));

        private static readonly Brush Background_red_down = new SolidColorBrush(
            System.Windows.Media.Color.FromRgb(42, 6, 14));

        private static readonly Brush Border_normal = new SolidColorBrush(
            System.Windows.Media.Color.FromRgb(20, 107, 147));

        private static readonly Brush Border_red = new SolidColorBrush(
            System.Windows.Media.Color.FromRgb(178, 50, 72));

        private static readonly Brush Fill_blue_normal = new SolidColorBrush(
            System.Windows.Media.Color.FromRgb(20, 107, 147));

        private static readonly Brush Fill_blue_hover = new SolidColorBrush(
            System.Windows.Media.Color.FromRgb(39, 145, 190));

        private static readonly Brush Fill_blue_down = new SolidColorBrush(
            System.Windows.Media.Color.FromRgb(11, 76, 113));

        private static readonly Brush Fill_blue_border_normal = new SolidColorBrush(
            System.Windows.Media.Color.FromRgb(11, 76, 113));

        private static readonly Brush Fill_blue_border_hover = new SolidColorBrush(
            System.Windows.Media.Color.FromRgb(20, 107, 147));

        private static readonly Brush Fill_blue_border_down = new SolidColorBrush(
            System.Windows.Media.Color.FromRgb(4, 50, 82));

        private static readonly Brush Fill_red_normal = new SolidColorBrush(
            System.Windows.Media.Color.FromRgb(178, 50, 72));

        private static readonly Brush Fill_red_hover = new SolidColorBrush(
            System.Windows.Media.Color.FromRgb(216, 78, 99));

        private static readonly Brush Fill_red_down = new SolidColorBrush(
            System.Windows.Media.Color.FromRgb(125, 27, 45));

        private static readonly Brush Fill_red_border_normal = new SolidColorBrush(
            System.Windows.Media.Color.FromRgb(125, 27, 45));

        private static readonly Brush Fill_red_border_hover = new SolidColorBrush(
            System.Windows.Media.Color.FromRgb(178, 50, 72));

        private static readonly Brush Fill_red_border_down = new SolidColorBrush(
            System.Windows.Media.Color.FromRgb(80, 14, 28));

        private static readonly Brush Fill_grey_normal = new SolidColorBrush(
            System.Windows.Media.Color.FromRgb(88, 101, 112));

        private static readonly Brush Fill_grey_hover = new SolidColorBrush(
            System.Windows.Media.Color.FromRgb(112, 128, 140));

        private static readonly Brush Fill_grey_down = new SolidColorBrush(
            System.Windows.Media.Color.FromRgb(62, 73, 82));

        private static readonly Brush Fill_grey_border_normal = new SolidColorBrush(
            System.Windows.Media.Color.FromRgb(54, 65, 74));

        private static readonly Brush Fill_grey_border_hover = new SolidColorBrush(
            System.Windows.Media.Color.FromRgb(88, 101, 112));

        private static readonly Brush Fill_grey_border_down = new SolidColorBrush(
            System.Windows.Media.Color.FromRgb(39, 48, 56));

        /// <summary>
        /// Text brushes are not fixed per palette entry; UI__button__foreground_for_background
        /// picks light or dark text from each background's luminance.
        /// </summary>
        private static readonly Brush Text_light = Brushes.White;
        private static readonly Brush Text_dark = Brushes.Black;
        /// <summary>
        /// Used both as the disabled text colour and, in UI__button__create_icon, as the disabled
        /// icon stroke.
        /// </summary>
        private static readonly Brush Text_disabled = new SolidColorBrush(
            System.Windows.Media.Color.FromRgb(72, 102, 118));

        /// <summary>
        /// The default Blue_O__Blue_O maps to the Blue_O part in UI__button__get_visual_spec; a
        /// colour change refreshes brushes and rebuilds content through
        /// UI__button__visual_property_changed.
        /// </summary>
        public static readonly DependencyProperty ColorProperty =
            DependencyProperty.Register(nameof(Color), typeof(Calvetor_button_color), 
                typeof(Calvetor_button),
                new PropertyMetadata(Calvetor_button_color.Blue_O__Blue_O,
                    UI__button__visual_property_changed));

        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register(nameof(Icon), typeof(Calvetor_button_icon),
                typeof(Calvetor_button),
                new PropertyMetadata(Calvetor_button_icon.None,
                    UI__button__visual_property_changed));

        /// <summary>
        /// Custom is the default, and UI__button__width_mode_changed leaves Width and
        /// HorizontalAlignment alone for it.
        /// </summary>
        public static readonly DependencyProperty WidthModeProperty =
            DependencyProperty.Register(nameof(WidthMode), typeof(Calvetor_button_width_mode),
                typeof(Calvetor_button),
                new PropertyMetadata(Calvetor_button_width_mode.Custom,
                    UI__button__width_mode_changed));

        /// <summary>
        /// Standard is the default, and the constructor sets the matching 34 height and padding
        /// directly because a default value raises no change callback.
        /// </summary>
        public static readonly DependencyProperty SizeProperty =
            DependencyProperty.Register(nameof(Size), typeof(Calvetor_button_size),
                typeof(Calvetor_button),
                new PropertyMetadata(Calvetor_button_size.Standard,
                    UI__button__size_changed));

        public static readonly DependencyProperty bRounded_cornersProperty =
            DependencyProperty.Register(nameof(bRounded_corners), typeof(bool),
                typeof(Calvetor_button),
                new PropertyMetadata(false,
                    UI__button__rounded_corners_changed));

        /// <summary>
        /// Private; its only reader is the template's Border, which binds CornerRadius to it.
        /// </summary>
        private static readonly DependencyProperty Button_corner_radiusProperty =
            DependencyProperty.Register(nameof(Button_corner_radius), typeof(CornerRadius),
                typeof(Calvetor_button),
                new PropertyMetadata(Corner_radius_none));

        /// <summary>
        /// The content the caller last set, kept so it can be restored or used as the label text
        /// when the class has put an icon or panel into Content.
        /// </summary>
        private object? originalContent;
        /// <summary>
        /// True while the class writes Content or an automatic Width itself, so OnContentChanged
        /// keeps originalContent and OnPropertyChanged keeps the auto-width flag.
        /// </summary>
        private bool applyingContent;
        /// <summary>
        /// True during Make_button_blink_for_1_second; while set, event-driven state updates are
        /// dropped so they cannot overwrite the blink colours.
        /// </summary>
        private bool isBlinking;
        /// <summary>
        /// True only when Width was set by UI__button__apply_content for an icon-only button, so
        /// that width can be cleared again once text or no icon is shown.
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
        /// Defaults here match the Standard size branch of UI__button__apply_size, because
        /// SizeProperty's callback does not run for its default value.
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
            // OverridesDefaultStyle stops the theme style from supplying its own template, so the
            // template below is what renders.
            OverridesDefaultStyle = true;
            Template = UI__button__create_template();
            // Pushes the initial radius into the private property, since bRounded_corners' default
            // false raises no callback.
            UI__button__apply_corner_radius();

            // Loaded sets the first brushes; before it Background and BorderBrush stay at whatever
            // the base control supplies.
            Loaded += (_, _) => UI__button__apply_visual_state(false, false);
            IsEnabledChanged += (_, _) => UI__button__apply_visual_state(false, false);
            MouseEnter += (_, _) => UI__button__apply_visual_state(true, false);
            MouseLeave += (_, _) => UI__button__apply_visual_state(false, false);
            // Preview events fire before the base Button handles the click, so the pressed colours
            // show at once.
            PreviewMouseDown += (_, _) => UI__button__apply_visual_state(true, true);
            // On release the hover colours come back only if the pointer is still over the button;
            // otherwise the normal colours do.
            PreviewMouseUp += (_, _) => UI__button__apply_visual_state(IsMouseOver, false);
        }

        /// <summary>
        /// Runs on the UI thread: each await resumes there, so setting brushes between delays is
        /// allowed. A second call while one runs returns at once.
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
                // Passing true selects the hover part, so a two-part colour such as Blue_O__Red_O
                // blinks in its second part.
                Button_visual_spec blinkSpec = UI__button__get_visual_spec(true);

                // Three cycles of hover then pressed colours, each step held for 83 ms, so six
                // waits in all.
                for (int index = 0; index < 3; index++)
                {
                    Background = blinkSpec.Background_hover;
                    BorderBrush = blinkSpec.Border_hover;
                    Foreground = UI__button__foreground_for_background(blinkSpec.Background_hover);
                    await Task.Delay(83);

                    Background = blinkSpec.Background_down;
                    BorderBrush = blinkSpec.Border_down;
                    Foreground = UI__button__foreground_for_background(blinkSpec.Background_down);
                    await Task.Delay(83);
                }
            }
            finally
            {
                isBlinking = false;
                UI__button__apply_visual_state_core(IsMouseOver, false);
            }
        }

        /// <summary>
        /// Internal writes are skipped through applyingContent. Any caller write is saved as
        /// originalContent and then rebuilt with the current icon, so the shown content can be a
        /// panel and not the caller's value.
        /// </summary>
        protected override void OnContentChanged(object? oldContent, object? newContent)
        {
            base.OnContentChanged(oldContent, newContent);

            if (applyingContent)
            {
                return;
            }

            originalContent = newContent;
            UI__button__apply_content();
        }

        /// <summary>
        /// WPF calls this for every dependency property change on the button, including Width set
        /// by styles, bindings or code.
        /// </summary>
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
        /// Shared change callback for Color and Icon; the state call rebuilds content itself and
        /// the extra rebuild covers the blink case, where the state call returns early.
        /// </summary>
        private static void UI__button__visual_property_changed(
            DependencyObject Dependency_object,
            DependencyPropertyChangedEventArgs Event_args)
        {
            Calvetor_button button = (Calvetor_button)Dependency_object;
            button.UI__button__apply_visual_state(button.IsMouseOver, false);
            button.UI__button__apply_content();
        }

        /// <summary>
        /// Content centres the button at its natural width and Stretch fills the parent; both clear
        /// Width, and that clear also resets the auto-icon flag through OnPropertyChanged because
        /// applyingContent is false here.
        /// </summary>
        private static void UI__button__width_mode_changed(
            DependencyObject Dependency_object,
            DependencyPropertyChangedEventArgs Event_args)
        {
            Calvetor_button button = (Calvetor_button)Dependency_object;

            if (button.WidthMode == Calvetor_button_width_mode.Content)
            {
                button.Width = double.NaN;
                button.HorizontalAlignment = HorizontalAlignment.Center;
            }
            else if (button.WidthMode == Calvetor_button_width_mode.Stretch)
            {
                button.Width = double.NaN;
                button.HorizontalAlignment = HorizontalAlignment.Stretch;
            }
        }

        /// <summary>
        /// Content is rebuilt after the size change because the icon size and the icon-only width
        /// both read Size, Height and Padding.
        /// </summary>
        private static void UI__button__size_changed(
            DependencyObject Dependency_object,
            DependencyPropertyChangedEventArgs Event_args)
        {
            Calvetor_button button = (Calvetor_button)Dependency_object;
            button.UI__button__apply_size();
            button.UI__button__apply_content();
        }

        private static void UI__button__rounded_corners_changed(
            DependencyObject Dependency_object,
            DependencyPropertyChangedEventArgs Event_args) =>
            ((Calvetor_button)Dependency_object).UI__button__apply_corner_radius();

        private void UI__button__apply_corner_radius() =>
            Button_corner_radius = bRounded_corners ? Corner_radius_rounded : Corner_radius_none;

        /// <summary>
        /// Grid forces a 22 high, 2-padded button; Custom keeps the caller's Height and Padding and
        /// only lifts the 34 minimum; any other value restores the Standard 34 height and 10,7
        /// padding.
        /// </summary>
        private void UI__button__apply_size()
        {
            if (Size == Calvetor_button_size.Grid)
            {
                Height = 22;
                MinHeight = 0;
                Padding = new Thickness(2);
                VerticalAlignment = VerticalAlignment.Center;
            }
            else if (Size == Calvetor_button_size.Custom)
            {
                MinHeight = 0;
                VerticalAlignment = VerticalAlignment.Center;
            }
            else
            {
                Height = 34;
                MinHeight = 34;
                Padding = new Thickness(10, 7, 10, 7);
                VerticalAlignment = VerticalAlignment.Stretch;
            }
        }

        /// <summary>
        /// Built once per instance in the constructor. Template bindings let the Border follow
        /// Background, BorderBrush, BorderThickness and the private corner radius, and let the
        /// presenter follow Padding and the content alignments.
        /// </summary>
        private static ControlTemplate UI__button__create_template()
        {
            FrameworkElementFactory border =
                new(typeof(Border));
            border.SetValue(Border.BackgroundProperty,
                new TemplateBindingExtension(BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty,
                new TemplateBindingExtension(BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty,
                new TemplateBindingExtension(BorderThicknessProperty));
            border.SetValue(Border.CornerRadiusProperty,
                new TemplateBindingExtension(Button_corner_radiusProperty));

            FrameworkElementFactory content =
                new(typeof(ContentPresenter));
            // Padding is applied as the presenter's margin inside the Border, so Padding changes
            // from UI__button__apply_size move the content directly.
            content.SetValue(FrameworkElement.MarginProperty,
                new TemplateBindingExtension(PaddingProperty));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty,
                new TemplateBindingExtension(HorizontalContentAlignmentProperty));
            content.SetValue(FrameworkElement.VerticalAlignmentProperty,
                new TemplateBindingExtension(VerticalContentAlignmentProperty));
            // With access keys recognised, an underscore in string content marks a keyboard access
            // key and is not drawn.
            content.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
            border.AppendChild(content);

            return new ControlTemplate(typeof(System.Windows.Controls.Button))
            {
                VisualTree = border
            };
        }

        /// <summary>
        /// Wrapper used by events and property callbacks; during a blink it does nothing, and the
        /// blink's finally applies the final state.
        /// </summary>
        private void UI__button__apply_visual_state(bool Is_mouse_over, bool Is_mouse_down)
        {
            if (isBlinking)
            {
                return;
            }

            UI__button__apply_visual_state_core(Is_mouse_over, Is_mouse_down);
        }

        /// <summary>
        /// A disabled button ignores mouse flags and uses the normal part of the current colour
        /// with Text_disabled. Otherwise pressed wins over hover, which wins over normal.
        /// </summary>
        private void UI__button__apply_visual_state_core(bool Is_mouse_over, bool Is_mouse_down)
        {
            if (!IsEnabled)
            {
                Button_visual_spec disabledSpec = UI__button__get_visual_spec(false);
                Background = disabledSpec.Background_normal;
                BorderBrush = disabledSpec.Border_normal;
                Foreground = Text_disabled;
                UI__button__apply_content();
                return;
            }

            // The hover part of a two-part colour is used while the pointer is over or pressed,
            // and the first part otherwise.
            Button_visual_spec spec = UI__button__get_visual_spec(Is_mouse_over || Is_mouse_down);

            Background = Is_mouse_down
                ? spec.Background_down
                : Is_mouse_over
                    ? spec.Background_hover
                    : spec.Background_normal;

            BorderBrush = Is_mouse_down
                ? spec.Border_down
                : Is_mouse_over
                    ? spec.Border_hover
                    : spec.Border_normal;

            // Foreground is derived from the brush just set, and content is rebuilt because the
            // label TextBlock copies Foreground when it is made.
            Foreground = UI__button__foreground_for_background(Background);
            UI__button__apply_content();
        }

        /// <summary>
        /// Two steps: first reduce Color to one palette part, letting the Blue_O__Red_O and
        /// Blue_O__Blue_R pairs switch part only when Use_hover_part is true; then expand that part
        /// into six brushes for the three states.
        /// </summary>
        private Button_visual_spec UI__button__get_visual_spec(bool Use_hover_part)
        {
            Button_color_part colorPart = Color switch
            {
                Calvetor_button_color.Red_O__Red_O => Button_color_part.Red_O,
                Calvetor_button_color.Blue_R__Blue_R => Button_color_part.Blue_R,
                Calvetor_button_color.Red_R__Red_R => Button_color_part.Red_R,
                Calvetor_button_color.Grey_R__Grey_R => Button_color_part.Grey_R,
                Calvetor_button_color.Blue_O__Red_O when Use_hover_part => Button_color_part.Red_O,
                Calvetor_button_color.Blue_O__Blue_R when Use_hover_part => Button_color_part.Blue_R,
                _ => Button_color_part.Blue_O
            };

            return colorPart switch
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
        /// Uses the weighted sum 0.299R + 0.587G + 0.114B on a 0–255 scale. For Fill_blue_hover
        /// (39, 145, 190) this is 11.7 + 85.1 + 21.7 = 118.4, under 128, so white text. Non-solid
        /// brushes get white text.
        /// </summary>
        private static Brush UI__button__foreground_for_background(Brush The_background)
        {
            if (The_background is not SolidColorBrush solidColorBrush)
            {
                return Text_light;
            }

            System.Windows.Media.Color color = solidColorBrush.Color;
            double luminance = (0.299 * color.R) + (0.587 * color.G) + (0.114 * color.B);
            return luminance < 128 ? Text_light : Text_dark;
        }

        /// <summary>
        /// Each call makes a fresh icon element and, when there is text, a fresh panel, so brush
        /// and size changes take effect by rebuilding, not by updating old elements.
        /// </summary>
        private void UI__button__apply_content()
        {
            // With no icon the caller's own content is shown, and WidthMode or the caller governs
            // width; an icon removed at run time gives that content back and drops its icon width.
            if (Icon == Calvetor_button_icon.None)
            {
                if (flag__auto_icon_width_applied)
                {
                    Width = double.NaN;
                    flag__auto_icon_width_applied = false;
                }

                // The write is flagged so OnContentChanged does not treat the restore as new
                // caller content.
                if (!ReferenceEquals(Content, originalContent))
                {
                    applyingContent = true;
                    Content = originalContent;
                    applyingContent = false;
                }

                return;
            }

            // Text is any non-null content whose ToString gives more than whitespace; null, an
            // empty string or spaces count as no text and give an icon-only button.
            bool hasCurrentContent = originalContent is not null &&
                                     !string.IsNullOrWhiteSpace(originalContent.ToString());
            FrameworkElement iconElement = UI__button__create_icon(Icon);

            applyingContent = true;
            try
            {
                if (!hasCurrentContent)
                {
                    // An automatic width is applied only when Width is unset or was set here
                    // before, so a width the caller chose is kept. Because applyingContent is
                    // true, this write does not clear the flag in OnPropertyChanged.
                    if (double.IsNaN(Width) || flag__auto_icon_width_applied)
                    {
                        // Icon-only width: Grid gives 22, Custom gives the button's Height (34 if
                        // unset) for a square button, and any other size gives 46.
                        Width = Size == Calvetor_button_size.Grid
                            ? 22
                            : Size == Calvetor_button_size.Custom
                                ? double.IsNaN(Height) ? 34 : Height
                                : 46;
                        flag__auto_icon_width_applied = true;
                    }

                    Content = iconElement;
                    return;
                }

                // With text beside the icon the button sizes to its content again, but only a
                // width set here is cleared.
                if (flag__auto_icon_width_applied)
                {
                    Width = double.NaN;
                    flag__auto_icon_width_applied = false;
                }

                // Hit testing is off on the panel and label so clicks fall through to the button
                // itself.
                StackPanel panel = new()
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center,
                    IsHitTestVisible = false
                };

                panel.Children.Add(iconElement);
                // The label copies Foreground and FontWeight at this moment; later changes show
                // only after the next rebuild.
                panel.Children.Add(new TextBlock
                {
                    Text = originalContent?.ToString() ?? string.Empty,
                    Margin = new Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = Foreground,
                    FontWeight = FontWeight,
                    IsHitTestVisible = false
                });

                Content = panel;
            }
            finally
            {
                applyingContent = false;
            }
        }

        /// <summary>
        /// Shapes are drawn on a 20 by 20 canvas and scaled by a Viewbox to iconSize, so the
        /// coordinates below stay fixed whatever the button size. An icon value with no case gives
        /// an empty canvas.
        /// </summary>
        private System.Windows.FrameworkElement UI__button__create_icon(Calvetor_button_icon The_icon)
        {
            double buttonHeight = double.IsNaN(Height)
                ? Size == Calvetor_button_size.Grid ? 22 : 34
                : Height;
            // Grid always gets 16. Otherwise the space inside the vertical padding less 2 is
            // clamped to 12–20; for Standard that is 34 − 7 − 7 − 2 = 18.
            double iconSize = Size == Calvetor_button_size.Grid
                ? 16
                : Math.Clamp(buttonHeight - Padding.Top - Padding.Bottom - 2, 12, 20);

            Canvas icon = new()
            {
                Width = 20,
                Height = 20,
                IsHitTestVisible = false
            };

            // Read when the icon is built, so Foreground must be set before this is called, as
            // UI__button__apply_visual_state_core does.
            Brush iconBrush = IsEnabled ? Foreground : Text_disabled;

            switch (The_icon)
            {
                case Calvetor_button_icon.Copy:
                    icon.Children.Add(UI__button__rectangle(4, 3, 9, 11, iconBrush));
                    icon.Children.Add(UI__button__rectangle(8, 7, 9, 11, iconBrush));
                    break;
                case Calvetor_button_icon.New:
                    icon.Children.Add(new Ellipse
                    {
                        Width = 16,
                        Height = 16,
                        Margin = new Thickness(2),
                        Stroke = iconBrush,
                        StrokeThickness = 2,
                        IsHitTestVisible = false
                    });
                    icon.Children.Add(UI__button__line(10, 6, 10, 14, iconBrush));
                    icon.Children.Add(UI__button__line(6, 10, 14, 10, iconBrush));
                    break;
                case Calvetor_button_icon.Clear:
                    // Shapes with no Canvas.Left or Canvas.Top sit at the canvas origin, and
                    // Margin offsets them; the helper methods use the same placement.
                    icon.Children.Add(new Rectangle
                    {
                        Width = 12,
                        Height = 2.5,
                        Margin = new Thickness(4, 5, 0, 0),
                        Fill = iconBrush,
                        IsHitTestVisible = false
                    });
                    icon.Children.Add(UI__button__rectangle(5, 8, 10, 8, iconBrush));
                    icon.Children.Add(UI__button__line(8, 10, 8, 14, iconBrush));
                    icon.Children.Add(UI__button__line(12, 10, 12, 14, iconBrush));
                    break;
                case Calvetor_button_icon.Menu:
                    icon.Children.Add(UI__button__dot(4, 8, iconBrush));
                    icon.Children.Add(UI__button__dot(9, 8, iconBrush));
                    icon.Children.Add(UI__button__dot(14, 8, iconBrush));
                    break;
                case Calvetor_button_icon.Delete:
                    icon.Children.Add(UI__button__line(5, 5, 15, 15, iconBrush));
                    icon.Children.Add(UI__button__line(15, 5, 5, 15, iconBrush));
                    break;
                case Calvetor_button_icon.Save:
                    icon.Children.Add(UI__button__rectangle(4, 3, 12, 14, iconBrush));
                    icon.Children.Add(new Rectangle
                    {
                        Width = 7,
                        Height = 4,
                        Margin = new Thickness(7, 3, 0, 0),
                        Fill = iconBrush,
                        IsHitTestVisible = false
                    });
                    icon.Children.Add(new Rectangle
                    {
                        Width = 7,
                        Height = 5,
                        Margin = new Thickness(7, 11, 0, 0),
                        Stroke = iconBrush,
                        StrokeThickness = 2,
                        IsHitTestVisible = false
                    });
                    break;
                case Calvetor_button_icon.Refresh:
                    icon.Children.Add(UI__button__line(14, 4, 17, 4, iconBrush));
                    icon.Children.Add(UI__button__line(17, 4, 17, 7, iconBrush));
                    icon.Children.Add(UI__button__line(6, 16, 3, 16, iconBrush));
                    icon.Children.Add(UI__button__line(3, 16, 3, 13, iconBrush));
                    // Arc segments in path markup: a move to the start point, then an arc of
                    // radius 7 to the end point; the short lines above and below this case form
                    // the arrow heads at the arc ends.
                    icon.Children.Add(UI__button__arc_path("M 16 7 A 7 7 0 0 0 5 5", iconBrush));
                    icon.Children.Add(UI__button__arc_path("M 4 13 A 7 7 0 0 0 15 15", iconBrush));
                    break;
                case Calvetor_button_icon.Trash:
                    icon.Children.Add(new Rectangle
                    {
                        Width = 10,
                        Height = 2,
                        Margin = new Thickness(5, 4, 0, 0),
                        Fill = iconBrush,
                        IsHitTestVisible = false
                    });
                    icon.Children.Add(UI__button__line(8, 3, 12, 3, iconBrush));
                    icon.Children.Add(UI__button__rectangle(6, 7, 8, 10, iconBrush));
                    icon.Children.Add(UI__button__line(8, 9, 8, 15, iconBrush));
                    icon.Children.Add(UI__button__line(12, 9, 12, 15, iconBrush));
                    break;
                case Calvetor_button_icon.Open_dropdown:
                    // Filled triangle pointing down, from the two top corners to a point at the
                    // bottom centre.
                    icon.Children.Add(new Polygon
                    {
                        Points =
                        [
                            new Point(3, 6),
                            new Point(17, 6),
                            new Point(10, 15)
                        ],
                        Fill = iconBrush,
                        IsHitTestVisible = false
                    });
                    break;
            }

            return new Viewbox
            {
                Width = iconSize,
                Height = iconSize,
                Stretch = Stretch.Uniform,
                IsHitTestVisible = false,
                Child = icon
            };
        }

        /// <summary>
        /// Outline only: the stroke is set and no fill, so the inside shows the button background.
        /// </summary>
        private static Rectangle UI__button__rectangle(
            double X,
            double Y,
            double Width,
            double Height,
            Brush Brush) =>
            new()
            {
                Width = Width,
                Height = Height,
                Margin = new Thickness(X, Y, 0, 0),
                Stroke = Brush,
                StrokeThickness = 2,
                IsHitTestVisible = false
            };

        /// <summary>
        /// Round caps let lines that meet at one point, as in the Refresh arrow heads, join without
        /// a gap.
        /// </summary>
        private static Line UI__button__line(
            double X1,
            double Y1,
            double X2,
            double Y2,
            Brush Brush) =>
            new()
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

        /// <summary>
        /// Geometry.Parse throws on bad path markup, and it runs each time an icon is rebuilt. The
        /// transparent fill leaves only the stroke visible.
        /// </summary>
        private static System.Windows.Shapes.Path UI__button__arc_path(
            string The_path_data,
            Brush Brush) =>
            new()
            {
                Data = Geometry.Parse(The_path_data),
                Stroke = Brush,
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Fill = Brushes.Transparent,
                IsHitTestVisible = false
            };

        /// <summary>
        /// Filled 4 by 4 circle whose top-left corner is placed at X, Y through Margin.
        /// </summary>
        private static Ellipse UI__button__dot(double X, double Y, Brush Brush) =>
            new()
            {
                Width = 4,
                Height = 4,
                Margin = new Thickness(X, Y, 0, 0),
                Fill = Brush,
                IsHitTestVisible = false
            };

        /// <summary>
        /// Brushes for normal, hover and pressed states, for the background and the border.
        /// </summary>
        private readonly record struct Button_visual_spec(
            Brush Background_normal,
            Brush Background_hover,
            Brush Background_down,
            Brush Border_normal,
            Brush Border_hover,
            Brush Border_down);

        /// <summary>
        /// Palette groups that a Calvetor_button_color value resolves to, one at a time, in
        /// UI__button__get_visual_spec.
        /// </summary>
        private enum Button_color_part
        {
            Blue_O,
            Red_O,
            Blue_R,
            Red_R,
            Grey_R
        }
    }
}
