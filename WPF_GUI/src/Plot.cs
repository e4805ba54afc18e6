using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ScottPlot;

namespace WPF_GUI
{
    public class Plot
    {
        private ScottPlot.WpfPlot wpfPlot;
        public ScottPlot.WpfPlot WpfPlot
        {
            get => wpfPlot;
            private set => wpfPlot = value;
        }
        public Plot(ScottPlot.WpfPlot Plot)
        {
            WpfPlot = Plot;
        }
    }
    /*Klasse speziel für die Anzeige der Ausgangsspannung*/
    public class Plot_VOUT
    {
        public static readonly byte MAX_REGISTER = 128; /*128 Register*/

        /*Variablen der einzelnen Instanzen können nur zur Lebenszeit angepasst werden*/
        public WpfPlot p;                  /*Referenz zum eigentlichen diagramm*/
        private bool _startup;             /*gibt an wann der aktuelle graph gestartet wurde*/
        private System.Drawing.Color lineColor;

        public int _graphMinWidth;         /*Graph wird erst angeszeigt wenn er diese hbreite * höhe Threshold überschritten hat*/
        public int _graphMinHeight;        /*Graph wird erst angeszeigt wenn er diese hbreite * höhe Threshold überschritten hat*/

        /// <summary>
        /// Number of points drawn and the trim threshold: a list is cut back once it holds more
        /// than twice this many points.
        /// </summary>
        private uint _dataSize = 500;      /*pro refreshzeiteinheit werde _dataSize aufaddiert*/

        private long _startTime;           /*Zeitpunkt Initialisierung*/
        private long _deltaTime;           /*Zeitpunkt für späteren Vergleich*/
        public double _refreshRate;        /*Frequenz, un der der Graph aktualisiert wird, je größe die Zahl desto langsamer die Berechnung und desto mehr Daten eingebaut werden. Maximalwert kommt auf die Compute Power an und sollte am besten schrittweise getestet werden*/
        private long _deltaTimeAquisition;

        public int AQUISITIONS_PER_REFRESH = 2; /*Aquisitions pro Refresh, je höher diese Zahl desto mehr Aquisitions (Zeitpunkte an denen Register gelesen werden)*/
        private int _aquisitions = 0;      /*Anzahl an daten seit dem letzten refresh*/
        private int _pointer;              /*Wird in berechnung verwendet um wievielter eihntrag das gerade ist*/
        private double _sum;               /*Aufsummieren der einzelnen Werte*/

        private System.Windows.Threading.Dispatcher _dispatcher;
        private Boolean isRunning = true;
        public Register reg;

        //For auto refresh
        private Thread t;

        private int[] regs;

        private int previousState = 0;

        private double distance = 0;
        private double _zoom = 1;
        public List<double> _averageValues { get => _averageValues1; set => _averageValues1 = value; }
        public List<double> _averageValuesBoost { get => _averageValuesBoost1; set => _averageValuesBoost1 = value; }
        public List<double> Xs { get => Xs1; set => Xs1 = value; }
        public List<double> XsBoost { get => XsBoost1; set => XsBoost1 = value; }
        public System.Collections.ObjectModel.ObservableCollection<Register> Registers { get => Registers1; private set => Registers1 = value; }

        private List<double> _averageValues1;
        private List<double> _averageValuesBoost1;
        private List<double> Xs1;
        private List<double> XsBoost1;
        private System.Collections.ObjectModel.ObservableCollection<Register> Registers1;

        private bool isDown;
        private uint errorCounter;


        /// <summary>
        /// Starts the refresh thread and subscribes to register changes. regs[0] is sampled when
        /// register 48 equals 0x101, and regs[1] when it equals 32896, so both entries must exist.
        /// </summary>
        public Plot_VOUT(WpfPlot Plot, int[] regs, int refresh, int AQU_PER_REFRESH, int minW, int minH)
        {
            errorCounter = 0;
            p = Plot;
            this.regs = regs;
            Xs = new List<double>();
            _averageValues = new List<double>();
            XsBoost = new List<double>();
            _averageValuesBoost = new List<double>();
            _refreshRate = refresh;
            InitGraph();
            _startup = true;
            _dispatcher = MainWindow.dispatcher;
            AQUISITIONS_PER_REFRESH = AQU_PER_REFRESH;
            _graphMinWidth = minW;
            _graphMinHeight = minH;
            isDown = false;

            p.MouseWheel += MouseWheelEventHandler;

            //refresher
            t = new Thread(new ThreadStart(RefreshGraph));
            t.Start();

            for (int i = 0; i < regs.Length; i++)
            {
                Program.Window.Registers[regs[i]].PropertyChanged += Register_OnChange;
            }
        }
        //Event Handler für Mausbewegungen
        public void MouseWheelEventHandler(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // A wheel notch of 120 gives a factor of 1.12. Positive delta multiplies _zoom and
            // negative delta divides it, and _zoom stays between 1 and 50.
            double deltaY = e.Delta / 1000.0;
            if (deltaY < 0.0) _zoom = Math.Max(_zoom / (1.0 + Math.Abs(deltaY)), 1);
            else if (deltaY > 0.0) _zoom = Math.Min(_zoom * (1.0 + deltaY), 50);
        }
        public void MouseDownEventHandler(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            isDown = true;
        }
        public void MouseUpEventHandler(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            isDown = false;
        }
        private void InitGraph()
        {
            System.Drawing.Color windowColor = System.Drawing.ColorTranslator.FromHtml("#FFFFFF");
            System.Drawing.Color plotColor = System.Drawing.ColorTranslator.FromHtml("#FFFFFF");
            System.Drawing.Color gridColorMajor = System.Drawing.ColorTranslator.FromHtml("#BCB0B1");
            System.Drawing.Color ticksColor = System.Drawing.ColorTranslator.FromHtml("#644F54");
            System.Drawing.Color axisColor = System.Drawing.ColorTranslator.FromHtml("#644F54");
            System.Drawing.Color labelColor = System.Drawing.ColorTranslator.FromHtml("#644F54");

            this.lineColor = System.Drawing.ColorTranslator.FromHtml("#644F54");
            p.plt.Style(windowColor, plotColor, gridColorMajor, ticksColor, axisColor, labelColor);

            p.plt.Title("Output Voltage Metering");
            p.plt.YLabel("Output Voltage [V]", bold: true);
            p.plt.XLabel("Time [s]", bold: true);
            p.plt.AntiAlias(true, false, false);
            p.plt.Grid(true, null, _refreshRate, 0.1);
            p.plt.Ticks(null, null, null, null, null, false, false, false);

            // Stays hidden until RefreshVOUTGraph finds the control large enough and a device
            // present.
            p.Visibility = Visibility.Hidden;

            p.Focusable = true;
            // isDown is set while a mouse button is held on the plot, and RefreshGraph skips
            // redraws during that time.
            p.MouseDown += MouseDownEventHandler;
            p.MouseUp += MouseUpEventHandler;
        }
        private void ChangeTitleText(string text)
        {
            _dispatcher.Invoke(() => { p.plt.Title(text); });
        }
        private void ResetTitleText()
        {
            _dispatcher.Invoke(() => { p.plt.Title("Output Voltage Metering"); });

        }
        /// <summary>
        /// Runs for every property change of the subscribed registers and adds one sample to the
        /// current interval. RefreshGraph averages the interval and then resets _sum and _pointer.
        /// </summary>
        private void Register_OnChange(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (Program.Device != null)
            {
                double value = 0;
                // Register 48 selects the series. 32896 uses regs[1] scaled by MET_VIN_RATIO, and
                // 0x101 uses regs[0] scaled by MET_VO_RATIO; changes on the other register are
                // dropped.
                if (Program.Window.Registers[48].Value == 32896)
                {
                    if (!((Register)sender).Equals(Program.Window.Registers[regs[1]]))
                        return;
                    value = ((Register)sender).Value / Program.Device.Meter.MET_VIN_RATIO;
                }
                else if (Program.Window.Registers[48].Value == 0x101)
                {
                    if (!((Register)sender).Equals(Program.Window.Registers[regs[0]]))
                        return;
                    value = ((Register)sender).Value / Program.Device.Meter.MET_VO_RATIO;
                }
                //Anzeigefenster wird vergrößert falls der Wert außerhalb der angezeigten Grenzen liegt
                if (_startup)
                {
                    _pointer = 0;
                    _sum = 0;
                    p.plt.Axis(0, _averageValues.Count(), Program.Device.MinVoutVoltage, Program.Device.MaxVoutVoltage);
                    _startup = false;
                    _startTime = System.Diagnostics.Stopwatch.GetTimestamp();
                    _deltaTime = _startTime;
                    _deltaTimeAquisition = _startTime;

                }
                _sum += value;
                _pointer++;
            }
            else 
            {
                // Losing the device makes the next sample restart the interval.
                _startup = true;
            }
        }
        /// <summary>
        /// Worker loop. Once per period it closes the interval by appending the average, or a
        /// filler point if no sample arrived. It redraws every AQUISITIONS_PER_REFRESH loops.
        /// </summary>
        private void RefreshGraph()
        {
            long _deltaTime = 0;

            while (isRunning)
            {
                _deltaTime = System.Diagnostics.Stopwatch.GetTimestamp();                                                      /*Time in Ticks*/

                //At the end of each refresh
                if (_pointer >= 1)                                                                                      /*Wenn mindestens ein Datenpunkt im gerade betrachteten Zeitbereich liegt*/
                {
                    // Each mode keeps its own x and y lists, so switching register 48 does not mix
                    // the two histories.
                    if (Program.Window.Registers[48].Value == 0x101)
                    {
                        _averageValues.Add(_sum / _pointer);                                                                /*Durchschnitt der Daten wird berechnet*/
                        // Each x value is the previous one plus the period 1/_refreshRate in
                        // seconds, rounded to three decimals; for example, 10 gives a step of 0.1.
                        // The first point is 0.
                        if (Xs.Count != 0)
                            Xs.Add(Math.Round(Xs.ElementAt(Xs.Count() - 1) + 1 / _refreshRate, 3));                              /*Zeitstempel [ms] falls eine Liste schonmal von der zweiten genutzt wurde*/
                        else
                            Xs.Add(0.0);                                                                                     /*Zeitstempel [ms]*/

                        // With _dataSize 500, reaching 1001 points drops the 500 oldest and leaves
                        // 501. x and y are always appended together, so cutting both by the same
                        // count keeps them paired.
                        if (Xs.Count > _dataSize * 2)                                                                         /*So viel historie wird angezeigt*/
                        {
                            Xs.RemoveRange(0, (int)(Xs.Count - _dataSize - 1));                                                /*Die alten Daten werden wieder gelöscht und darunter sind somit die neuen*/
                            _averageValues.RemoveRange(0, (int)(_averageValues.Count - _dataSize - 1));                        /*Die alten Daten werden wieder gelöscht und darunter sind somit die neuen*/
                        }

                        _pointer = 0;                                                                                       /*Reset des Lese Zeigers*/
                        _sum = 0;                                                                                           /*Resetten der Summe*/
                    }
                    else if (Program.Window.Registers[48].Value == 32896)
                    {
                        _averageValuesBoost.Add(_sum / _pointer);                                                                /*Durchschnitt der Daten wird berechnet*/
                        if (XsBoost.Count != 0)
                            XsBoost.Add(Math.Round(XsBoost.ElementAt(XsBoost.Count() - 1) + 1 / _refreshRate, 3));                              /*Zeitstempel [ms] falls eine Liste schonmal von der zweiten genutzt wurde*/
                        else
                            XsBoost.Add(0.0);                                                                                     /*Zeitstempel [ms]*/

                        if (XsBoost.Count > _dataSize * 2)                                                                         /*So viel historie wird angezeigt*/
                        {
                            XsBoost.RemoveRange(0, (int)(XsBoost.Count - _dataSize - 1));                                                /*Die alten Daten werden wieder gelöscht und darunter sind somit die neuen*/
                            _averageValuesBoost.RemoveRange(0, (int)(_averageValuesBoost.Count - _dataSize - 1));                        /*Die alten Daten werden wieder gelöscht und darunter sind somit die neuen*/
                        }

                        _pointer = 0;                                                                                       /*Reset des Lese Zeigers*/
                        _sum = 0;                                                                                           /*Resetten der Summe*/
                    }

                    // Samples arrived again. The "NO DATA" title set after 10 empty intervals is
                    // cleared, and the counter restarts.
                    if (errorCounter >= 10)
                    {
                        ResetTitleText();
                    }
                    errorCounter = 0;

                }
                else                                                                                                    /*Wenn kein Datenpunkt im Zeitintervall liegt, also ein Comm Error vorlag oder the comm error has been fixed*/
                {
                    // Empty interval. For the first 9, the last value is repeated so short gaps do
                    // not show as drops. From the 10th on, 0 is plotted, and "NO DATA" is set
                    // once, at exactly 10; with a 100 ms period that is about one second. Nothing
                    // is added while the list is empty, because the next x is taken from the last
                    // one.
                    errorCounter++;                                                                                                     /*Errorcounter was increased, to prevent glitches*/
                    if (Program.Window.Registers[48].Value == 0x101)
                    {
                        if (_averageValues.Count() != 0)                                                                    /*Wenn bereits Daten da sind*/
                        {
                            if (errorCounter < 10)                                                                          /*only fills the graph until it has reached the count of 10, for robustness sake*/
                            {
                                _averageValues.Add(_averageValues[_averageValues.Count - 1]);                               /*Wird vorher bekannter Wert dazu genommen*/
                            }
                            else
                            {
                                _averageValues.Add(0);                                                                      /*Wird 0 hinzugefügt wenn vorher noch keine Daten angekommen sind. 0 wird im Grunde erst nach einer sekunde hinzugefügt, da er wieder resettet, sobald der error fixed ist*/
                                if (errorCounter == 10) //log the first error
                                {
                                    ChangeTitleText("NO DATA");
                                }
                            }
                            Xs.Add(Math.Round(Xs.ElementAt(Xs.Count() - 1) + 1 / _refreshRate, 3));                              /*Zeitstempel [ms] falls eine Liste schonmal von der zweiten genutzt wurde*/
                            if (Xs.Count > _dataSize * 2)                                                                         /*So viel historie wird angezeigt*/
                            {
                                Xs.RemoveRange(0, (int)(Xs.Count - _dataSize - 1));                                                /*Die alten Daten werden wieder gelöscht und darunter sind somit die neuen*/
                                _averageValues.RemoveRange(0, (int)(_averageValues.Count - _dataSize - 1));                        /*Die alten Daten werden wieder gelöscht und darunter sind somit die neuen*/
                            }
                        }
                    }
                    else if (Program.Window.Registers[48].Value == 32896)
                    {
                        if (_averageValuesBoost.Count() != 0)                                                                    /*Wenn bereits Daten da sind*/
                        {
                            if (errorCounter < 10)                                                                          /*only fills the graph until it has reached the count of 10, for robustness sake*/
                            {
                                _averageValuesBoost.Add(_averageValuesBoost[_averageValuesBoost.Count - 1]);                               /*Wird vorher bekannter Wert dazu genommen*/
                            }
                            else
                            {
                                _averageValuesBoost.Add(0);                                                                      /*Wird 0 hinzugefügt wenn vorher noch keine Daten angekommen sind. 0 wird im Grunde erst nach einer sekunde hinzugefügt, da er wieder resettet, sobald der error fixed ist*/
                                if (errorCounter == 10) //log the first error
                                {
                                    ChangeTitleText("NO DATA");
                                }
                            }
                            XsBoost.Add(Math.Round(XsBoost.ElementAt(XsBoost.Count() - 1) + 1 / _refreshRate, 3));                              /*Zeitstempel [ms] falls eine Liste schonmal von der zweiten genutzt wurde*/
                            if (XsBoost.Count > _dataSize * 2)                                                                         /*So viel historie wird angezeigt*/
                            {
                                XsBoost.RemoveRange(0, (int)(XsBoost.Count - _dataSize - 1));                                                /*Die alten Daten werden wieder gelöscht und darunter sind somit die neuen*/
                                _averageValuesBoost.RemoveRange(0, (int)(_averageValuesBoost.Count - _dataSize - 1));                        /*Die alten Daten werden wieder gelöscht und darunter sind somit die neuen*/
                            }
                        }
                    }
                }

                // Redraw divisor: with AQUISITIONS_PER_REFRESH 2, the plot redraws every second
                // loop. A value of 0 makes the modulo throw DivideByZeroException.
                _aquisitions++;
                if (_aquisitions % AQUISITIONS_PER_REFRESH == 0)                                                        /*If refresh is true*/
                {
                    if (!isDown)
                    {

                        RefreshVOUTGraph();                                                                             /*Plot refresh (if program is fast enough and dataSize is small enough, visually it should be soomthly updating at the same refresh rate)*/

                        // The counter is reset only after a redraw, so while a button is held the
                        // next multiple of the divisor triggers the check again.
                        _aquisitions = 0;                                                                               /*Reset of the reading pointer*/
                    }
                }

                // The wait is the target period of 1000/_refreshRate ms minus the time this loop
                // has taken. For example, _refreshRate 10 gives 100 ms, and 30 ms of work leaves a
                // 70 ms sleep.
                long deltaTime = (int)(1000 * (1 / (_refreshRate))) - (System.Diagnostics.Stopwatch.GetTimestamp() - _deltaTime) / (System.Diagnostics.Stopwatch.Frequency / 1000); /*Berechnung wie lange gewartet werden muss bis nächste refresh ausgelöst werden soll*/
                // Work that took longer than the period gives a negative wait, which is clamped to
                // 0.
                Thread.Sleep((int)Math.Max(0, deltaTime));                                                              /*Falls berechnung länger gedauert hat als vorgegeben wird mit sleeptime 0 fortgefahren und nicht versucht -x zu spielen*/

            }
        }
        /// <summary>
        /// Runs on the worker thread and touches the control only through the dispatcher.
        /// </summary>
        private void RefreshVOUTGraph()
        {
            try
            {
                // Hidden while the control is below the minimum size or no device is present.
                // The control answers only on its own thread.
                Size size = _dispatcher.Invoke(() => p.RenderSize);
                if (!(size.Width < _graphMinWidth || size.Height < _graphMinHeight || Program.Device == null))                                                        /*Wenn die Fenstergröße geringer ist als [gewünschte Breite, gewünschte höhe] dann wird nicht angezeigt (hilft bei UI glitches) und es wird auch nicht initialiert*/
                {

                    _dispatcher.Invoke(() => { p.Visibility = Visibility.Visible; });

                    // If register 48 matches neither value, both arrays stay empty and nothing is
                    // drawn.
                    double[] xVals = new double[0];
                    double[] yVals = new double[0];
                    if (Program.Window.Registers[48].Value == 0x101)
                    {

                        // int minus uint is evaluated as long, so with fewer than _dataSize points
                        // the start is negative and Math.Max clamps it to 0. At most the last
                        // _dataSize points are copied.
                        xVals = Xs.GetRange((int)Math.Max((Xs.Count) - _dataSize, 0), (int)Math.Min(_dataSize, Xs.Count)).ToArray();
                        yVals = _averageValues.GetRange((int)Math.Max((_averageValues.Count) - _dataSize, 0), (int)Math.Min(_dataSize, _averageValues.Count)).ToArray();
                    }
                    else if (Program.Window.Registers[48].Value == 32896)
                    {

                        xVals = XsBoost.GetRange((int)Math.Max((XsBoost.Count) - _dataSize, 0), (int)Math.Min(_dataSize, XsBoost.Count)).ToArray();
                        yVals = _averageValuesBoost.GetRange((int)Math.Max((_averageValuesBoost.Count) - _dataSize, 0), (int)Math.Min(_dataSize, _averageValuesBoost.Count)).ToArray();
                    }


                    if (xVals != null && yVals != null)
                    {
                        // Drawing starts only once there are at least two points.
                        if (xVals.Length > 1 && yVals.Length > 1)
                        {
                            _dispatcher.Invoke(() =>
                            {
                                List<ScottPlot.Plottable> plottables = p.plt.GetPlottables();
                                // The only plottable added here is the scatter from the else
                                // branch. After the first draw, its arrays are swapped in place
                                // instead of clearing and replotting.
                                if (plottables.Count >= 1)
                                {
                                    ((ScottPlot.PlottableScatter)plottables.ElementAt(0)).xs = xVals;
                                    ((ScottPlot.PlottableScatter)plottables.ElementAt(0)).ys = yVals;
                                    plottables.ElementAt(0).pointCount = xVals.Count();
                                    // Zoom moves the left edge right. With a step of 0.1 and
                                    // _dataSize 500, the span is 50 s; at _zoom 2, distance is 25
                                    // - 50 = -25, so the left edge moves 25 s right. At _zoom 1,
                                    // distance is 0.
                                    distance = Math.Round(1 / _refreshRate, 3) * _dataSize / _zoom - Math.Round(1 / _refreshRate, 3) * _dataSize;

                                    p.plt.Grid(null, null, null, Math.Abs(yVals.Max()) / Math.Max(Math.Abs(yVals.Min()), 0.0001));
                                    // The left edge stays at least 0.15 s before the newest point.
                                    // The y range gets 0.5 of margin on each side, rounded to one
                                    // decimal.
                                    p.plt.Axis(Math.Min(xVals[Math.Max(xVals.Length - (int)_dataSize, 0)] - distance, xVals[xVals.Length - 1] - 0.15), xVals[xVals.Length - 1], Math.Round(yVals.Min() - 0.5, 1), Math.Round(yVals.Max() + 0.5, 1));
                                }
                                else
                                {
                                    p.plt.Clear();
                                    // First draw, or the plot was cleared: one scatter is created
                                    // and fitted to the full copied range.
                                    p.plt.PlotScatter(xVals, yVals, lineColor, 1, 0);
                                    p.plt.Grid(null, null, null, Math.Abs(yVals.Max()) / Math.Max(Math.Abs(yVals.Min()), 0.0001));
                                    //fit finally to the array
                                    p.plt.Axis(xVals[Math.Max(xVals.Length - (int)_dataSize, 0)], xVals[xVals.Length - 1], Math.Round(yVals.Min() - 0.5, 1), Math.Round(yVals.Max() + 0.5, 1));
                                }
                                p.Render(false, false);
                            });

                        }

                    }
                }
                else
                {
                    _dispatcher.Invoke(() => { p.Visibility = Visibility.Hidden; });

                }
            }
            catch (System.Threading.Tasks.TaskCanceledException)
            {
                // Dispatcher.Invoke throws TaskCanceledException when the dispatcher shuts down
                // with the call pending. Clearing isRunning then ends the refresh loop.
                isRunning = false;
            }
        }
    }
}
