using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Media = System.Windows.Media;

namespace Calvetor.UI.Components.Input;

using Button = System.Windows.Controls.Button;

/// <summary>
/// Number box in the dark cyan theme; the number is edited directly, and the buttons suit small
/// steps up or down.
/// </summary>
public sealed class Calvetor_numeric_up_down : Grid
{
    /// <summary>
    /// The coercion clamps every write, so SetValue and bindings keep Value inside
    /// Minimum..Maximum as the CLR setter does.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(
            nameof(Value),
            typeof(int),
            typeof(Calvetor_numeric_up_down),
            new PropertyMetadata(0, UI__numeric__value_changed, UI__numeric__value_coerce)
        );

    /// <summary>
    /// Changing Minimum or Maximum does not re-clamp the current Value; the new range only applies
    /// on the next set.
    /// </summary>
    public static readonly DependencyProperty MinimumProperty =
        DependencyProperty.Register(
            nameof(Minimum),
            typeof(int),
            typeof(Calvetor_numeric_up_down),
            new PropertyMetadata(0)
        );

    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(
            nameof(Maximum),
            typeof(int),
            typeof(Calvetor_numeric_up_down),
            new PropertyMetadata(100)
        );

    private readonly Border outerBorder = new();
    private readonly TextBox textBox = new();
    private readonly StackPanel buttonPanel = new();

    /// <summary>
    /// Buttons stay collapsed until the mouse is over the control or the text box has keyboard
    /// focus, and hide only when neither holds.
    /// </summary>
    public Calvetor_numeric_up_down()
    {
        Height = 34;
        MinHeight = 34;
        MinWidth = 92;
        Margin = new Thickness(4);
        Cursor = Cursors.IBeam;

        // Looks like the plain text box: dark background, cyan border, lighter on hover.
        outerBorder.Background = Background_normal;
        outerBorder.BorderBrush = Border_normal;
        outerBorder.BorderThickness = new Thickness(1);

        var content_grid = new Grid();

        // The text area takes most of the width; the button area stays fixed on the right.
        content_grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star),
            MinWidth = 34
        });
        content_grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(54)
        });

        textBox.Height = 32;
        textBox.MinHeight = 32;
        textBox.MinWidth = 34;
        textBox.Margin = new Thickness(0);
        textBox.Padding = new Thickness(8, 5, 8, 5);
        textBox.Background = Media.Brushes.Transparent;
        textBox.Foreground = Text_normal;
        textBox.CaretBrush = Accent;
        textBox.BorderThickness = new Thickness(0);
        textBox.VerticalContentAlignment = VerticalAlignment.Center;

        // Only digits can be typed, so the box stays a number that is edited directly.
        textBox.PreviewTextInput += (_, args) => args.Handled = !args.Text.All(char.IsDigit);
        // Every keystroke commits, except a partial entry below Minimum, such as "1" on the way to
        // "15" with Minimum 10, which waits for more digits.
        textBox.TextChanged += (_, _) => UI__numeric__commit_text(true);
        textBox.GotKeyboardFocus += (_, _) => UI__numeric__show_buttons(true);
        // Leaving the box clamps a number still below Minimum and shows Value. Keep the buttons
        // while the pointer is still over the control, so tabbing away does not hide them under
        // the mouse.
        textBox.LostKeyboardFocus += (_, _) =>
        {
            UI__numeric__commit_text(false);
            UI__numeric__sync_text();
            UI__numeric__show_buttons(IsMouseOver);
        };

        buttonPanel.Orientation = Orientation.Horizontal;
        buttonPanel.Margin = new Thickness(0, 0, 2, 0);
        buttonPanel.Width = 52;
        buttonPanel.VerticalAlignment = VerticalAlignment.Center;
        buttonPanel.Visibility = Visibility.Collapsed;

        buttonPanel.Children.Add(UI__numeric__create_inner_button("-", -1));
        buttonPanel.Children.Add(UI__numeric__create_inner_button("+", 1));

        Grid.SetColumn(textBox, 0);
        Grid.SetColumn(buttonPanel, 1);

        content_grid.Children.Add(textBox);
        content_grid.Children.Add(buttonPanel);

        outerBorder.Child = content_grid;
        Children.Add(outerBorder);

        MouseEnter += (_, _) => UI__numeric__show_buttons(true);
        // Mirror of the focus rule: leaving with the mouse keeps the buttons if the text box still
        // holds focus.
        MouseLeave += (_, _) => UI__numeric__show_buttons(textBox.IsKeyboardFocusWithin);

        // The callback only fires on change, and the default 0 is never a change, so the text is
        // filled once here.
        UI__numeric__sync_text();
    }

    public int Value
    {
        get => (int)GetValue(ValueProperty);
        set => SetValue(ValueProperty, Math.Clamp(value, Minimum, Maximum));
    }

    public int Minimum
    {
        get => (int)GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public int Maximum
    {
        get => (int)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    /// <summary>
    /// Creates one of the small buttons inside the box, showing + or -.
    /// </summary>
    private Button UI__numeric__create_inner_button(string The_text, int The_delta)
    {
        var button = new Button
        {
            Content = The_text,
            Width = 25,
            Height = 25,
            Margin = new Thickness(1, 0, 0, 0),
            Padding = new Thickness(0),
            Background = Background_normal,
            Foreground = Accent,
            BorderBrush = Border_normal,
            BorderThickness = new Thickness(1),
            FontSize = 17,
            FontWeight = FontWeights.Bold,
            Cursor = Cursors.Hand,
            Template = UI__numeric__button_template()
        };

        // Goes through the clamping setter, so pressing + at Maximum leaves Value unchanged;
        // int.MaxValue plus one wraps before the clamp and lands on Minimum.
        button.Click += (_, _) => Value += The_delta;

        return button;
    }

    /// <summary>
    /// Creates the template of the + and - buttons; a button lightens itself on hover.
    /// </summary>
    private static ControlTemplate UI__numeric__button_template()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.Name = "ButtonBorder";
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        border.AppendChild(content);

        var template = new ControlTemplate(typeof(Button))
        {
            VisualTree = border
        };

        var hover_trigger = new Trigger
        {
            Property = UIElement.IsMouseOverProperty,
            Value = true
        };

        // The border is set by name, because the Button's local Background outranks a trigger on
        // the Button itself.
        hover_trigger.Setters.Add(new Setter(Border.BackgroundProperty, Background_hover, "ButtonBorder"));
        template.Triggers.Add(hover_trigger);

        return template;
    }

    /// <summary>
    /// Writing the text back re-enters commit through TextChanged; the equality checks in both
    /// methods stop the loop.
    /// </summary>
    private static void UI__numeric__value_changed(DependencyObject Dependency_object, DependencyPropertyChangedEventArgs Event_args)
    {
        var UI__numeric = (Calvetor_numeric_up_down)Dependency_object;
        UI__numeric.UI__numeric__sync_text();
    }

    private static object UI__numeric__value_coerce(DependencyObject Dependency_object, object Base_value)
    {
        var UI__numeric = (Calvetor_numeric_up_down)Dependency_object;
        return Math.Clamp((int)Base_value, UI__numeric.Minimum, UI__numeric.Maximum);
    }

    private void UI__numeric__commit_text(bool Flag__typing)
    {
        // Empty or unparsable text, including a number too large for int, is ignored and the old
        // Value kept, so the box can show text that differs from Value. While typing, a number
        // below Minimum may still grow into range, so it is not committed yet.
        if (int.TryParse(textBox.Text.Trim(), out var input_value) && !(Flag__typing && input_value < Minimum))
        {
            var clamped_value = Math.Clamp(input_value, Minimum, Maximum);
            if (clamped_value != Value)
                Value = clamped_value;
        }
    }

    private void UI__numeric__sync_text()
    {
        var UI__text = Value.ToString();

        // Skipping an identical write avoids resetting the caret and re-raising TextChanged. After
        // a rewrite the caret goes to the end, so typing goes on after the digits shown, for
        // example "05" becoming "5".
        if (textBox.Text != UI__text)
        {
            textBox.Text = UI__text;
            textBox.CaretIndex = UI__text.Length;
        }
    }

    private void UI__numeric__show_buttons(bool Flag__show)
    {
        buttonPanel.Visibility = Flag__show ? Visibility.Visible : Visibility.Collapsed;
        // The hover background doubles as the focus indicator, since both paths call this.
        outerBorder.Background = Flag__show ? Background_hover : Background_normal;
    }

    private static readonly Media.Brush Background_normal = new Media.SolidColorBrush(Media.Color.FromRgb(8, 16, 29));
    private static readonly Media.Brush Background_hover = new Media.SolidColorBrush(Media.Color.FromRgb(10, 42, 68));
    private static readonly Media.Brush Border_normal = new Media.SolidColorBrush(Media.Color.FromRgb(20, 107, 147));
    private static readonly Media.Brush Text_normal = new Media.SolidColorBrush(Media.Color.FromRgb(185, 243, 255));
    private static readonly Media.Brush Accent = new Media.SolidColorBrush(Media.Color.FromRgb(73, 217, 255));
}
