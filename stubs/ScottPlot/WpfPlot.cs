// Stand-in for the old ScottPlot WPF control (assembly ScottPlot), which no package registry here
// serves: the registry has only a later, different API. A renderer is not rebuilt here: the plot
// keeps what it is given (its plottables and axis limits), so the program's own reads of them are
// right, and draws nothing. Its transparent background is hit-tested, so the program's mouse
// handlers on it run.
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Controls;

namespace ScottPlot
{
    public class WpfPlot : UserControl
    {
        public Plot plt = new Plot();

        public WpfPlot()
        {
            Background = System.Windows.Media.Brushes.Transparent;
        }

        /// <summary>
        /// Draws nothing.
        /// </summary>
        public void Render(bool skipIfBusy = false, bool lowQuality = false)
        {
        }
    }

    public enum TextAlignment { middleCenter }

    public class Plottable
    {
        public int pointCount;
    }

    public class PlottableScatter : Plottable
    {
        public double[] xs;
        public double[] ys;
    }

    /// <summary>
    /// Keeps the plottables and axis limits; labels, styles, grid and ticks are taken and not drawn.
    /// </summary>
    public class Plot
    {
        private readonly List<Plottable> plottables = new List<Plottable>();
        private readonly double[] limits = { -10, 10, -10, 10 };

        public void Title(string title)
        {
        }

        public void XLabel(string label, bool bold = false)
        {
        }

        public void YLabel(string label, bool bold = false)
        {
        }

        public void AntiAlias(bool figure = true, bool data = false, bool legend = false)
        {
        }

        public void Benchmark(bool show = true)
        {
        }

        public void Style(Color? figureBackground = null, Color? dataBackground = null, Color? grid = null,
            Color? ticks = null, Color? axisLabels = null, Color? title = null)
        {
        }

        public void Ticks(bool? drawTicks = null, params object[] otherOptions)
        {
        }

        public void Grid(bool? enable = null, Color? color = null, double? xSpacing = null, double? ySpacing = null)
        {
        }

        /// <summary>
        /// Sets the limits given and returns all four: x1, x2, y1, y2.
        /// </summary>
        public double[] Axis(double? x1 = null, double? x2 = null, double? y1 = null, double? y2 = null)
        {
            double?[] given = { x1, x2, y1, y2 };
            for (int i = 0; i < limits.Length; i++)
                limits[i] = given[i] ?? limits[i];
            return (double[])limits.Clone();
        }

        public void Clear()
        {
            plottables.Clear();
        }

        public List<Plottable> GetPlottables()
        {
            return plottables;
        }

        public PlottableScatter PlotScatter(double[] xs, double[] ys, Color? color = null, double lineWidth = 1, double markerSize = 5)
        {
            PlottableScatter scatter = new PlottableScatter { xs = xs, ys = ys, pointCount = xs.Length };
            plottables.Add(scatter);
            return scatter;
        }

        public void PlotVSpan(double x1, double x2, Color? color = null, double alpha = 1)
        {
            plottables.Add(new Plottable { pointCount = 2 });
        }

        public void PlotText(string text, double x, double y, Color? color = null, string fontName = null,
            double fontSize = 12, TextAlignment alignment = TextAlignment.middleCenter)
        {
            plottables.Add(new Plottable { pointCount = 1 });
        }
    }
}
