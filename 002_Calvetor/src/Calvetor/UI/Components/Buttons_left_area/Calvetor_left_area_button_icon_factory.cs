/*
 * Draws small outline icons for the left-area buttons out of WPF shapes. Create picks a drawing
 * routine by enum value, and that routine adds Path, Line or Ellipse children to one 32 by 32
 * Canvas, all built by the shape helpers with the caller's brush. The Canvas is wrapped in a 25 by
 * 25 Viewbox, so every coordinate below is in the 32-unit design space and is scaled down
 * uniformly.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Calvetor.UI.Components.Buttons_left_area
{
	internal static class Calvetor_left_area_button_icon_factory
	{
		// === Method ===

		public static FrameworkElement Create(
			  Calvetor_left_area_button_icon The_icon
			, Brush The_brush
		)
		{
			Canvas The_canvas = new Canvas
			{
				Width = 32,
				Height = 32,
			};

			switch (The_icon)
			{
				case Calvetor_left_area_button_icon.Log:
					Icon__log(The_canvas, The_brush);
					break;
				case Calvetor_left_area_button_icon.Admin:
					Icon__admin(The_canvas, The_brush);
					break;
				case Calvetor_left_area_button_icon.Sound_on:
					Icon__sound(The_canvas, The_brush, Flag__off: false);
					break;
				case Calvetor_left_area_button_icon.Sound_off:
					Icon__sound(The_canvas, The_brush, Flag__off: true);
					break;
				// Any other enum value leaves the canvas empty, so the caller still gets a blank
				// 25 by 25 element instead of an error.
				default:
					break;
			}

			// Uniform stretch maps 32 units to 25 pixels, a factor of 0.78125, so a 2.4 stroke
			// renders about 1.9 pixels wide.
			return new Viewbox
			{
				Width = 25,
				Height = 25,
				Child = The_canvas,
				Stretch = Stretch.Uniform,
			};
		}

		// === Private Method ===

		private static void Icon__log(Canvas The_canvas, Brush The_brush)
		{
			// The first subpath is a closed page outline with its top-right corner cut from (22,4)
			// to (27,9). The second draws the fold down to (22,10) and across to (27,10), and the
			// three lines below are text rows.
			The_canvas.Children.Add(Icon__path(
				"M 7 4 L 22 4 L 27 9 L 27 28 L 7 28 Z M 22 4 L 22 10 L 27 10",
				The_brush,
				2.4
			));
			The_canvas.Children.Add(Icon__line(11, 14, 21, 14, The_brush, 2.7));
			The_canvas.Children.Add(Icon__line(11, 19, 23, 19, The_brush, 2.7));
			The_canvas.Children.Add(Icon__line(11, 24, 20, 24, The_brush, 2.7));
		}

		private static void Icon__admin(Canvas The_canvas, Brush The_brush)
		{
			// Canvas places the head at left 10, top 4, so its center is (16,10).
			The_canvas.Children.Add(Icon__ellipse(
				10,
				4,
				12,
				12,
				The_brush,
				2.4));
			The_canvas.Children.Add(Icon__path(
				"M 6 28 L 6 25 C 6 20 10 17 16 17 C 20 17 23 18.5 25 21",
				The_brush,
				2.4));
			The_canvas.Children.Add(Icon__gear(The_brush));
		}

		private static void Icon__sound(Canvas The_canvas, Brush The_brush, bool Flag__off)
		{
			The_canvas.Children.Add(Icon__path(
				"M 5 13 L 11 13 L 20 6 L 20 26 L 11 19 L 5 19 Z",
				The_brush,
				2.7));
			The_canvas.Children.Add(Icon__path(
				"M 23 12 C 25 14 25 18 23 20",
				The_brush,
				2.7));
			The_canvas.Children.Add(Icon__path(
				"M 26 9 C 30 13 30 19 26 23",
				The_brush,
				2.7));

			if (Flag__off is false)
			{
				return;
			}

			// The slash has its own fixed color instead of The_brush, so it keeps the same tint
			// whatever brush the caller passes.
			Brush The_muted_brush = new SolidColorBrush(Color.FromRgb(255, 138, 154));

			The_canvas.Children.Add(Icon__line(8, 8, 24, 24, The_muted_brush, 2.8));
		}

		private static Path Icon__gear(Brush The_brush)
		{
			// The outer subpath traces a toothed outline. The inner circle, centered at (24,25)
			// with radius 2.5, is drawn as two half arcs because one arc cannot start and end at
			// the same point.
			Path The_path = Icon__path(
				"M 24 18 " +
				"L 26 20 L 29 19 L 30 22 L 27 23 " +
				"L 27 26 L 30 27 L 29 30 L 26 29 L 24 31 " +
				"L 22 29 L 19 30 L 18 27 L 21 26 " +
				"L 21 23 L 18 22 L 19 19 L 22 20 Z " +
				"M 24 22.5 A 2.5 2.5 0 1 0 24 27.5 " +
				"A 2.5 2.5 0 1 0 24 22.5",
				The_brush,
				2.0);

			The_path.Fill = Brushes.Transparent;

			return The_path;
		}

		private static Path Icon__path(
			  string The_data
			, Brush The_brush
			, double The_stroke_thickness
		)
		{
			return new Path
			{
				Data = Geometry.Parse(The_data),
				Stroke = The_brush,
				StrokeThickness = The_stroke_thickness,
				StrokeStartLineCap = PenLineCap.Round,
				StrokeEndLineCap = PenLineCap.Round,
				StrokeLineJoin = PenLineJoin.Round,
				Fill = Brushes.Transparent,
			};
		}

		private static Line Icon__line(
			  double X1
			, double Y1
			, double X2
			, double Y2
			, Brush The_brush
			, double The_stroke_thickness = 2.7)
		{
			return new Line
			{
				X1 = X1,
				Y1 = Y1,
				X2 = X2,
				Y2 = Y2,
				Stroke = The_brush,
				StrokeThickness = The_stroke_thickness,
				StrokeStartLineCap = PenLineCap.Round,
				StrokeEndLineCap = PenLineCap.Round,
			};
		}

		private static Ellipse Icon__ellipse(
			  double Left
			, double Top
			, double Width
			, double Height
			, Brush The_brush
			, double The_stroke_thickness
		)
		{
			Ellipse The_ellipse = new Ellipse
			{
				Width = Width,
				Height = Height,
				Stroke = The_brush,
				StrokeThickness = The_stroke_thickness,
				Fill = Brushes.Transparent,
			};

			// Ellipse has no position of its own, and these attached properties take effect only
			// inside a Canvas.
			Canvas.SetLeft(The_ellipse, Left);
			Canvas.SetTop(The_ellipse, Top);

			return The_ellipse;
		}
	}
}
