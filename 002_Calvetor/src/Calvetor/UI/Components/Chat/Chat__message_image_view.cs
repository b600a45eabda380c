/*
 * A Grid that shows a chat image at a fixed width, with a copy button overlaid in its bottom-left
 * corner. The button is collapsed except while the pointer is over the grid. Clicking the image
 * raises Image_clicked with the image source. Clicking the button puts the bitmap on the clipboard
 * and makes the button blink.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Calvetor.UI.Components.Button;

namespace Calvetor.UI.Components.Chat;

public sealed class Chat__message_image_view : Grid
{
    public event EventHandler<ImageSource>? Image_clicked;

    private readonly Image image = new();
    private readonly Calvetor_button copyButton = new();

    public Chat__message_image_view(BitmapSource The_image_source,double The_width)
    {
        // A transparent background, unlike a null one, makes the whole grid hit-testable, so
        // MouseEnter and MouseLeave also fire over its empty areas.
        Background = Brushes.Transparent;

        image.Source = The_image_source;
        image.Width = The_width;
        // Uniform keeps the aspect ratio while fitting the given width.
        image.Stretch = Stretch.Uniform;
        image.Cursor = Cursors.Hand;
        image.MouseLeftButtonDown += Image__mouse_left_button_down;

        copyButton.Icon = Calvetor_button_icon.Copy;
        copyButton.Color = Calvetor_button_color.Grey_R__Grey_R;
        copyButton.Size = Calvetor_button_size.Custom;
        copyButton.Width = 28;
        copyButton.Height = 28;
        copyButton.MinHeight = 28;
        copyButton.Padding = new Thickness(5);
        copyButton.Margin = new Thickness(6);
        copyButton.HorizontalAlignment = HorizontalAlignment.Left;
        copyButton.VerticalAlignment = VerticalAlignment.Bottom;
        copyButton.Visibility = Visibility.Collapsed;
        copyButton.bRounded_corners = true;

        copyButton.Click += Copy_button__click;

        // The image is added first so the button, added later, is drawn on top of it.
        Children.Add(image);
        Children.Add(copyButton);

        MouseEnter += (_, _) =>
        {
            copyButton.Visibility = Visibility.Visible;
        };

        MouseLeave += (_, _) =>
        {
            copyButton.Visibility = Visibility.Collapsed;
        };
    }

    private void Image__mouse_left_button_down(
        object sender,
        MouseButtonEventArgs e
    )
    {
        if (image.Source is not null)
        {
            Image_clicked?.Invoke(this, image.Source);
            // Marking the event handled stops the press from bubbling to parent elements.
            e.Handled = true;
        }
    }

    private void Copy_button__click(object sender, RoutedEventArgs e)
    {
        // Handled is set before the type check, so the click never bubbles, even when nothing is
        // copied.
        e.Handled = true;

        if (image.Source is not BitmapSource bitmap_source)
            return;

        Clipboard.SetImage(bitmap_source);

        copyButton.Make_button_blink_for_1_second();
    }
}
