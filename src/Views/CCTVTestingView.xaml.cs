/*
 * Lets the user draw one polygon region on a canvas laid over the video view and hand it to the
 * image recognition engine. Each left click adds a vertex, and a right click closes the shape once
 * there are at least three. Every vertex is kept twice, in two index-aligned lists. One holds it
 * as integer coordinates in a 640x480 frame space, and that list is what OnSave sends. The other
 * holds it as canvas-space points, which are used only for drawing. The closed flag blocks further
 * clicks until OnClear empties both lists and the canvas.
 */
using PelteVo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for CCTVTestingView.xaml
    /// </summary>
    public partial class CCTVTestingView : UserControl
    {
        public LibVLCSharp.WPF.VideoView VlcPlayer { get { return this.vlcPlayer; } }

        /// <summary>
        /// Each entry is an [x, y] pair in 640x480 frame coordinates, in click order.
        /// </summary>
        private List<List<int>> boundries = new List<List<int>>();
        /// <summary>
        /// Canvas-space positions of the same vertices, snapped to the centre of their frame pixel;
        /// used for markers, edges and the fill.
        /// </summary>
        private List<Point> boundry_points = new List<Point>();
        /// <summary>
        /// Once true, both mouse handlers ignore clicks until OnClear resets it.
        /// </summary>
        private bool _boundryClosed = false;
        public CCTVTestingView()
        {
            InitializeComponent();

            this.FontFamily = new System.Windows.Media.FontFamily(new System.Uri("pack://application:,,,/OBLAREX;component"), ("./Fonts/#" + Properties.Settings.Default.FontFamily));
        }
        private void BoundryCanvas_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_boundryClosed) return;

            // Left click: Add a marker at the clicked position
            int orgW = 640, orgH = 480;
            double canvW = this.BoundryCanvas.ActualWidth, canvH = this.BoundryCanvas.ActualHeight;
            // Example: a 1280x960 canvas gives a scale of 0.5 on both axes, so a click at (101.7,
            // 51.2) truncates to frame pixel (50, 25).
            double scaleW = orgW / canvW, scaleH = orgH / canvH;

            var position = e.GetPosition(BoundryCanvas);
            int adjustedX = (int)(position.X * scaleW);
            int adjustedY = (int)(position.Y * scaleH);

            boundries.Add(new List<int> { adjustedX, adjustedY });

            // Mapping back adds half a pixel, so (50, 25) at scale 0.5 becomes canvas point (101,
            // 51), the centre of that frame pixel.
            double origX = (adjustedX + 0.5) / scaleW;
            double origY = (adjustedY + 0.5) / scaleH;

            boundry_points.Add(new Point(origX, origY));

            Ellipse point = new Ellipse
            {
                Fill = new SolidColorBrush(Color.FromArgb(0xFF, 0x00, 0xFF, 0x00)),
                Width = 4,
                Height = 4
            };

            // Position the marker at the clicked location
            Canvas.SetLeft(point, origX - 2);
            // The offset of 2 centres the 4x4 marker on the point.
            Canvas.SetTop(point, origY - 2);

            // Add the marker to the canvas
            BoundryCanvas.Children.Add(point);

            // From the second point on, draw an edge from the new point back to the previous one.
            if (boundry_points.Count > 1)
            {
                Line line = new Line()
                {
                    Stroke = new SolidColorBrush(Color.FromArgb(0xFF, 0x00, 0xFF, 0x00)),
                    StrokeThickness = 2,
                    X1 = origX,
                    Y1 = origY,
                    X2 = boundry_points[boundry_points.Count - 2].X,
                    Y2 = boundry_points[boundry_points.Count - 2].Y
                };
                BoundryCanvas.Children.Add(line);
            }
        }

        private void BoundryCanvas_MouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_boundryClosed) return;
            // A region needs at least three vertices, so with fewer points a right click does
            // nothing.
            if (boundry_points.Count < 3) return;

            // Right click: Close the boundary and draw the line to connect first to last point
            Line line = new Line()
            {
                Stroke = new SolidColorBrush(Color.FromArgb(0xFF, 0x00, 0xFF, 0x00)),
                StrokeThickness = 2,
                X1 = boundry_points[boundry_points.Count - 1].X,
                Y1 = boundry_points[boundry_points.Count - 1].Y,
                X2 = boundry_points[0].X,
                Y2 = boundry_points[0].Y
            };

            // The fill uses alpha 0x64, so the video stays visible under the shaded area.
            Polygon polygon = new Polygon()
            {
                Fill = new SolidColorBrush(Color.FromArgb(0x64, 0x00, 0xFF, 0x00)),
                Points = new PointCollection(boundry_points)
            };
            BoundryCanvas.Children.Add(line);
            BoundryCanvas.Children.Add(polygon);

            _boundryClosed = true;
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // Sends whatever vertices are recorded, whether or not the shape was closed; with no
            // engine instance nothing happens.
            ImageRecognitionEngine.Instance?.SetBoundaries(ConvertTo2DArray(boundries), true);
        }

        private void OnClear(object sender, RoutedEventArgs e)
        {
            boundries.Clear();
            boundry_points.Clear();
            // Removes every marker, edge and fill polygon at once.
            BoundryCanvas.Children.Clear();
            _boundryClosed = false;
        }

        private static int[][] ConvertTo2DArray(List<List<int>> polygon)
        {
            // Each inner [x, y] list becomes a two-element row of the jagged array.
            return polygon.Select(row => row.ToArray()).ToArray();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        private void StackPanel_IsStylusDirectlyOverChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }
    }
}
