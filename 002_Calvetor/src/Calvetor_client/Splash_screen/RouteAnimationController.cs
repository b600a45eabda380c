/*
 * Animates a randomly generated route across a world map on a splash screen, driven by a UI-thread
 * timer. The constructor zooms the map to 1.3 times its fit-to-view scale, gets a route from
 * RouteGenerator and snaps the camera to the route's first node. Animation__start then resets the
 * clock and starts the timer. Each tick turns elapsed time into an active node index and a line
 * progress, rebuilds every shape on the route canvas from scratch, and eases the map translation
 * toward the node being reached. In review mode the tick instead draws every known node with its
 * name and leaves the camera where the constructor put it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Calvetor_client.Splash_screen
{
    public sealed class RouteAnimationController
    {
        /// <summary>
        /// One brush instance is shared by the glow and core ellipses of every node marker.
        /// </summary>
        private static readonly Brush Node_blue_brush =
            new SolidColorBrush(Color.FromArgb(230, 73, 217, 255));

        /// <summary>
        /// Full node list, used only by review mode; normal routes come from RouteGenerator
        /// instead.
        /// </summary>
        private readonly IReadOnlyList<RouteNode> allNodes =
            WorldMapNodeProvider.Nodes__get();

        private readonly FrameworkElement mapView;
        private readonly ScaleTransform mapScale;
        private readonly Canvas routeCanvas;
        private readonly TranslateTransform mapTransform;
        /// <summary>
        /// DispatcherTimer ticks on the dispatcher thread, so the tick handler may touch WPF
        /// elements directly. The 16 ms interval is a request; actual spacing depends on the
        /// dispatcher.
        /// </summary>
        private readonly DispatcherTimer timer = new()
        {
            Interval = TimeSpan.FromMilliseconds(16.0),
        };

        private readonly List<RouteNode> route;
        private readonly bool flagReviewAllPlaces;

        /// <summary>
        /// Clock origin for every tick; Animation__start resets it just before starting the timer.
        /// </summary>
        private DateTime startUtc;
        /// <summary>
        /// Timing of one route leg: a node holds for 2 s, and its outgoing line starts 0.5 s after
        /// the node appears and takes 1.6 s to reach the next node. Animation__tick uses the longer
        /// of the two as the leg length.
        /// </summary>
        private const double Node_hold_seconds = 2.0;
        private const double Line_start_after_node_seconds = 0.5;
        private const double Line_travel_seconds = 1.6;
        /// <summary>
        /// Map size in the same coordinate space as node X/Y and the route canvas; camera limits
        /// and label clamping depend on it.
        /// </summary>
        private readonly double mapWidth;
        private readonly double mapHeight;
        /// <summary>
        /// Current camera offset, kept between ticks so each tick eases from the previous value.
        /// </summary>
        private double translateX;
        private double translateY;
        private readonly double scale;
        /// <summary>
        /// Scale and camera limits are computed from the map view's Width and Height properties, so
        /// those must hold real sizes when this runs.
        /// </summary>
        public RouteAnimationController(
            FrameworkElement The_map_view,
            ScaleTransform The_map_scale,
            Canvas The_route_canvas,
            TranslateTransform The_map_transform,
            bool Flag_review_all_places = false)
        {
            mapView = The_map_view;
            mapScale = The_map_scale;
            routeCanvas = The_route_canvas;
            mapTransform = The_map_transform;
            flagReviewAllPlaces = Flag_review_all_places;
            mapWidth = 2048.0;
            mapHeight = 1152.0;

            // Fit factor is the scale at which the whole map just fits the view. Example: a
            // 1000×600 view gives min(0.488, 0.521) = 0.488, so scale becomes about 0.635. The map
            // then renders about 1300×731, overflowing both ways so the camera has room to pan.
            double minimumScale =
                Math.Min(
                    mapView.Width / mapWidth,
                    mapView.Height / mapHeight);

            scale = minimumScale * 1.30;
            mapScale.ScaleX = scale;
            mapScale.ScaleY = scale;

            // A route is generated even in review mode, where only route[0] is used, to place the
            // initial camera.
            route =
                new RouteGenerator()
                    .Route__generate();

            // Snaps the camera without easing, so the first tick eases from the first node rather
            // than from the origin.
            Route__map_position__set(route[0]);

            timer.Tick += (_, _) => Animation__tick();
        }

        public void Animation__start()
        {
            // Clears anything left from an earlier run. The camera offset is not reset, so it
            // keeps easing from wherever it was.
            routeCanvas.Children.Clear();
            startUtc = DateTime.UtcNow;
            timer.Start();
        }

        public void Animation__stop()
        {
            timer.Stop();
        }

        private void Animation__tick()
        {
            double seconds =
                (DateTime.UtcNow - startUtc)
                    .TotalSeconds;

            if (flagReviewAllPlaces)
            {
                Animation__review_all_places__tick(seconds);
                return;
            }

            // This comes to 2.1 s with the current constants, because the line phase (0.5 + 1.6)
            // outlasts the 2 s hold.
            double segmentDuration =
                Math.Max(
                    Node_hold_seconds,
                    Line_start_after_node_seconds + Line_travel_seconds);

            // One full pass gives each of the first Count−1 nodes a leg and the last node only a
            // hold. With 5 nodes that is 4 × 2.1 + 2 = 10.4 s; the modulo below loops the plan.
            double planDuration =
                ((route.Count - 1) * segmentDuration)
                + Node_hold_seconds;

            double planTime =
                seconds % planDuration;

            int activeIndex;
            double segmentProgress;

            // Final hold: all legs are done, so the last node is active with no outgoing line.
            if (planTime >= (route.Count - 1) * segmentDuration)
            {
                activeIndex = route.Count - 1;
                segmentProgress = 0.0;
            }
            else
            {
                // Example with 2.1 s legs: planTime 3.0 gives activeIndex 1, localTime 0.9 and
                // progress (0.9 − 0.5) / 1.6 = 0.25, so the second leg's line is a quarter drawn.
                // The clamp holds progress at 1.0 for any time left in a leg after the line
                // finishes.
                activeIndex =
                    (int)(planTime / segmentDuration);

                double localTime =
                    planTime -
                    (activeIndex * segmentDuration);

                segmentProgress =
                    localTime <= Line_start_after_node_seconds
                        ? 0.0
                        : Math.Clamp(
                            (localTime - Line_start_after_node_seconds)
                                / Line_travel_seconds,
                            0.0,
                            1.0);
            }

            Animation__route__redraw(
                activeIndex,
                segmentProgress,
                seconds);

            // The camera heads for the next node once its line is more than 35% drawn, so the pan
            // leads the line rather than trailing it. Math.Min keeps the index on the last node.
            RouteNode cameraTarget =
                route[Math.Min(
                    route.Count - 1,
                    activeIndex
                        + (
                            segmentProgress > 0.35
                                ? 1
                                : 0))];

            // This offset centres the target. Example: with view width 1000, scale 0.635 and node
            // X 800, targetX = 500 − 508 = −8.
            double targetX =
                (mapView.Width / 2.0)
                    - (cameraTarget.X * scale);

            double targetY =
                (mapView.Height / 2.0)
                    - (cameraTarget.Y * scale);

            // Clamping between (view size − scaled map size) and 0 stops the pan from exposing
            // space beyond any map edge.
            double minimumX =
                mapView.Width
                    - (mapWidth * scale);

            double minimumY =
                mapView.Height
                    - (mapHeight * scale);

            targetX =
                Math.Clamp(
                    targetX,
                    minimumX,
                    0.0);

            targetY =
                Math.Clamp(
                    targetY,
                    minimumY,
                    0.0);

            // Exponential smoothing: each tick closes 1.8% of the remaining gap, so the camera
            // glides and slows near the target. Because the step is per tick, glide speed follows
            // the timer's actual tick rate.
            translateX +=
                (targetX - translateX) * 0.018;

            translateY +=
                (targetY - translateY) * 0.018;

            mapTransform.X = translateX;
            mapTransform.Y = translateY;
        }

        /// <summary>
        /// Uses the same centring and clamping as the tick, but applies them instantly and stores
        /// the result as the current offset.
        /// </summary>
        private void Route__map_position__set(
            RouteNode The_target)
        {
            double targetX =
                (mapView.Width / 2.0)
                    - (The_target.X * scale);

            double targetY =
                (mapView.Height / 2.0)
                    - (The_target.Y * scale);

            double minimumX =
                mapView.Width
                    - (mapWidth * scale);

            double minimumY =
                mapView.Height
                    - (mapHeight * scale);

            translateX =
                Math.Clamp(
                    targetX,
                    minimumX,
                    0.0);

            translateY =
                Math.Clamp(
                    targetY,
                    minimumY,
                    0.0);

            mapTransform.X = translateX;
            mapTransform.Y = translateY;
        }

        /// <summary>
        /// Redraws every known node each tick, with a pulse phase derived from its position so
        /// nearby markers pulse slightly out of step. No lines are drawn and the camera is not
        /// moved.
        /// </summary>
        private void Animation__review_all_places__tick(
            double Seconds)
        {
            routeCanvas.Children.Clear();

            foreach (RouteNode node in allNodes)
            {
                routeCanvas.Children.Add(
                    Animation__node__create(
                        node,
                        true,
                        Seconds
                            + (node.X * 0.007)
                            + (node.Y * 0.003)));

                routeCanvas.Children.Add(
                    Animation__review_node_name__create(
                        node));
            }
        }

        /// <summary>
        /// Plain name label for review mode, placed right of and above the marker.
        /// </summary>
        private FrameworkElement
            Animation__review_node_name__create(
                RouteNode The_node)
        {
            TextBlock textBlock =
                new TextBlock
                {
                    Text = The_node.Name,
                    Foreground =
                        new SolidColorBrush(
                            Color.FromArgb(
                                210,
                                185,
                                243,
                                255)),
                    FontSize = 11.0,
                    FontFamily = new FontFamily("Segoe UI"),
                    FontWeight = FontWeights.SemiBold,
                };

            textBlock.IsHitTestVisible = false;

            textBlock.Effect =
                new DropShadowEffect
                {
                    Color =
                        Color.FromRgb(
                            0,
                            0,
                            0),
                    BlurRadius = 8.0,
                    ShadowDepth = 0.0,
                    Opacity = 0.95,
                };

            // Measuring first fills DesiredSize, which the clamps below need to keep the whole
            // label inside the map with a 2-unit margin.
            textBlock.Measure(
                new Size(
                    double.PositiveInfinity,
                    double.PositiveInfinity));

            Canvas.SetLeft(
                textBlock,
                Math.Clamp(
                    The_node.X + 10.0,
                    2.0,
                    mapWidth
                        - textBlock.DesiredSize.Width
                        - 2.0));

            Canvas.SetTop(
                textBlock,
                Math.Clamp(
                    The_node.Y - 16.0,
                    2.0,
                    mapHeight
                        - textBlock.DesiredSize.Height
                        - 2.0));

            return textBlock;
        }

        /// <summary>
        /// Rebuilds the canvas from nothing each tick. Children are added as markers, finished
        /// lines, the growing line, then labels; later children draw on top, so lines cover markers
        /// and labels cover both.
        /// </summary>
        private void Animation__route__redraw(
            int Active_index,
            double Segment_progress,
            double Seconds)
        {
            routeCanvas.Children.Clear();

            // Nodes up to and including the active one are shown. The next node appears only when
            // its leg becomes active, after the line to it has fully drawn.
            int visibleNodeCount =
                Active_index + 1;

            for (
                int index = 0;
                index < visibleNodeCount && index < route.Count;
                index++)
            {
                // The 0.42 s offset per index staggers the pulse phase between successive markers.
                var node =
                    Animation__node__create(
                        route[index],
                        true,
                        Seconds + (index * 0.42));

                node.Opacity = 1.0;

                routeCanvas.Children.Add(node);
            }

            // Legs before the active one are complete and drawn at full length.
            for (int index = 0; index < Active_index; index++)
            {
                routeCanvas.Children.Add(
                    Animation__line__create(
                        route[index],
                        route[index + 1],
                        1.0));
            }

            // Zero progress covers both the 0.5 s pause after reaching a node and the final hold,
            // so no zero-length line is added.
            if (Segment_progress > 0.0
                && Active_index < route.Count - 1)
            {
                routeCanvas.Children.Add(
                    Animation__line__create(
                        route[Active_index],
                        route[Active_index + 1],
                        Segment_progress));
            }

            for (
                int index = 0;
                index < visibleNodeCount && index < route.Count;
                index++)
            {
                routeCanvas.Children.Add(
                    Animation__node_name__create(
                        route[index],
                        Seconds));
            }
        }

        /// <summary>
        /// Builds a 40×40 marker centred on the node: a faint glow disc with a small white-edged
        /// core. When animated, the scale oscillates between 0.84 and 1.16 about the grid centre
        /// (20, 20), so the marker pulses in place.
        /// </summary>
        private FrameworkElement Animation__node__create(
            RouteNode The_node,
            bool Flag_animated,
            double Seconds)
        {
            double x = The_node.X;
            double y = The_node.Y;

            double scaleValue =
                Flag_animated
                    ? 1.0
                        + (Math.Sin(Seconds * 8.0) * 0.16)
                    : 1.0;

            var grid =
                new Grid
                {
                    Width = 40,
                    Height = 40,
                    IsHitTestVisible = false,
                    RenderTransform =
                        new ScaleTransform(
                            scaleValue,
                            scaleValue,
                            20,
                            20),
                };

            // Offsetting by half the size puts the grid centre on the node's coordinates.
            Canvas.SetLeft(grid, x - 20);
            Canvas.SetTop(grid, y - 20);

            var glow =
                new Ellipse
                {
                    Width = 40,
                    Height = 40,
                    Fill = Node_blue_brush,
                    Opacity = 0.34,
                };

            var core =
                new Ellipse
                {
                    Width = 10,
                    Height = 10,
                    Fill = Node_blue_brush,
                    Stroke = Brushes.White,
                    StrokeThickness = 1,
                    HorizontalAlignment =
                        HorizontalAlignment.Center,
                    VerticalAlignment =
                        VerticalAlignment.Center,
                    Opacity = 1.0,
                };

            grid.Children.Add(glow);
            grid.Children.Add(core);

            return grid;
        }

        /// <summary>
        /// Builds the boxed name label; a rendezvous node also gets a red Rendezvous badge stacked
        /// above its name.
        /// </summary>
        private FrameworkElement
            Animation__node_name__create(
                RouteNode The_node,
                double Seconds)
        {
            FrameworkElement content =
                Animation__node_name_border__create(
                    Animation__node_name_text__create(
                        The_node.Name,
                        18.0,
                        Color.FromRgb(
                            185,
                            243,
                            255)),
                    new SolidColorBrush(
                        Color.FromArgb(
                            178,
                            3,
                            12,
                            26)),
                    new SolidColorBrush(
                        Color.FromArgb(
                            210,
                            73,
                            217,
                            255)));

            FrameworkElement stackedContent = content;

            if (The_node.Flag__rendezvous)
            {
                // Pulses the badge's background alpha. Sin runs from −1 to 1, so the value runs
                // from 120 to 216 and stays within byte range.
                byte glowAlpha =
                    (byte)(
                        120.0
                            + (
                                (Math.Sin(Seconds * 8.0) + 1.0)
                                    * 48.0));

                FrameworkElement rendezvousContent =
                    Animation__node_name_border__create(
                        Animation__node_name_text__create(
                            "Rendezvous",
                            14.0,
                            Color.FromRgb(
                                255,
                                230,
                                235)),
                        new SolidColorBrush(
                            Color.FromArgb(
                                glowAlpha,
                                165,
                                12,
                                30)),
                        new SolidColorBrush(
                            Color.FromArgb(
                                0xEB,
                                255,
                                0x52,
                                0x68)));

                var rendezvousStack =
                    new StackPanel();

                rendezvousStack.Children.Add(
                    rendezvousContent);

                rendezvousStack.Children.Add(
                    content);

                stackedContent = rendezvousStack;
            }

            // The measured size lets the clamps below keep the label, or the whole stack, inside
            // the map with an 8-unit margin.
            stackedContent.Measure(
                new Size(
                    double.PositiveInfinity,
                    double.PositiveInfinity));

            Canvas.SetLeft(
                stackedContent,
                Math.Clamp(
                    The_node.X + 16.0,
                    8.0,
                    mapWidth
                        - stackedContent.DesiredSize.Width
                        - 8.0));

            // Raises the label 36 units above the node, plus 26 more for a rendezvous stack so the
            // extra badge does not drop onto the marker.
            Canvas.SetTop(
                stackedContent,
                Math.Clamp(
                    The_node.Y
                        - 36.0
                        - (The_node.Flag__rendezvous ? 26.0 : 0.0),
                    8.0,
                    mapHeight
                        - stackedContent.DesiredSize.Height
                        - 8.0));

            return stackedContent;
        }

        /// <summary>
        /// Shared frame for both label boxes; the 3-unit bottom margin separates the badge from the
        /// name when they are stacked.
        /// </summary>
        private static Border
            Animation__node_name_border__create(
                FrameworkElement Content,
                Brush Background,
                Brush Border_brush)
        {
            return
                new Border
                {
                    Background = Background,
                    BorderBrush = Border_brush,
                    BorderThickness = new Thickness(1),
                    Child = Content,
                    Padding = new Thickness(8, 3, 8, 4),
                    Margin = new Thickness(0, 0, 0, 3),
                    IsHitTestVisible = false,
                };
        }

        /// <summary>
        /// Centred, semi-bold text with a cyan glow. Centring matters when the badge and the name
        /// differ in width inside the stack.
        /// </summary>
        private static TextBlock
            Animation__node_name_text__create(
                string Text,
                double Font_size,
                Color Foreground_color)
        {
            return
                new TextBlock
                {
                    Text = Text,
                    Foreground =
                        new SolidColorBrush(
                            Foreground_color),
                    FontSize = Font_size,
                    FontWeight = FontWeights.SemiBold,
                    FontFamily = new FontFamily("Segoe UI"),
                    HorizontalAlignment =
                        HorizontalAlignment.Center,
                    Effect =
                        new DropShadowEffect
                        {
                            Color =
                                Color.FromRgb(
                                    73,
                                    217,
                                    255),
                            BlurRadius = 12.0,
                            ShadowDepth = 0.0,
                            Opacity = 0.8,
                        },
                };
        }

        /// <summary>
        /// Draws a line from From toward To, cut at the given fraction. Example: Progress 0.25 from
        /// (100, 200) to (500, 600) ends at (200, 300). Progress is clamped to 0..1, so the line
        /// never overshoots or reverses.
        /// </summary>
        private Shape Animation__line__create(
            RouteNode From,
            RouteNode To,
            double Progress)
        {
            double fromX = From.X;
            double fromY = From.Y;
            double toX = To.X;
            double toY = To.Y;

            return
                new Line
                {
                    X1 = fromX,
                    Y1 = fromY,
                    X2 =
                        fromX
                            + (
                                (toX - fromX)
                                    * Math.Clamp(
                                        Progress,
                                        0.0,
                                        1.0)),
                    Y2 =
                        fromY
                            + (
                                (toY - fromY)
                                    * Math.Clamp(
                                        Progress,
                                        0.0,
                                        1.0)),
                    Stroke =
                        new SolidColorBrush(
                            Color.FromRgb(
                                67,
                                164,
                                255)),
                    StrokeThickness = 2.4,
                    StrokeStartLineCap =
                        PenLineCap.Round,
                    StrokeEndLineCap =
                        PenLineCap.Round,
                    Opacity = 0.82,
                    Effect =
                        new BlurEffect
                        {
                            Radius = 0.4,
                        },
                    IsHitTestVisible = false,
                };
        }
    }
}
