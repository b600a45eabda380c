namespace Calvetor.UI.Windowing {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Windows.Resources;


    /// <summary>
    /// Sets a window's icon to match the connection state, choosing the server or client icon set
    /// given at construction.
    /// </summary>
    public sealed class Calvetor_window_icon_handler {
        private readonly Window window;
        private readonly Calvetor_window_icon_app app;
        private Calvetor_window_icon_state? currentState;
        private readonly Dictionary<Calvetor_window_icon_state, ImageSource> iconsByState = new Dictionary<Calvetor_window_icon_state, ImageSource>();

        public Calvetor_window_icon_handler(Window The_window, Calvetor_window_icon_app The_app) {
            window = The_window;
            app = The_app;
        }

        public Calvetor_window_icon_state? Current_state {
            get { return currentState; }
        }

        public void Window_icon__set(Calvetor_window_icon_state The_state) {
            // Repeating the current state does nothing, so callers can report the state on every
            // update without reloading or re-queuing the icon.
            if (currentState == The_state) {
                return;
            }

            // The state is recorded before the icon is loaded, so Current_state already shows the
            // requested state while the icon is still being applied.
            currentState = The_state;
            ImageSource icon = Window_icon__get(The_state);

            // On the UI thread the icon is applied at once. From any other thread it is queued on
            // the window's dispatcher, because setting Window.Icon off that thread throws.
            if (window.Dispatcher.CheckAccess()) {
                window.Icon = icon;
                return;
            }

            window.Dispatcher.BeginInvoke(new Action(() => window.Icon = icon));
        }

        /// <summary>
        /// Returns the cached icon for the state, or loads and caches it. Because the handler's app
        /// kind never changes, the state alone is enough as the cache key. A missing resource
        /// throws FileNotFoundException and nothing is cached, so the next call tries again.
        /// </summary>
        private ImageSource Window_icon__get(Calvetor_window_icon_state The_state) {
            if (iconsByState.TryGetValue(The_state, out ImageSource cached)) {
                return cached;
            }

            string path = Window_icon__resource_path__get(The_state);
            StreamResourceInfo resource = Application.GetResourceStream(new Uri(path, UriKind.Relative));
            if (resource == null) {
                throw new FileNotFoundException("Embedded icon resource was not found: " + path);
            }

            using (Stream stream = resource.Stream) {
                // OnLoad decodes the whole image now, so the stream can be disposed when the using
                // block ends. Without it the frame would read from a closed stream.
                BitmapFrame frame = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                // Freezing lets a frame built on a worker thread be handed to the window's
                // dispatcher and shared across later calls. An unfrozen frame would throw when
                // used from another thread.
                frame.Freeze();
                iconsByState[The_state] = frame;
                return frame;
            }
        }

        /// <summary>
        /// Builds the relative pack path of the embedded icon, for example Server with Online gives
        /// "Icons/server_online.ico". Any app value other than Server uses the client set.
        /// </summary>
        private string Window_icon__resource_path__get(Calvetor_window_icon_state The_state) {
            string kind = app == Calvetor_window_icon_app.Server ? "server" : "client";
            string state;
            switch (The_state) {
                case Calvetor_window_icon_state.Offline:
                    state = "offline";
                    break;
                case Calvetor_window_icon_state.Online:
                    state = "online";
                    break;
                // Every state that is neither Offline nor Online, including values added later,
                // falls back to the initializing icon.
                default:
                    state = "initializing";
                    break;
            }
            return $"Icons/{kind}_{state}.ico";
        }
    }
}

namespace Calvetor.UI.Components.Shell {
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;


    public sealed class Calvetor_shell_footer : System.Windows.Controls.Border {
        public Calvetor_shell_footer() {
            Background = Background_normal;
            BorderBrush = Separator;
            // A single line along the top edge separates the footer from the content above it.
            BorderThickness = new Thickness(0, 1, 0, 0);
        }

        /// <summary>
        /// Frozen brushes can be shared by every footer instance and used on any thread.
        /// </summary>
        private static SolidColorBrush UI__shell__brush(byte Red, byte Green, byte Blue) {
            SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(Red, Green, Blue));
            brush.Freeze();
            return brush;
        }

        private static readonly Brush Background_normal = UI__shell__brush(16, 44, 72);
        private static readonly Brush Separator = UI__shell__brush(3, 8, 14);
    }
}

namespace Calvetor.UI.Components.Shell {
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;


    public sealed class Calvetor_shell_header : System.Windows.Controls.Border {
        public Calvetor_shell_header() {
            Background = Background_normal;
            BorderBrush = Separator;
            // A single line along the bottom edge separates the header from the content below it.
            BorderThickness = new Thickness(0, 0, 0, 1);
        }

        private static SolidColorBrush UI__shell__brush(byte Red, byte Green, byte Blue) {
            SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(Red, Green, Blue));
            brush.Freeze();
            return brush;
        }

        private static readonly Brush Background_normal = UI__shell__brush(16, 44, 72);
        private static readonly Brush Separator = UI__shell__brush(3, 8, 14);
    }
}

namespace Calvetor.UI.Components.Input {
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media;


    public sealed class Calvetor_checkbox : System.Windows.Controls.CheckBox {
        public Calvetor_checkbox() {
            MinHeight = 34;
            Margin = new Thickness(4);
            Padding = new Thickness(0);
            Foreground = Text_normal;
            VerticalContentAlignment = VerticalAlignment.Center;
            Cursor = Cursors.Hand;
            // Without OverridesDefaultStyle, the theme style could replace this template and bring
            // back the system look.
            OverridesDefaultStyle = true;
            Template = UI__checkbox__create_template();
        }

        /// <summary>
        /// Builds the checkbox look: a 22-unit square box followed by the content. The tick is
        /// collapsed until IsChecked is true, and the box lightens on hover.
        /// </summary>
        private static ControlTemplate UI__checkbox__create_template() {
            FrameworkElementFactory panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            panel.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

            FrameworkElementFactory box = new FrameworkElementFactory(typeof(Border));
            box.Name = "CheckBoxBorder";
            box.SetValue(FrameworkElement.WidthProperty, 22.0);
            box.SetValue(FrameworkElement.HeightProperty, 22.0);
            box.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
            box.SetValue(Border.BackgroundProperty, Background_normal);
            box.SetValue(Border.BorderBrushProperty, Border_normal);
            box.SetValue(Border.BorderThicknessProperty, new Thickness(1));

            FrameworkElementFactory mark = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path));
            mark.Name = "CheckMark";
            // The tick is drawn in box coordinates, so its points stay within the 22 by 22 box.
            mark.SetValue(System.Windows.Shapes.Path.DataProperty, Geometry.Parse("M 5 11 L 9 15 L 17 6"));
            mark.SetValue(System.Windows.Shapes.Shape.StrokeProperty, Check_normal);
            mark.SetValue(System.Windows.Shapes.Shape.StrokeThicknessProperty, 2.6);
            mark.SetValue(System.Windows.Shapes.Shape.StrokeStartLineCapProperty, PenLineCap.Round);
            mark.SetValue(System.Windows.Shapes.Shape.StrokeEndLineCapProperty, PenLineCap.Round);
            // Collapsed rather than removed, so the checked trigger can show the tick by name. A
            // null or indeterminate IsChecked leaves it hidden.
            mark.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
            box.AppendChild(mark);

            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // Lets an underscore in the content text act as the access key for the checkbox.
            content.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);

            panel.AppendChild(box);
            panel.AppendChild(content);

            ControlTemplate template = new ControlTemplate(typeof(CheckBox));
            template.VisualTree = panel;

            Trigger checkedTrigger = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
            checkedTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "CheckMark"));
            template.Triggers.Add(checkedTrigger);

            Trigger hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, Background_hover, "CheckBoxBorder"));
            template.Triggers.Add(hoverTrigger);

            return template;
        }

        private static readonly Brush Background_normal = new SolidColorBrush(Color.FromRgb(8, 16, 29));
        private static readonly Brush Background_hover = new SolidColorBrush(Color.FromRgb(10, 42, 68));
        private static readonly Brush Border_normal = new SolidColorBrush(Color.FromRgb(20, 107, 147));
        private static readonly Brush Text_normal = new SolidColorBrush(Color.FromRgb(185, 243, 255));
        private static readonly Brush Check_normal = new SolidColorBrush(Color.FromRgb(73, 217, 255));
    }
}

namespace Calvetor.UI.Components.Input {
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;
    using System.Windows.Documents;
    using System.Windows.Media;


    public sealed class Calvetor_dropdown : System.Windows.Controls.ComboBox {
        public Calvetor_dropdown() {
            // The fixed height of 34 matches the checkbox's minimum height, so the two line up in
            // a row.
            Height = 34;
            MinHeight = 34;
            Margin = new Thickness(4);
            Padding = new Thickness(8, 6, 8, 6);
            Background = Background_normal;
            Foreground = Text_normal;
            BorderBrush = Border_normal;
            BorderThickness = new Thickness(1);
            OverridesDefaultStyle = true;
            Template = UI__dropdown__create_template();
            ItemContainerStyle = UI__dropdown__create_item_style();
        }

        private static ControlTemplate UI__dropdown__create_template() {
            FrameworkElementFactory root = new FrameworkElementFactory(typeof(Grid));

            FrameworkElementFactory toggle = new FrameworkElementFactory(typeof(ToggleButton));
            // ComboBox looks up the parts named PART_ToggleButton and PART_Popup in its template,
            // so these names must stay exactly as they are.
            toggle.Name = "PART_ToggleButton";
            // The toggle cannot take focus, so keyboard focus and key handling stay on the
            // ComboBox itself.
            toggle.SetValue(UIElement.FocusableProperty, false);
            toggle.SetValue(ContentControl.ContentProperty, new Binding("SelectionBoxItem") { RelativeSource = RelativeSource.TemplatedParent });
            // TwoWay lets a click on the toggle open or close the list. The same binding also
            // unchecks the toggle when the list closes another way.
            toggle.SetValue(ToggleButton.IsCheckedProperty, new Binding("IsDropDownOpen") { RelativeSource = RelativeSource.TemplatedParent, Mode = BindingMode.TwoWay });
            toggle.SetValue(Control.TemplateProperty, UI__dropdown__create_toggle_template());
            root.AppendChild(toggle);

            FrameworkElementFactory popup = new FrameworkElementFactory(typeof(Popup));
            popup.Name = "PART_Popup";
            popup.SetValue(Popup.IsOpenProperty, new Binding("IsDropDownOpen") { RelativeSource = RelativeSource.TemplatedParent });
            popup.SetValue(Popup.PlacementProperty, PlacementMode.Bottom);
            popup.SetValue(Popup.AllowsTransparencyProperty, true);
            popup.SetValue(UIElement.FocusableProperty, false);
            popup.SetValue(Popup.PopupAnimationProperty, PopupAnimation.None);

            FrameworkElementFactory popupBorder = new FrameworkElementFactory(typeof(Border));
            popupBorder.SetValue(Border.BackgroundProperty, Background_normal);
            popupBorder.SetValue(Border.BorderBrushProperty, Border_normal);
            popupBorder.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            // TemplatedParent here is the ComboBox, so the open list is never narrower than the
            // closed control.
            popupBorder.SetValue(FrameworkElement.MinWidthProperty, new TemplateBindingExtension(FrameworkElement.ActualWidthProperty));

            FrameworkElementFactory scroller = new FrameworkElementFactory(typeof(ScrollViewer));
            // Long lists scroll inside a list at most 260 units high. The scroll bar is hidden but
            // mouse-wheel scrolling still works.
            scroller.SetValue(FrameworkElement.MaxHeightProperty, 260.0);
            scroller.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
            scroller.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);

            FrameworkElementFactory items = new FrameworkElementFactory(typeof(ItemsPresenter));
            scroller.AppendChild(items);
            popupBorder.AppendChild(scroller);
            popup.AppendChild(popupBorder);
            root.AppendChild(popup);

            ControlTemplate template = new ControlTemplate(typeof(ComboBox));
            template.VisualTree = root;
            return template;
        }

        private static ControlTemplate UI__dropdown__create_toggle_template() {
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.Name = "ToggleBorder";
            border.SetValue(Border.BackgroundProperty, Background_normal);
            border.SetValue(Border.BorderBrushProperty, Border_normal);
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));

            FrameworkElementFactory dock = new FrameworkElementFactory(typeof(DockPanel));
            dock.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 8, 0));

            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ContentControl.ContentProperty));
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            // Clicks pass through the content to the toggle, so clicking the selected text also
            // opens the list.
            content.SetValue(UIElement.IsHitTestVisibleProperty, false);
            content.SetValue(TextElement.ForegroundProperty, Text_normal);

            FrameworkElementFactory arrow = new FrameworkElementFactory(typeof(TextBlock));
            arrow.SetValue(TextBlock.TextProperty, "v");
            arrow.SetValue(TextBlock.ForegroundProperty, Accent);
            arrow.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            arrow.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            arrow.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            arrow.SetValue(FrameworkElement.WidthProperty, 22.0);
            arrow.SetValue(DockPanel.DockProperty, Dock.Right);

            // The arrow is added first with Dock.Right because a DockPanel's last child fills the
            // space that is left, and that space goes to the content.
            dock.AppendChild(arrow);
            dock.AppendChild(content);
            border.AppendChild(dock);

            ControlTemplate template = new ControlTemplate(typeof(ToggleButton));
            template.VisualTree = border;

            Trigger hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, Background_hover, "ToggleBorder"));
            template.Triggers.Add(hoverTrigger);

            return template;
        }

        private static Style UI__dropdown__create_item_style() {
            // Styles each list entry with the same dark background and light text as the closed
            // control.
            Style style = new Style(typeof(ComboBoxItem));
            style.Setters.Add(new Setter(Control.BackgroundProperty, Background_normal));
            style.Setters.Add(new Setter(Control.ForegroundProperty, Text_normal));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 7, 8, 7)));

            ControlTemplate template = new ControlTemplate(typeof(ComboBoxItem));

            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.Name = "ItemBorder";
            // The item's Background is bound here so that the style's default color and both
            // triggers below reach the visible border.
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));

            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
            border.AppendChild(content);

            template.VisualTree = border;

            Trigger hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hoverTrigger.Setters.Add(new Setter(Control.BackgroundProperty, Background_hover));
            template.Triggers.Add(hoverTrigger);

            // This trigger comes after the hover trigger, so when an item is both hovered and
            // selected the selected color wins. Later triggers take precedence in WPF.
            Trigger selectedTrigger = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
            selectedTrigger.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(14, 42, 61))));
            template.Triggers.Add(selectedTrigger);

            style.Setters.Add(new Setter(Control.TemplateProperty, template));
            return style;
        }

        private static readonly Brush Background_normal = new SolidColorBrush(Color.FromRgb(8, 16, 29));
        private static readonly Brush Background_hover = new SolidColorBrush(Color.FromRgb(10, 42, 68));
        private static readonly Brush Border_normal = new SolidColorBrush(Color.FromRgb(20, 107, 147));
        private static readonly Brush Text_normal = new SolidColorBrush(Color.FromRgb(185, 243, 255));
        private static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(73, 217, 255));
    }
}
