/*
 * Types a fixed boot message into a text block and later fades its container out, driven by a
 * dispatcher timer. Timing runs from construction, not from Boot_text__start. The container stays
 * hidden for the first second, and the text is revealed over the next 1.5 s. At 7.5 s the timer
 * stops and a 2 s ease-in-out opacity animation takes over.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Calvetor_client.Splash_screen
{
    public sealed class SplashBootTextController
    {
        private const string Text_to_type = "Entering darknet...";
        private const double Type_start_seconds = 1.0;
        private const double Type_duration_seconds = 1.5;
        private const double Fade_start_seconds = 7.5;

        private readonly FrameworkElement container;
        private readonly TextBlock textBlock;
        private readonly DispatcherTimer timer = new()
        {
            Interval = TimeSpan.FromMilliseconds(24.0),
        };

        private readonly DateTime startUtc;
        private bool fadeStarted;

        public SplashBootTextController(
            FrameworkElement The_container,
            TextBlock The_text_block)
        {
            container = The_container;
            textBlock = The_text_block;
            startUtc = DateTime.UtcNow;

            timer.Tick += (_, _) => Boot_text__tick();
        }

        public void Boot_text__start()
        {
            // Hidden until the first tick past Type_start_seconds makes it visible.
            container.Opacity = 0.0;
            textBlock.Text = string.Empty;
            timer.Start();
        }

        public void Boot_text__stop()
        {
            timer.Stop();
        }

        private void Boot_text__tick()
        {
            double seconds =
                (DateTime.UtcNow - startUtc)
                    .TotalSeconds;

            if (seconds < Type_start_seconds)
            {
                return;
            }

            container.Opacity = 1.0;

            double progress =
                Math.Clamp(
                    (seconds - Type_start_seconds)
                        / Type_duration_seconds,
                    0.0,
                    1.0);

            // Ceiling shows the first character as soon as progress is above zero. Example: at
            // 1.75 s progress is 0.5, and 19 × 0.5 rounds up to 10 characters, Entering d.
            int characterCount =
                Math.Min(
                    Text_to_type.Length,
                    (int)Math.Ceiling(
                        Text_to_type.Length * progress));

            textBlock.Text =
                Text_to_type.Substring(
                    0,
                    characterCount);

            // Runs once. The text is long complete by now, so the timer is stopped and opacity is
            // handed over to the animation.
            if (!fadeStarted
                && seconds >= Fade_start_seconds)
            {
                fadeStarted = true;
                timer.Stop();

                var animation =
                    new DoubleAnimation(
                        1.0,
                        0.0,
                        TimeSpan.FromSeconds(2.0))
                    {
                        EasingFunction =
                            new QuadraticEase
                            {
                                EasingMode =
                                    EasingMode.EaseInOut,
                            },
                    };

                container.BeginAnimation(
                    UIElement.OpacityProperty,
                    animation);
            }
        }
    }
}
