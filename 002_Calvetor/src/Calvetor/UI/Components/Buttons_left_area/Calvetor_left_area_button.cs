/*
 * A WPF button for the left area whose look is driven by three dependency properties: Mode picks a
 * 42-pixel square icon layout or a stretched, padded layout, Icon picks the glyph for square
 * buttons, and Color picks one of several palettes. The constructor and every change to those
 * properties run the same routine, which sets size, margins, padding and the resting brushes from
 * a palette looked up by color. Hover and pressed looks are not set in code. Each instance gets
 * its own control template, and the triggers in it repaint the template's named border while the
 * mouse is over it or the button is down. All brushes are static and shared by every instance.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Calvetor.UI.Components.Buttons_left_area;

using Button = System.Windows.Controls.Button;

/// <summary>
/// The Template assigned in the constructor is a local value, so it outranks any Template setter
/// coming from a style.
/// </summary>
public sealed class Calvetor_left_area_button : Button
{
    /// <summary>
    /// Resting, hover and pressed backgrounds of the blue outlined palette, used by Blue_O__Blue_O
    /// and, at rest, by Blue_O__Red_O.
    /// </summary>
    private static readonly Brush Background_normal = new SolidColorBrush(System.Windows.Media.Color.FromRgb(7, 15, 27));
    private static readonly Brush Background_hover = new SolidColorBrush(System.Windows.Media.Color.FromRgb(10, 42, 68));
    private static readonly Brush Background_down = new SolidColorBrush(System.Windows.Media.Color.FromRgb(4, 20, 34));

    /// <summary>
    /// Background steps of the Red_O palette; the hover and pressed brushes are also what
    /// Blue_O__Red_O switches to through its triggers.
    /// </summary>
    private static readonly Brush Background_red_normal = new SolidColorBrush(System.Windows.Media.Color.FromRgb(54, 10, 18));
    private static readonly Brush Background_red_hover = new SolidColorBrush(System.Windows.Media.Color.FromRgb(84, 17, 28));
    private static readonly Brush Background_red_down = new SolidColorBrush(System.Windows.Media.Color.FromRgb(42, 6, 14));

    /// <summary>
    /// Border_normal frames the blue resting look; Border_red frames the Red_O look and is the
    /// border applied by every Red_O__Red_O and Blue_O__Red_O trigger.
    /// </summary>
    private static readonly Brush Border_normal = new SolidColorBrush(System.Windows.Media.Color.FromRgb(18, 62, 93));
    private static readonly Brush Border_red_normal = new SolidColorBrush(System.Windows.Media.Color.FromRgb(18, 62, 93));
    private static readonly Brush Border_red = new SolidColorBrush(System.Windows.Media.Color.FromRgb(178, 50, 72));

    /// <summary>
    /// Foreground of the outlined palettes; the filled palettes use the near-black Text_reversed
    /// instead.
    /// </summary>
    private static readonly Brush Text_normal = new SolidColorBrush(System.Windows.Media.Color.FromRgb(73, 217, 255));
    private static readonly Brush Text_red = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 138, 154));

    /// <summary>
    /// Face colors for Blue_R__Blue_R, where the whole background is filled; hover brightens and
    /// pressed darkens, e.g. 20,107,147 to 39,145,190 to 11,76,113.
    /// </summary>
    private static readonly Brush Fill_blue_normal = new SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 107, 147));
    private static readonly Brush Fill_blue_hover = new SolidColorBrush(System.Windows.Media.Color.FromRgb(39, 145, 190));
    private static readonly Brush Fill_blue_down = new SolidColorBrush(System.Windows.Media.Color.FromRgb(11, 76, 113));

    /// <summary>
    /// Border companions for the blue fill: each step is darker than the matching background, and
    /// the hover border reuses the resting fill color 20,107,147.
    /// </summary>
    private static readonly Brush Fill_blue_border_normal = new SolidColorBrush(System.Windows.Media.Color.FromRgb(11, 76, 113));
    private static readonly Brush Fill_blue_border_hover = new SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 107, 147));
    private static readonly Brush Fill_blue_border_down = new SolidColorBrush(System.Windows.Media.Color.FromRgb(4, 50, 82));

    /// <summary>
    /// Face colors for Red_R__Red_R, following the same normal, hover, pressed pattern as the blue
    /// fill.
    /// </summary>
    private static readonly Brush Fill_red_normal = new SolidColorBrush(System.Windows.Media.Color.FromRgb(178, 50, 72));
    private static readonly Brush Fill_red_hover = new SolidColorBrush(System.Windows.Media.Color.FromRgb(216, 78, 99));
    private static readonly Brush Fill_red_down = new SolidColorBrush(System.Windows.Media.Color.FromRgb(125, 27, 45));

    /// <summary>
    /// Border companions for the red fill; as with blue, the hover border equals the resting fill,
    /// 178,50,72.
    /// </summary>
    private static readonly Brush Fill_red_border_normal = new SolidColorBrush(System.Windows.Media.Color.FromRgb(125, 27, 45));
    private static readonly Brush Fill_red_border_hover = new SolidColorBrush(System.Windows.Media.Color.FromRgb(178, 50, 72));
    private static readonly Brush Fill_red_border_down = new SolidColorBrush(System.Windows.Media.Color.FromRgb(80, 14, 28));

    private static readonly Brush Text_reversed = new SolidColorBrush(System.Windows.Media.Color.FromRgb(5, 9, 18));

    /// <summary>
    /// The change callback makes any later assignment of Mode rerun the visual setup. A property
    /// left at its default Square raises no change notification, which is why the constructor also
    /// calls the setup itself.
    /// </summary>
    public static readonly DependencyProperty ModeProperty =
        DependencyProperty.Register(
            nameof(Mode),
            typeof(Calvetor_left_area_button_mode),
            typeof(Calvetor_left_area_button),
            new PropertyMetadata(
                Calvetor_left_area_button_mode.Square,
                UI__left_area_button__property_changed));

    /// <summary>
    /// Icon only affects content in Square mode; a change in another mode still reruns the setup
    /// but leaves Content as it is.
    /// </summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(
            nameof(Icon),
            typeof(Calvetor_left_area_button_icon),
            typeof(Calvetor_left_area_button),
            new PropertyMetadata(
                Calvetor_left_area_button_icon.None,
                UI__left_area_button__property_changed));

    /// <summary>
    /// Color is read in two places: get_visual_spec reads it for the resting brushes and the
    /// template triggers read it for the hover and pressed brushes. Both must cover the same color
    /// values for the two looks to stay in step.
    /// </summary>
    public static readonly DependencyProperty ColorProperty =
        DependencyProperty.Register(
            nameof(Color),
            typeof(Calvetor_left_area_button_color),
            typeof(Calvetor_left_area_button),
            new PropertyMetadata(
                Calvetor_left_area_button_color.Blue_O__Blue_O,
                UI__left_area_button__property_changed));

    /// <summary>
    /// Bundles one palette's brushes. apply_visual_state reads only the resting background, the
    /// border and the foreground from it, because hover and pressed paint comes from the template
    /// triggers.
    /// </summary>
    private readonly record struct Left_area_button_visual_spec(
        Brush Background_normal,
        Brush Background_hover,
        Brush Background_down,
        Brush Border,
        Brush Foreground);

    /// <summary>
    /// Intermediate palette key: get_visual_spec first maps each two-part public color value onto
    /// one of these four.
    /// </summary>
    private enum Left_area_button_color_part
    {
        Blue_O,
        Red_O,
        Blue_R,
        Red_R
    }

    public Calvetor_left_area_button_mode Mode
    {
        get => (Calvetor_left_area_button_mode)GetValue(ModeProperty);
        set => SetValue(ModeProperty, value);
    }

    public Calvetor_left_area_button_icon Icon
    {
        get => (Calvetor_left_area_button_icon)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public Calvetor_left_area_button_color Color
    {
        get => (Calvetor_left_area_button_color)GetValue(ColorProperty);
        set => SetValue(ColorProperty, value);
    }

    public Calvetor_left_area_button()
    {
        Cursor = Cursors.Hand;
        Template = UI__left_area_button__create_template();

        // Gives a button left entirely at its defaults its size, margins, brushes and icon
        // content.
        UI__left_area_button__apply_visual_state();
    }

    /// <summary>
    /// Shared by all three properties. It ignores the old and new values and recomputes everything
    /// from the current Mode, Icon and Color, so the order in which they are set does not matter.
    /// </summary>
    private static void UI__left_area_button__property_changed(
        DependencyObject Dependency_object,
        DependencyPropertyChangedEventArgs Event_args)
    {
        if (Dependency_object is Calvetor_left_area_button Button)
            Button.UI__left_area_button__apply_visual_state();
    }

    private void UI__left_area_button__apply_visual_state()
    {
        // Every mode other than Square takes the wide layout.
        bool Is_square = Mode == Calvetor_left_area_button_mode.Square;

        // NaN leaves the width automatic so the Stretch alignment below can fill the available
        // width; the height is 42 in both modes.
        Width = Is_square ? 42 : double.NaN;
        Height = 42;

        HorizontalAlignment = Is_square
            ? HorizontalAlignment.Left
            : HorizontalAlignment.Stretch;

        // Square buttons get 6 pixels to their right; wide buttons get 6 on both sides and 6
        // below.
        Margin = Is_square
            ? new Thickness(0, 0, 6, 0)
            : new Thickness(6, 0, 6, 6);

        // Square buttons have no padding so the icon centers in the 42 by 42 box; wide ones keep a
        // 12-pixel inset on each side, which reaches the border through its Padding template
        // binding.
        Padding = Is_square
            ? new Thickness(0)
            : new Thickness(12, 0, 12, 0);

        BorderThickness = new Thickness(1);

        // Passing false makes Blue_O__Red_O resolve to the blue palette here, so it rests blue and
        // turns red only through its hover and pressed triggers.
        Left_area_button_visual_spec Visual_spec =
            UI__left_area_button__get_visual_spec(false);

        // ButtonBorder shows these local values through its template bindings while no trigger is
        // active; a trigger setter on the border takes over only while its conditions hold.
        Background = Visual_spec.Background_normal;
        BorderBrush = Visual_spec.Border;
        Foreground = Visual_spec.Foreground;
        // Foreground is assigned first so the icon is created with this palette's text brush. In
        // other modes Content keeps whatever it already holds, including an icon built while the
        // button was square.
        Content = Is_square
            ? Calvetor_left_area_button_icon_factory.Create(Icon, Foreground)
            : Content;
    }

    /// <summary>
    /// Builds the visual tree in code: a Border bound to the button's background, border brush,
    /// thickness and padding, wrapping a centered ContentPresenter, plus ten MultiTriggers, one
    /// hover and one pressed for each of five color values.
    /// </summary>
    private static ControlTemplate UI__left_area_button__create_template()
    {
        FrameworkElementFactory Border_factory =
            new(typeof(Border));

        // Every trigger setter targets this name through its third argument, so a rename here has
        // to be repeated in each Setter.
        Border_factory.Name = "ButtonBorder";
        Border_factory.SetValue(Border.BackgroundProperty,
            new TemplateBindingExtension(
                BackgroundProperty));
        Border_factory.SetValue(Border.BorderBrushProperty,
            new TemplateBindingExtension(
                BorderBrushProperty));
        Border_factory.SetValue(Border.BorderThicknessProperty,
            new TemplateBindingExtension(
                BorderThicknessProperty));
        Border_factory.SetValue(Border.PaddingProperty,
            new TemplateBindingExtension(
                PaddingProperty));

        FrameworkElementFactory Content_presenter_factory =
            new(typeof(ContentPresenter));

        Content_presenter_factory.SetValue(FrameworkElement.HorizontalAlignmentProperty,
            HorizontalAlignment.Center);
        Content_presenter_factory.SetValue(FrameworkElement.VerticalAlignmentProperty,
            VerticalAlignment.Center);
        // Lets an underscore in text content mark an access key.
        Content_presenter_factory.SetValue(ContentPresenter.RecognizesAccessKeyProperty,
            true);

        Border_factory.AppendChild(Content_presenter_factory);

        // Inside a control template the ContentPresenter picks up the button's Content by default,
        // so no explicit binding is needed for it.
        ControlTemplate Template =
            new(typeof(Button))
        {
            VisualTree = Border_factory
        };

        // For Blue_O__Blue_O only the background changes on hover; the border keeps the resting
        // Border_normal supplied by the template binding.
        MultiTrigger Hover_trigger__Blue_O__Blue_O =
            new()
        {
            Conditions =
            {
                new Condition(UIElement.IsMouseOverProperty, true),
                new Condition(
                    ColorProperty,
                    Calvetor_left_area_button_color.Blue_O__Blue_O)
            },
            Setters =
            {
                new Setter(
                    Border.BackgroundProperty,
                    Background_hover,
                    "ButtonBorder")
            }
        };

        // The Border_red setter matches the resting border that get_visual_spec already gives
        // Red_O__Red_O, so only the background visibly changes on hover.
        MultiTrigger Hover_trigger__Red_O__Red_O =
            new()
        {
            Conditions =
            {
                new Condition(UIElement.IsMouseOverProperty, true),
                new Condition(
                    ColorProperty,
                    Calvetor_left_area_button_color.Red_O__Red_O)
            },
            Setters =
            {
                new Setter(
                    Border.BackgroundProperty,
                    Background_red_hover,
                    "ButtonBorder"),
                new Setter(
                    Border.BorderBrushProperty,
                    Border_red,
                    "ButtonBorder")
            }
        };

        // The filled palettes change both background and border on hover, keeping the border one
        // step darker than the fill.
        MultiTrigger Hover_trigger__Blue_R__Blue_R =
            new()
        {
            Conditions =
            {
                new Condition(UIElement.IsMouseOverProperty, true),
                new Condition(
                    ColorProperty,
                    Calvetor_left_area_button_color.Blue_R__Blue_R)
            },
            Setters =
            {
                new Setter(
                    Border.BackgroundProperty,
                    Fill_blue_hover,
                    "ButtonBorder"),
                new Setter(
                    Border.BorderBrushProperty,
                    Fill_blue_border_hover,
                    "ButtonBorder")
            }
        };

        MultiTrigger Hover_trigger__Red_R__Red_R =
            new()
        {
            Conditions =
            {
                new Condition(UIElement.IsMouseOverProperty, true),
                new Condition(
                    ColorProperty,
                    Calvetor_left_area_button_color.Red_R__Red_R)
            },
            Setters =
            {
                new Setter(
                    Border.BackgroundProperty,
                    Fill_red_hover,
                    "ButtonBorder"),
                new Setter(
                    Border.BorderBrushProperty,
                    Fill_red_border_hover,
                    "ButtonBorder")
            }
        };

        // The mixed color borrows the red outlined hover brushes, but no trigger touches the
        // foreground, so the text keeps the blue Text_normal set at rest. Example: hovering shows
        // background 84,17,28, border 178,50,72 and text 73,217,255.
        MultiTrigger Hover_trigger__Blue_O__Red_O =
            new()
        {
            Conditions =
            {
                new Condition(UIElement.IsMouseOverProperty, true),
                new Condition(
                    ColorProperty,
                    Calvetor_left_area_button_color.Blue_O__Red_O)
            },
            Setters =
            {
                new Setter(
                    Border.BackgroundProperty,
                    Background_red_hover,
                    "ButtonBorder"),
                new Setter(
                    Border.BorderBrushProperty,
                    Border_red,
                    "ButtonBorder")
            }
        };

        // The pressed triggers mirror the hover set but use the darker down brushes.
        MultiTrigger Pressed_trigger__Blue_O__Blue_O =
            new()
        {
            Conditions =
            {
                new Condition(ButtonBase.IsPressedProperty, true),
                new Condition(
                    ColorProperty,
                    Calvetor_left_area_button_color.Blue_O__Blue_O)
            },
            Setters =
            {
                new Setter(
                    Border.BackgroundProperty,
                    Background_down,
                    "ButtonBorder")
            }
        };

        MultiTrigger Pressed_trigger__Red_O__Red_O =
            new()
        {
            Conditions =
            {
                new Condition(ButtonBase.IsPressedProperty, true),
                new Condition(
                    ColorProperty,
                    Calvetor_left_area_button_color.Red_O__Red_O)
            },
            Setters =
            {
                new Setter(
                    Border.BackgroundProperty,
                    Background_red_down,
                    "ButtonBorder"),
                new Setter(
                    Border.BorderBrushProperty,
                    Border_red,
                    "ButtonBorder")
            }
        };

        MultiTrigger Pressed_trigger__Blue_R__Blue_R =
            new()
        {
            Conditions =
            {
                new Condition(ButtonBase.IsPressedProperty, true),
                new Condition(
                    ColorProperty,
                    Calvetor_left_area_button_color.Blue_R__Blue_R)
            },
            Setters =
            {
                new Setter(
                    Border.BackgroundProperty,
                    Fill_blue_down,
                    "ButtonBorder"),
                new Setter(
                    Border.BorderBrushProperty,
                    Fill_blue_border_down,
                    "ButtonBorder")
            }
        };

        MultiTrigger Pressed_trigger__Red_R__Red_R =
            new()
        {
            Conditions =
            {
                new Condition(ButtonBase.IsPressedProperty, true),
                new Condition(
                    ColorProperty,
                    Calvetor_left_area_button_color.Red_R__Red_R)
            },
            Setters =
            {
                new Setter(
                    Border.BackgroundProperty,
                    Fill_red_down,
                    "ButtonBorder"),
                new Setter(
                    Border.BorderBrushProperty,
                    Fill_red_border_down,
                    "ButtonBorder")
            }
        };

        // Like its hover twin, this shows the red pressed look while the text keeps the blue
        // resting foreground.
        MultiTrigger Pressed_trigger__Blue_O__Red_O =
            new()
        {
            Conditions =
            {
                new Condition(ButtonBase.IsPressedProperty, true),
                new Condition(
                    ColorProperty,
                    Calvetor_left_area_button_color.Blue_O__Red_O)
            },
            Setters =
            {
                new Setter(
                    Border.BackgroundProperty,
                    Background_red_down,
                    "ButtonBorder"),
                new Setter(
                    Border.BorderBrushProperty,
                    Border_red,
                    "ButtonBorder")
            }
        };

        // Order matters: a pressed button is usually also hovered, so both triggers for its color
        // set the same border properties, and WPF applies the later one in the collection. Adding
        // the pressed triggers last makes them win.
        Template.Triggers.Add(Hover_trigger__Blue_O__Blue_O);
        Template.Triggers.Add(Hover_trigger__Red_O__Red_O);
        Template.Triggers.Add(Hover_trigger__Blue_R__Blue_R);
        Template.Triggers.Add(Hover_trigger__Red_R__Red_R);
        Template.Triggers.Add(Hover_trigger__Blue_O__Red_O);
        Template.Triggers.Add(Pressed_trigger__Blue_O__Blue_O);
        Template.Triggers.Add(Pressed_trigger__Red_O__Red_O);
        Template.Triggers.Add(Pressed_trigger__Blue_R__Blue_R);
        Template.Triggers.Add(Pressed_trigger__Red_R__Red_R);
        Template.Triggers.Add(Pressed_trigger__Blue_O__Red_O);

        return Template;
    }

    /// <summary>
    /// Resolves the current Color in two steps, first to a part and then to a brush bundle.
    /// Use_hover_part affects only Blue_O__Red_O, and every call in this class passes false.
    /// </summary>
    private Left_area_button_visual_spec UI__left_area_button__get_visual_spec(
        bool Use_hover_part)
    {
        // Blue_O__Blue_O, Blue_O__Red_O without the hover flag, and any value not listed all fall
        // to Blue_O. Example: Red_R__Red_R maps to Red_R, which yields a Fill_red_normal
        // background, a Fill_red_border_normal border and Text_reversed text.
        Left_area_button_color_part Color_part =
            Color switch
            {
                Calvetor_left_area_button_color.Red_O__Red_O =>
                    Left_area_button_color_part.Red_O,

                Calvetor_left_area_button_color.Blue_R__Blue_R =>
                    Left_area_button_color_part.Blue_R,

                Calvetor_left_area_button_color.Red_R__Red_R =>
                    Left_area_button_color_part.Red_R,

                Calvetor_left_area_button_color.Blue_O__Red_O when Use_hover_part =>
                    Left_area_button_color_part.Red_O,

                _ =>
                    Left_area_button_color_part.Blue_O
            };

        // The default arm builds the blue outlined bundle, so Blue_O and any unmatched part get
        // the blue resting look.
        return Color_part switch
        {
            Left_area_button_color_part.Red_O =>
                new Left_area_button_visual_spec(
                    Background_red_normal,
                    Background_red_hover,
                    Background_red_down,
                    Border_red,
                    Text_red),

            Left_area_button_color_part.Blue_R =>
                new Left_area_button_visual_spec(
                    Fill_blue_normal,
                    Fill_blue_hover,
                    Fill_blue_down,
                    Fill_blue_border_normal,
                    Text_reversed),

            Left_area_button_color_part.Red_R =>
                new Left_area_button_visual_spec(
                    Fill_red_normal,
                    Fill_red_hover,
                    Fill_red_down,
                    Fill_red_border_normal,
                    Text_reversed),

            _ =>
                new Left_area_button_visual_spec(
                    Background_normal,
                    Background_hover,
                    Background_down,
                    Border_normal,
                    Text_normal)
        };
    }
}
