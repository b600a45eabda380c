using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Calvetor.UI.Components.Input
{
    using Button = System.Windows.Controls.Button;

    /// <summary>
    /// Number box with stepper buttons that appear while the pointer is over it or the text box has
    /// keyboard focus, and hide when neither is true.
    /// </summary>
    public sealed class Calvetor_numeric_up_down : Grid
    {
        private static readonly Brush Background_normal =
            new SolidColorBrush(Color.FromRgb(8, 16, 29));

        private static readonly Brush Background_hover =
            new SolidColorBrush(Color.FromRgb(10, 42, 68));

        private static readonly Brush Border_normal =
            new SolidColorBrush(Color.FromRgb(20, 107, 147));

        private static readonly Brush Text_normal =
            new SolidColorBrush(Color.FromRgb(185, 243, 255));

        private static readonly Brush Accent =
            new SolidColorBrush(Color.FromRgb(73, 217, 255));

        /// <summary>
        /// The coercion clamps every write, so SetValue, bindings and styles keep Value inside
        /// Minimum..Maximum as the CLR setter does.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(
                nameof(Value), typeof(int), typeof(Calvetor_numeric_up_down),
                new PropertyMetadata(0, UI__numeric__value_changed, UI__numeric__value_coerce));

        /// <summary>
        /// Changing Minimum or Maximum does not re-clamp the current Value; only the next write
        /// through the setter or the text box applies the new range.
        /// </summary>
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register(
                nameof(Minimum), typeof(int), typeof(Calvetor_numeric_up_down),
                new PropertyMetadata(0));

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(
                nameof(Maximum), typeof(int), typeof(Calvetor_numeric_up_down),
                new PropertyMetadata(100));

        public int Value
        {
            get => (int)GetValue(ValueProperty);
            // Math.Clamp throws ArgumentException when Minimum is greater than Maximum, so the
            // range must be kept ordered before Value is written.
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

        private readonly Border outerBorder = new Border();
        private readonly TextBox textBox = new TextBox();
        private readonly StackPanel buttonPanel = new StackPanel();

        public Calvetor_numeric_up_down()
        {
            Height = 34;
            MinHeight = 34;
            MinWidth = 92;
            Margin = new Thickness(4);
            Cursor = Cursors.IBeam;

            outerBorder.Background = Background_normal;
            outerBorder.BorderBrush = Border_normal;
            outerBorder.BorderThickness = new Thickness(1);

            Grid inner = new Grid();
            inner.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star),
                MinWidth = 34
            });
            inner.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(54)
            });

            textBox.Height = 32;
            textBox.MinHeight = 32;
            textBox.MinWidth = 34;
            textBox.Margin = new Thickness(0);
            textBox.Padding = new Thickness(8, 5, 8, 5);
            textBox.Background = Brushes.Transparent;
            textBox.Foreground = Text_normal;
            textBox.CaretBrush = Accent;
            textBox.BorderThickness = new Thickness(0);
            textBox.VerticalContentAlignment = VerticalAlignment.Center;
            // Blocks any typed chunk that holds a non-digit, which also rules out typing a minus
            // sign; pasted text does not pass through here and is handled by the TryParse in
            // UI__numeric__commit_text.
            textBox.PreviewTextInput += (_, args) =>
            {
                args.Handled = !args.Text.All(char.IsDigit);
            };
            // Applies every edit at once, so typing "150" with Maximum 100 becomes 100 as soon as
            // the third digit lands; a number below Minimum waits, since more digits may follow.
            textBox.TextChanged += (_, _) => UI__numeric__commit_text(true);
            textBox.GotKeyboardFocus += (_, _) => UI__numeric__show_buttons(true);
            // Leaving the box clamps a number still below Minimum and shows Value. Keeps the
            // buttons visible after focus leaves while the pointer is still over the control.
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

            SetColumn(textBox, 0);
            SetColumn(buttonPanel, 1);

            inner.Children.Add(textBox);
            inner.Children.Add(buttonPanel);
            outerBorder.Child = inner;
            Children.Add(outerBorder);

            MouseEnter += (_, _) => UI__numeric__show_buttons(true);
            // Mirror of the focus rule: leaving with the mouse hides the buttons only if the text
            // box no longer holds focus.
            MouseLeave += (_, _) => UI__numeric__show_buttons(
                textBox.IsKeyboardFocusWithin);

            // Fills the text box with the default Value 0, because the change callback does not
            // run for a value that was never set.
            UI__numeric__sync_text();
        }

        private Button UI__numeric__create_inner_button(string The_text, int The_delta)
        {
            Button button = new Button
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

            // Goes through the clamping setter, so pressing "+" at Maximum leaves Value unchanged.
            button.Click += (_, _) => Value += The_delta;
            return button;
        }

        /// <summary>
        /// A new template is built for every button; the hover trigger sets the border's Background
        /// itself, because the Button's local Background outranks a trigger on the Button.
        /// </summary>
        private static ControlTemplate UI__numeric__button_template()
        {
            FrameworkElementFactory border =
                new FrameworkElementFactory(typeof(Border));
            border.Name = "ButtonBorder";
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));

            FrameworkElementFactory content =
                new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);

            ControlTemplate template = new ControlTemplate(typeof(Button))
            {
                VisualTree = border
            };

            Trigger hover_trigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover_trigger.Setters.Add(new Setter(Border.BackgroundProperty, Background_hover, "ButtonBorder"));
            template.Triggers.Add(hover_trigger);

            return template;
        }

        /// <summary>
        /// Runs whenever Value actually changes, whatever set it, so the text always follows the
        /// stored number.
        /// </summary>
        private static void UI__numeric__value_changed(DependencyObject Dependency_object, DependencyPropertyChangedEventArgs Event_args)
        {
            Calvetor_numeric_up_down control = (Calvetor_numeric_up_down)Dependency_object;
            control.UI__numeric__sync_text();
        }

        private static object UI__numeric__value_coerce(DependencyObject Dependency_object, object Base_value)
        {
            Calvetor_numeric_up_down control = (Calvetor_numeric_up_down)Dependency_object;
            return Math.Clamp((int)Base_value, control.Minimum, control.Maximum);
        }

        private void UI__numeric__commit_text(bool Flag__typing)
        {
            // Empty or unparsable text, such as an emptied box or digits past int.MaxValue, is
            // ignored and Value is left as it was.
            if (!int.TryParse(textBox.Text.Trim(), out int value)) return;
            // While typing, a number below Minimum may still grow into range, for example "1" on
            // the way to "15" with Minimum 10.
            if (Flag__typing && value < Minimum) return;

            int clamped_value = Math.Clamp(value, Minimum, Maximum);
            // When the clamped number equals Value, nothing is set, so no change callback fires
            // and the typed text, for example "007", stays as typed until the box loses focus.
            if (clamped_value != Value) Value = clamped_value;
        }

        /// <summary>
        /// Rewriting only on a difference avoids a TextChanged loop and keeps the caret where it is
        /// when the text already matches; after a rewrite the caret goes to the end, so typing
        /// goes on after the digits shown, for example "05" becoming "5".
        /// </summary>
        private void UI__numeric__sync_text()
        {
            string new_text = Value.ToString();
            if (textBox.Text != new_text)
            {
                textBox.Text = new_text;
                textBox.CaretIndex = new_text.Length;
            }
        }

        private void UI__numeric__show_buttons(bool Flag__show)
        {
            buttonPanel.Visibility = Flag__show
                ? Visibility.Visible
                : Visibility.Collapsed;

            outerBorder.Background = Flag__show
                ? Background_hover
                : Background_normal;
        }
    }
}
