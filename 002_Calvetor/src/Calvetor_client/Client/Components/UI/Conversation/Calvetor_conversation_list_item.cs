/*
 * A WPF list row for one conversation, built entirely in code. It is a five-column grid: an accent
 * bar, a status dot, the nickname, one trailing slot shared by the unread badge and the menu
 * button, and a selected-state bar. Three fields drive everything shown: the unread count, whether
 * the row is selected, and whether its dropdown is open. One helper uses them to choose between
 * the menu button and the badge in the trailing slot; the other sets background, border and text.
 * Clicks and menu choices are only raised as events; the owner must act on them, including calling
 * set_selected.
 */
using Calvetor_client.Client.Chat;
using Calvetor_client.Client.Conversations;
using Calvetor_client.Client.Server_status;
using Calvetor.UI.Components.Button;
using Calvetor.UI.Components.Label;
using Calvetor.UI.Components.DropDown;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Calvetor_client.Client.Components.UI.Conversation;

public sealed class Calvetor_conversation_list_item : Border
{
    /// <summary>
    /// The brushes are static and shared by every row. Gradients with angle 0 run horizontally.
    /// </summary>
    private static readonly Brush Background_normal = new
        LinearGradientBrush(
            Color.FromRgb(7, 15, 27),
            Color.FromRgb(8, 22, 37),
            0
        );

    private static readonly Brush Background_hover = new
        LinearGradientBrush(
            Color.FromRgb(10, 32, 52),
            Color.FromRgb(13, 45, 72),
            0
        );

    private static readonly Brush Background_selected = new
        LinearGradientBrush(
            Color.FromRgb(11, 63, 96),
            Color.FromRgb(8, 36, 62),
            0
        );

    private static readonly Brush Background_unread = new
        LinearGradientBrush(
            Color.FromRgb(24, 22, 58),
            Color.FromRgb(14, 34, 64),
            0
        );

    private static readonly Brush Border_normal = new SolidColorBrush(Color.FromRgb(18, 62, 93));

    private static readonly Brush Accent_normal = new SolidColorBrush(Color.FromRgb(20, 107, 147));

    private static readonly Brush Accent_selected = new SolidColorBrush(Color.FromRgb(255, 82, 104));

    private static readonly Brush Badge_background = new SolidColorBrush(Color.FromRgb(73, 217, 255));

    private static readonly Brush Badge_text = new SolidColorBrush(Color.FromRgb(5, 9, 18));

    private static readonly Brush Status_checking = new SolidColorBrush(Color.FromRgb(255, 230, 70));

    private static readonly Brush Status_offline = new SolidColorBrush(Color.FromRgb(255, 82, 104));

    private static readonly Brush Status_user_offline = new SolidColorBrush(Color.FromRgb(114, 126, 136));

    private static readonly Brush Status_user_online = new SolidColorBrush(Color.FromRgb(82, 224, 132));

    private static readonly Brush Text_normal = new SolidColorBrush(Color.FromRgb(73, 217, 255));

    private static readonly Brush Text_unread = new SolidColorBrush(Color.FromRgb(185, 243, 255));

    private static readonly Brush Text_selected = new SolidColorBrush(Color.FromRgb(225, 252, 255));

    /// <summary>
    /// These child elements are created once in the constructor and then restyled in place.
    /// </summary>
    private readonly Calvetor_label nicknameLabel;
    private readonly Calvetor_label unreadLabel;
    private readonly Border unreadBadge;
    private readonly Border accentBar;
    private readonly Border selectedAccentBar;
    private readonly Border statusDot;
    private readonly Calvetor_button menuButton;
    /// <summary>
    /// Together these three fields are the whole state that the two apply helpers read.
    /// </summary>
    private int unreadCount;
    private bool isSelected;
    private bool isMenuOpen;

    public Conversation_list_item Conversation { get; }

    /// <summary>
    /// Stores the last status that was set, since the dot itself only holds a brush.
    /// </summary>
    public enum__conversation_display_status Current_online_status { get; private set; }

    /// <summary>
    /// Raised on a click anywhere on the row; the row does not select itself.
    /// </summary>
    public event System.EventHandler? Conversation_selected;

    public event System.EventHandler? Copy_all_messages_requested;

    public event System.EventHandler? Clear_messages_requested;

    public event System.EventHandler? Delete_requested;

    public Calvetor_conversation_list_item(Conversation_list_item The_conversation)
    {
        Conversation = The_conversation;

        Background = Background_normal;
        BorderBrush = Border_normal;
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(0);
        Padding = new Thickness(0);
        Margin = new Thickness(0);
        HorizontalAlignment = HorizontalAlignment.Stretch;
        Cursor = Cursors.Hand;

        Grid content_grid = new Grid();
        // Column widths: 4 for the accent bar, 22 for the status dot, the remaining width for the
        // nickname, 42 for the trailing slot and 4 for the selected bar.
        content_grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
        content_grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
        content_grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content_grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
        content_grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });

        accentBar = new Border
        {
            Background = Accent_normal,
            CornerRadius = new CornerRadius(0),
            Opacity = 0.7
        };

        // Hidden until the row is selected.
        selectedAccentBar = new Border
        {
            Background = Accent_selected,
            CornerRadius = new CornerRadius(0),
            Visibility = Visibility.Collapsed
        };

        statusDot = new Border
        {
            Width = 9,
            Height = 9,
            CornerRadius = new CornerRadius(5),
            Background = Status_checking,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 3, 0)
        };

        nicknameLabel = new Calvetor_label
        {
            Text = Conversation.ToString(),
            Size = Calvetor_label_size.medium,
            Foreground = Text_normal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 8, 0)
        };

        // Its text is set by increment_unread and cleared by clear_unread.
        unreadLabel = new Calvetor_label
        {
            Text = string.Empty,
            Size = Calvetor_label_size.small,
            Foreground = Badge_text,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        // Collapsed until there is an unread count and the menu button is not showing.
        unreadBadge = new Border
        {
            Child = unreadLabel,
            Background = Badge_background,
            CornerRadius = new CornerRadius(10),
            MinWidth = 22,
            Height = 22,
            Padding = new Thickness(6, 0, 6, 1),
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(4, 0, 6, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };

        // It starts Hidden rather than Collapsed, so the button keeps its layout size while it is
        // not shown.
        menuButton = new Calvetor_button
        {
            Icon = Calvetor_button_icon.Open_dropdown,
            Size = Calvetor_button_size.Custom,
            Width = 26,
            Height = 26,
            Padding = new Thickness(0),
            Margin = new Thickness(4, 6, 6, 6),
            Color = Calvetor_button_color.Blue_O__Blue_R,
            bRounded_corners = true,
            Visibility = Visibility.Hidden
        };
        menuButton.Click += Menu_button__click;

        Grid.SetColumn(accentBar, 0);
        Grid.SetColumn(statusDot, 1);
        Grid.SetColumn(nicknameLabel, 2);
        Grid.SetColumn(unreadBadge, 3);
        // The badge and the menu button share column 3; the trailing-visibility helper shows at
        // most one of them.
        Grid.SetColumn(menuButton, 3);
        Grid.SetColumn(selectedAccentBar, 4);

        content_grid.Children.Add(accentBar);
        content_grid.Children.Add(statusDot);
        content_grid.Children.Add(nicknameLabel);
        content_grid.Children.Add(unreadBadge);
        content_grid.Children.Add(menuButton);
        content_grid.Children.Add(selectedAccentBar);

        Child = content_grid;

        // Only raises the event; the selection look changes when the owner calls set_selected.
        MouseLeftButtonUp += (_, _) => Conversation_selected?.Invoke(this, System.EventArgs.Empty);

        MouseEnter += (_, _) =>
        {
            // Hovering always shows the menu button and hides the badge.
            UI__conversation_item__apply_trailing_visibility(true);

            if (!isSelected)
            {
                // A selected row keeps its selected background while hovered.
                Background = Background_hover;
            }
        };

        MouseLeave += (_, _) =>
        {
            // While the dropdown is open, moving the pointer into the popup fires MouseLeave; this
            // check keeps the button showing.
            if (!isMenuOpen)
            {
                UI__conversation_item__apply_trailing_visibility(false);
            }

            // Restores the background, which replaces the hover background set on MouseEnter.
            UI__conversation_item__apply_visual_state();
        };
    }

    public void UI__conversation_item__set_selected(bool Is_selected)
    {
        isSelected = Is_selected;
        UI__conversation_item__apply_visual_state();
    }

    public void UI__conversation_item__increment_unread()
    {
        unreadCount++;
        unreadLabel.Text = unreadCount.ToString();
        // The trailing slot stays on the menu button while hovered or while the menu is open;
        // otherwise the badge shows the new count.
        UI__conversation_item__apply_trailing_visibility(IsMouseOver || isMenuOpen);
        // A new unread message deselects the row, and this call also refreshes the background and
        // text into their unread look.
        UI__conversation_item__set_selected(false);
    }

    public void UI__conversation_item__clear_unread()
    {
        unreadCount = 0;
        unreadLabel.Text = string.Empty;
        // Only the trailing slot is refreshed here. Background and text change on the next
        // set_selected call or mouse leave.
        UI__conversation_item__apply_trailing_visibility(IsMouseOver || isMenuOpen);
    }

    public void UI__conversation_item__set_online_status(enum__conversation_display_status The_status)
    {
        Current_online_status = The_status;

        // Any status not listed falls back to the checking brush.
        statusDot.Background = The_status switch
        {
            enum__conversation_display_status.Server_offline => Status_offline,
            enum__conversation_display_status.Peer_offline => Status_user_offline,
            enum__conversation_display_status.Peer_online => Status_user_online,
            _ => Status_checking
        };
    }

    private void Menu_button__click(object sender, RoutedEventArgs e)
    {
        // Marks the routed Click as handled so ancestors listening for Click do not act on it as
        // well.
        e.Handled = true;

        // A new menu is built on each click, so handlers never pile up on a shared menu.
        ContextMenu dropdown = Calvetor_dropdown_menu.Create();
        MenuItem copy_item = Calvetor_dropdown_menu.Create_item("Copy all messages");
        MenuItem clear_item = Calvetor_dropdown_menu.Create_item("Clear messages");
        MenuItem delete_item = Calvetor_dropdown_menu.Create_item("Delete");

        copy_item.Click += (_, _) =>
        {
            Copy_all_messages_requested?.Invoke(this, System.EventArgs.Empty);
            // Makes the button blink as feedback after copying; clear and delete have no such
            // feedback.
            menuButton.Make_button_blink_for_1_second();
        };

        clear_item.Click += (_, _) =>
        {
            Clear_messages_requested?.Invoke(this, System.EventArgs.Empty);
        };

        delete_item.Click += (_, _) =>
        {
            Delete_requested?.Invoke(this, System.EventArgs.Empty);
        };

        dropdown.Items.Add(copy_item);
        dropdown.Items.Add(clear_item);
        dropdown.Items.Add(delete_item);

        dropdown.PlacementTarget = menuButton;
        // When the menu closes, the button stays only if the pointer is still over the row.
        dropdown.Closed += (_, _) =>
        {
            isMenuOpen = false;
            UI__conversation_item__apply_trailing_visibility(IsMouseOver);
        };

        // Set before opening, so the MouseLeave caused by the popup does not hide the button.
        isMenuOpen = true;
        UI__conversation_item__apply_trailing_visibility(true);
        dropdown.IsOpen = true;
    }

    private void UI__conversation_item__apply_trailing_visibility(bool Show_menu_button)
    {
        // When the button shows, the badge collapses. When it is hidden, the badge shows only for
        // a count above zero; for example, a count of 3 with no hover shows the badge reading "3".
        menuButton.Visibility = Show_menu_button ? Visibility.Visible : Visibility.Hidden;
        unreadBadge.Visibility = !Show_menu_button && unreadCount > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Precedence is selected, then unread, then normal.
    /// </summary>
    private void UI__conversation_item__apply_visual_state()
    {
        bool has_unread = unreadCount > 0;

        Background = isSelected
            ? Background_selected
            : has_unread
                ? Background_unread
                : Background_normal;

        BorderBrush = Border_normal;
        // A selected row drops its border and relies on the selected bar instead.
        BorderThickness = isSelected
            ? new Thickness(0)
            : new Thickness(1);

        accentBar.Background = Accent_normal;
        // A selected row hides the normal accent bar; an unread row makes it stronger (0.95
        // against 0.7).
        accentBar.Opacity = isSelected ? 0 : has_unread ? 0.95 : 0.7;
        selectedAccentBar.Visibility = isSelected ? Visibility.Visible : Visibility.Collapsed;
        nicknameLabel.Foreground = isSelected
            ? Text_selected
            : has_unread
                ? Text_unread
                : Text_normal;
        nicknameLabel.FontWeight = isSelected ? FontWeights.ExtraBold : FontWeights.Bold;
    }
}
