/*
 * Builds and shows a modal Yes/Cancel dialog centred on the owner window, and returns true only
 * when Yes is pressed. The message label fills the upper star-sized row. The buttons sit
 * right-aligned in the auto-sized row below. Each button sets DialogResult before closing. Closing
 * the window any other way leaves the result not true, so Show returns false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Calvetor.UI.Components.Button;
using Calvetor.UI.Components.Label;

namespace Calvetor.UI.Components.Confirmation;

public static class Calvetor_confirmation
{
    public static bool Show(Window The_owner, string The_title, string The_message)
    {
        Window dialog = new()
        {
            Title = The_title,
            Width = 480,
            Height = 170,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = The_owner,
            ResizeMode = ResizeMode.NoResize,
            Background = UI__brush(5, 9, 18),
            Foreground = UI__brush(73, 217, 255)
        };

        Grid root = new()
        {
            Margin = new Thickness(14)
        };

        // The star row takes the height left over after the auto row has sized itself to the
        // buttons.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        Calvetor_label message_label = new()
        {
            Text = The_message,
            Size = Calvetor_label_size.medium,
            TextWrapping = TextWrapping.Wrap,
            Foreground = UI__brush(185, 243, 255)
        };

        // The StackPanel lays the buttons out side by side. Aligning it right keeps them against
        // the right edge.
        StackPanel actions = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        Calvetor_button yes_button = new()
        {
            Content = "Yes",
            Width = 92,
            Color = Calvetor_button_color.Red_R__Red_R
        };

        Calvetor_button cancel_button = new()
        {
            Content = "Cancel",
            Width = 92,
            Color = Calvetor_button_color.Blue_O__Blue_O
        };

        yes_button.Click += (_, _) =>
        {
            // Setting DialogResult here is what makes ShowDialog return true.
            dialog.DialogResult = true;
            dialog.Close();
        };

        cancel_button.Click += (_, _) =>
        {
            dialog.DialogResult = false;
            dialog.Close();
        };

        actions.Children.Add(yes_button);
        actions.Children.Add(cancel_button);

        Grid.SetRow(message_label, 0);
        Grid.SetRow(actions, 1);

        root.Children.Add(message_label);
        root.Children.Add(actions);

        dialog.Content = root;

        // ShowDialog blocks until the window closes. Comparing with true maps both false and null
        // to false.
        return dialog.ShowDialog() == true;
    }

    /// <summary>
    /// Creates a new brush on every call.
    /// </summary>
    private static SolidColorBrush UI__brush(byte Red, byte Green, byte Blue)
    {
        return new SolidColorBrush(Color.FromRgb(Red, Green, Blue));
    }
}
