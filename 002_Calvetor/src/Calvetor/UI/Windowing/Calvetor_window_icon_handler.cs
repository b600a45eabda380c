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
