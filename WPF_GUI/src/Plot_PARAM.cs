/*
 * Draws a timing diagram of two alternating pulse trains, one for each MOSFET, on a ScottPlot
 * chart. The pulse widths and dead times come from shared register values. The constructor
 * subscribes RefreshGraph to PropertyChanged on the listed registers and to mouse movement over
 * the plot. RefreshGraph hides the chart while it is smaller than the minimum size and otherwise
 * limits redraws to the refresh rate. DrawRefresh reads registers 2, 3, 4, 48, 49 and 50 and the
 * device's metering voltages. It rebuilds every plottable from the rectangle templates prepared in
 * InitGraph, offsetting them for each repeat along the visible x range.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ScottPlot;

namespace WPF_GUI
{
    public class Plot_PARAM
    {
        public static readonly byte MAX_REGISTER = 128;

        private Color lineColor;
        private int _graphMinWidth;
        private int _graphMinHeight;
        private double _refreshRate;
        private Dispatcher _dispatcher;
     
        private double[][] rectangle1;
        private double[][] rectangle2;
        private readonly double REFRESH_RATE_Mill;
        private long _lastTime2;
        private bool isRunning;
        public Plot P { get; private set; }

        public List<double> _averageValues { get; set; }
        public List<double> Xs { get; set; }
        public ObservableCollection<Register> Registers { get; private set; }

       public Plot_PARAM(ScottPlot.WpfPlot Plot,int[] RegisterListener, int refresh, int minW,int minH)
        {
            P = new Plot(Plot);
            P.WpfPlot.Visibility = Visibility.Hidden;
            Xs = new List<double>();
            _averageValues = new List<double>();
            InitGraph();
            Registers = Program.GetRegisters();
            _refreshRate = refresh;
            _dispatcher = MainWindow.dispatcher;
            _graphMinWidth = minW;
            _graphMinHeight = minH;
            REFRESH_RATE_Mill = refresh;
            P.WpfPlot.MouseMove += MouseEventHandler;
            // Each entry is an index into the shared register collection; any change to those
            // registers requests a redraw.
            for (int i = 0; i < RegisterListener.Length; i++) {
               
                Registers[RegisterListener[i]].PropertyChanged += this.RefreshGraph;
            }
            
        }

    

        private void InitGraph()
        {
            P.WpfPlot.plt.Title("Parameter Effects");
            P.WpfPlot.plt.YLabel("");
            P.WpfPlot.plt.XLabel("");
            System.Drawing.Color figureBgColor = System.Drawing.ColorTranslator.FromHtml("#FFFFFF");
            System.Drawing.Color dataBgColor = System.Drawing.ColorTranslator.FromHtml("#FFFFFF");
            System.Drawing.Color tickColor = System.Drawing.ColorTranslator.FromHtml("#BCB0B1");

            System.Drawing.Color yLabelColor = System.Drawing.ColorTranslator.FromHtml("#644F54");
            System.Drawing.Color xLabelColor = System.Drawing.ColorTranslator.FromHtml("#644F54");
            System.Drawing.Color titleColor = System.Drawing.ColorTranslator.FromHtml("#644F54");
            lineColor = System.Drawing.ColorTranslator.FromHtml("#644F54");

            P.WpfPlot.plt.AntiAlias(true);
            P.WpfPlot.plt.Benchmark();
            P.WpfPlot.plt.Style(figureBgColor, dataBgColor, tickColor, yLabelColor, xLabelColor, titleColor);
            P.WpfPlot.plt.Ticks(drawTicks:false);
            // Initial view spans x from -1 to 20 and y from 0 to 100. The pulse heights and label
            // positions below are placed within this y range.
            P.WpfPlot.plt.Axis(-1,20,0,100);
            P.WpfPlot.plt.XLabel("Time in µs");

            // Row 0 holds x coordinates and row 1 holds y coordinates of the lower pulse outline
            // (height 0 to 30). Row 2 is copied but never plotted. DrawRefresh overwrites the two
            // right-hand x values to set the pulse width.
            rectangle1 = new double[3][];
            rectangle1[0] = new double[4];
            rectangle1[0][0] = 0;
            rectangle1[0][1] = 0;
            rectangle1[0][2] = 50;
            rectangle1[0][3] = 50;
            rectangle1[1] = new double[4];
            rectangle1[1][0] = 0;
            rectangle1[1][1] = 30;
            rectangle1[1][2] = 30;
            rectangle1[1][3] = 0;
            rectangle1[2] = new double[2];
            rectangle1[2][0] = 0;
            rectangle1[2][1] = 0;

            // Upper pulse outline with y running from 50 to 80. Its x values are later shifted
            // right by center.
            rectangle2 = new double[3][];
            rectangle2[0] = new double[4];
            rectangle2[0][0] = 0;
            rectangle2[0][1] = 0;
            rectangle2[0][2] = 50;
            rectangle2[0][3] = 50;
            rectangle2[1] = new double[4];
            rectangle2[1][0] = 50;
            rectangle2[1][1] = 80;
            rectangle2[1][2] = 80;
            rectangle2[1][3] = 50;
            rectangle2[2] = new double[2];
            rectangle2[2][0] = 0;
            rectangle2[2][1] = 0;
        }
        

        private void MouseEventHandler(object sender, System.Windows.Input.MouseEventArgs e)
        {
            RefreshGraph(null, null);
        }

        private void RefreshGraph(object sender, PropertyChangedEventArgs e)
        {
            // Below the minimum size the chart is hidden and nothing is drawn.
            if (P.WpfPlot.RenderSize.Width < _graphMinWidth || P.WpfPlot.RenderSize.Height < _graphMinHeight)
            {
                P.WpfPlot.Visibility = Visibility.Hidden;
                return;
            }
            P.WpfPlot.Visibility = Visibility.Visible;
            // Compares elapsed milliseconds with 1000 divided by the refresh rate; at a rate of 20
            // a redraw needs at least 50 ms since the previous one.
            if ((Stopwatch.GetTimestamp() - _lastTime2) / (Stopwatch.Frequency / 1000) >= (int)(1000d * (1d / REFRESH_RATE_Mill)))
            {
                _lastTime2 = Stopwatch.GetTimestamp();
                DrawRefresh();
            }
        }

        public void DrawRefresh()
        {
            P.WpfPlot.plt.Clear();
            P.WpfPlot.plt.GetPlottables().Clear();
    
            double dt = 0;
            double lt = 0;
            double center = 5;

            // Register 48 selects which register pair gives the dead times. Any value other than
            // the two handled here leaves both dead times at 0 and center at 5.
            if (Registers[48].Value == 0x0101)
            {
                // Register counts are scaled by 16/1000; a value of 125 gives 125 * 16 / 1000 =
                // 2.0.
                dt = ((Registers[3].Value) * 16) / 1000.0;
                lt = ((Registers[2].Value) * 16) / 1000.0;
                // Center is where the lower pulse ends within a period of 10. With metering_vo 5
                // and metering_vin 12, 10 * 5 / 12 = 4.17, so center = 5.83. The 9.9 cap keeps
                // center at 0.1 or more.
                center = 10-Math.Min((10*(Program.Device.Meter.metering_vo)/(Program.Device.Meter.metering_vin)),9.9);
            }else if (Registers[48].Value == 0x8080)
            {
                dt = ((Registers[50].Value) * 16) / 1000.0;
                lt = ((Registers[49].Value) * 16) / 1000.0;

                // Uses the difference between metering_vin and metering_vo, floored at 0, in place
                // of metering_vo.
                center = 10 - Math.Min((10 * (Math.Max(Program.Device.Meter.metering_vin - Program.Device.Meter.metering_vo, 0)) / (Program.Device.Meter.metering_vin)), 9.9);

                
            }
            // A NaN center, for example from 0/0 metering values, or bit 0 set in register 4,
            // falls back to the midpoint 5.
            if (double.IsNaN(center) || ((Registers[4].Value & 0x1) == 0x1))
            {
                center = 5;
            }
            
            

            // The lower pulse ends dt before center, and the upper pulse ends lt before the end of
            // the period.
            rectangle1[0][2] = (center) - (dt);
            rectangle1[0][3] = (center) - (dt);
        
            rectangle2[0][2] = 10 - (center) - (lt);
            rectangle2[0][3] = 10 - (center) - (lt);
          
            double period = 10 + dt + lt;
            // Integer division on the left axis limit picks a start aligned to double periods.
            // With the initial left limit of -1 the quotient is 0, so start = -lt, the adjustment
            // is skipped, and the clamp below makes start 0.
            double start = ((int)P.WpfPlot.plt.Axis()[0] / (int)Math.Max(period * 2, 1)) * (period * 2) - (lt);

            if (start != -lt)
            {
                start = start - (((lt + dt) * (start / (period * 2))));
            }
            start = Math.Max(0, start);

            // Repeats both pulses every 10 units until the right axis limit; only the x row (j ==
            // 0) is shifted, and the upper pulse is shifted further by center.
            for (double i = start; i < P.WpfPlot.plt.Axis()[1]; i += 10)
            {
                double[][] x1 = new double[rectangle1.Length][];
                double[][] x2 = new double[rectangle2.Length][];
                for (int j = 0; j < x1.Length; j++)
                {
                    x1[j] = new double[rectangle1[j].Length];
                    x2[j] = new double[rectangle2[j].Length];
                    for (int k = 0; k < x1[j].Length; k++)
                    {
                        if (j == 0)
                        {
                            x1[j][k] = rectangle1[j][k] + i;
                            x2[j][k] = rectangle2[j][k] + i+ (center);
                        }
                        else
                        {
                            x1[j][k] = rectangle1[j][k];
                            x2[j][k] = rectangle2[j][k];
                        }

                    }
                }
                P.WpfPlot.plt.PlotScatter(x1[0], x1[1], Color.Black);
                P.WpfPlot.plt.PlotScatter(x2[0], x2[1], Color.Black);
            }
            // Labels and shaded dead-time spans are drawn only while the left edge of the view is
            // near the first period. With dt 2, center 5.83 and lt 1 the threshold is 2 + 17.5 +
            // 0.75 = 20.25.
            if (P.WpfPlot.plt.Axis()[0] < (dt + 3 * (center) + 0.75 * (lt)))
            {
                Color textcolor = ColorTranslator.FromHtml("#000000");
                P.WpfPlot.plt.PlotVSpan((center) - dt, (center), ColorTranslator.FromHtml("#E8E4E5"), 0.5);
                P.WpfPlot.plt.PlotText("On Deadtime: " + dt, (center) - (dt / 2), 44, textcolor, "Segoe UI", 12, alignment:ScottPlot.TextAlignment.middleCenter);
                // The second span runs from 10 - lt to 10, the off dead time at the end of the
                // first period.
                P.WpfPlot.plt.PlotVSpan((center) + ((10) - (center)-(lt)), (center) + ((10) - (center)), ColorTranslator.FromHtml("#E8E4E5"), 0.5);
                P.WpfPlot.plt.PlotText("Off Deadtime: " + lt, (center) + ((10) - (center) - (lt / 2)), 35, textcolor, "Segoe UI", 12, alignment: ScottPlot.TextAlignment.middleCenter);

                P.WpfPlot.plt.PlotText("Lowside MOSFET",((center) - (dt)) / 2, 10, textcolor, "Segoe UI", 12, alignment: ScottPlot.TextAlignment.middleCenter);
                P.WpfPlot.plt.PlotText("Highside MOSFET", (center) + ((10) - (center) - (lt)) / 2, 60, textcolor, "Segoe UI", 12, alignment: ScottPlot.TextAlignment.middleCenter);
            }
            // Plottables were cleared at the start, so this render shows only what this call
            // added.
            P.WpfPlot.Render();

        }
    }
}
