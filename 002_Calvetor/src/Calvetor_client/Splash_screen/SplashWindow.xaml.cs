/*
 * Code-behind for the splash window. On load it starts the boot text at once and the route
 * animation three seconds later; on close it stops both timers. Callers get plain delays for the
 * minimum and review durations, and a fade-out task that completes when the window's opacity
 * animation ends.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;

namespace Calvetor_client.Splash_screen
{
    public partial class SplashWindow : Window
    {
        private const int Minimum_splash_seconds = 13;
        private const int Route_animation_start_delay_seconds = 3;
        /// <summary>
        /// Both controllers stay null until the window has loaded, which is why the Closed handler
        /// uses null-conditional calls.
        /// </summary>
        private RouteAnimationController? animationController;
        private SplashBootTextController? bootTextController;
        private readonly bool flagReviewAllPlaces;

        public SplashWindow(bool Flag_review_all_places = false)
        {
            flagReviewAllPlaces =
                Flag_review_all_places;

            InitializeComponent();

            Loaded += SplashWindow__loaded;

            Closed += (_, _) =>
            {
                animationController?.Animation__stop();
                bootTextController?.Boot_text__stop();
            };
        }

        public Task Wait_minimum_duration_async()
        {
            return Task.Delay(
                TimeSpan.FromSeconds(Minimum_splash_seconds));
        }

        public Task Wait_review_duration_async()
        {
            return Task.Delay(
                TimeSpan.FromSeconds(30));
        }

        public Task Fade_out_async()
        {
            var completionSource =
                new TaskCompletionSource();

            // Starts from the current opacity, so a fade begun from a partly faded window
            // continues without a jump.
            var animation =
                new DoubleAnimation(
                    Opacity,
                    0.0,
                    TimeSpan.FromMilliseconds(520))
                {
                    EasingFunction =
                        new QuadraticEase
                        {
                            EasingMode =
                                EasingMode.EaseInOut,
                        },
                };

            // The returned task completes only when the animation's Completed event fires.
            animation.Completed += (_, _) =>
                completionSource.SetResult();

            BeginAnimation(
                Window.OpacityProperty,
                animation);

            return completionSource.Task;
        }

        private async void SplashWindow__loaded(
            object sender,
            RoutedEventArgs e)
        {
            bootTextController =
                new SplashBootTextController(
                    Boot_text_border,
                    Boot_text);

            bootTextController.Boot_text__start();

            // Constructed right away, so the map is scaled and centred on the first stop during
            // the delay, before any route is drawn.
            animationController =
                new RouteAnimationController(
                    Map_view,
                    Map_scale,
                    Route_canvas,
                    Map_translate,
                    flagReviewAllPlaces);

            await Task.Delay(
                TimeSpan.FromSeconds(
                    Route_animation_start_delay_seconds));

            // If the window is no longer visible after the delay, for example because it closed
            // and its Closed handler already ran its stop calls, the animation is not started.
            if (!IsVisible)
            {
                return;
            }

            animationController.Animation__start();
        }
    }
}
