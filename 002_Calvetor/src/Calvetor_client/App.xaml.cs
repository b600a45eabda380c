/*
 * Starts the WPF client by showing a splash window while a hidden main window initializes, then
 * fades the splash out and reveals the main window. ShutdownMode stays OnExplicitShutdown during
 * this sequence and only becomes OnMainWindowClose once the main window is shown.
 */
using System.Windows;
using Calvetor_client.Splash_screen;

namespace Calvetor_client
{
	public partial class App : System.Windows.Application
	{
		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);

			// Keep the application alive while asynchronous startup runs.
			ShutdownMode = ShutdownMode.OnExplicitShutdown;

			// This task is not awaited, so OnStartup returns while startup goes on.
			_ = App__startup_async();
		}

		private async Task App__startup_async()
		{
			bool Flag__splash_screen_frame_review__use = App__splash_review_mode__enabled();

			SplashWindow Splash_window = new(
				Flag__splash_screen_frame_review__use);

			Splash_window.Show();

			if (Flag__splash_screen_frame_review__use)
			{
				await Splash_window.Wait_review_duration_async();
				await Splash_window.Fade_out_async();

				Splash_window.Close();

				Shutdown();
				return;
			}

			MainWindow Main_window = new()
			{
				Visibility = Visibility.Hidden,
				ShowInTaskbar = false
			};

			// Both tasks start before either is awaited, so they run at the same time.
			Task Minimum_splash_task =
				Splash_window.Wait_minimum_duration_async();

			Task Initialize_client_task =
				Main_window.Initialize_client_async();

			try
			{
				await Task.WhenAll(
					Minimum_splash_task,
					Initialize_client_task);
			}
			catch
			{
				// If initialization throws, the exception is swallowed, and the splash still waits
				// out its minimum time before the main window is shown.
				await Minimum_splash_task;
			}

			await Splash_window.Fade_out_async();

			// The main window is set here before the shutdown mode switches, so closing it then
			// ends the application.
			MainWindow = Main_window;

			Main_window.ShowInTaskbar = true;

			Main_window.Visibility = Visibility.Visible;

			Main_window.Show();

			Splash_window.Close();

			ShutdownMode = ShutdownMode.OnMainWindowClose;
		}

		private static bool App__splash_review_mode__enabled()
		{
			return false;
		}
	}
}
