/*
 * Draws a small line graph of recent non-negative samples, scaled against a fixed Ceiling rather
 * than the data's own range. Add sanitizes and queues a value and then requests a redraw. OnRender
 * rebuilds the whole polyline from the queue each time it runs.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace ZenraTix.Desktop
{
    internal sealed class Sparkline : FrameworkElement
    {
        /// <summary>
        /// Holds at most 72 values, oldest first. Add drops values from the front once the count
        /// passes 72.
        /// </summary>
        private readonly Queue<double> samples = new Queue<double>();
        public Color LineColor { get; set; }
        public double Ceiling { get; set; }

        public Sparkline()
        {
            LineColor = Color.FromRgb(139, 255, 206);
            Ceiling = 2.0;
            SnapsToDevicePixels = true;
        }

        public void Add(double value)
        {
            // NaN, infinities and negatives all become 0, so the line never drops below the bottom
            // inset.
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                value = 0;
            }
            samples.Enqueue(Math.Max(0, value));
            while (samples.Count > 72)
            {
                samples.Dequeue();
            }
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext context)
        {
            base.OnRender(context);
            double width = ActualWidth;
            double height = ActualHeight;
            if (width <= 0 || height <= 0)
            {
                return;
            }

            context.DrawLine(
                new Pen(new SolidColorBrush(Color.FromRgb(37, 46, 59)), 1),
                new Point(0, height - 0.5),
                new Point(width, height - 0.5));

            if (samples.Count < 2)
            {
                return;
            }

            double[] values = samples.ToArray();
            var geometry = new StreamGeometry();
            using (StreamGeometryContext streamContext = geometry.Open())
            {
                for (int i = 0; i < values.Length; i++)
                {
                    double x = i * width / Math.Max(1, values.Length - 1);
                    // Each value is divided by Ceiling, capped at 1, and mapped into the height
                    // with a 2-pixel inset at top and bottom. Example: with height 40 and Ceiling
                    // 2, a value of 1 gives y = 40 - 0.5 * 36 - 2 = 20, and a value of 5 caps at y
                    // = 2. Max(0.001, Ceiling) keeps a zero Ceiling from dividing by zero.
                    double y = height - Math.Min(1.0, values[i] / Math.Max(0.001, Ceiling)) * (height - 4.0) - 2.0;
                    if (i == 0)
                    {
                        streamContext.BeginFigure(new Point(x, y), false, false);
                    }
                    else
                    {
                        streamContext.LineTo(new Point(x, y), true, false);
                    }
                }
            }
            geometry.Freeze();

            var pen = new Pen(new SolidColorBrush(LineColor), 1.5);
            pen.Freeze();
            context.DrawGeometry(null, pen, geometry);
        }
    }
}
