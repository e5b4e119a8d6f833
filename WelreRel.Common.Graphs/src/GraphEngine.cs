/*
 * Renders a list of timestamped readings as a chart bitmap, either as a line plot of numeric
 * values or as a step plot of text states. The constructor fixes the time window from the age of
 * the oldest reading. CreateGraph then runs CalcMetadata, which sorts and parses the readings,
 * builds the state categories, pads the value range and derives a gap threshold. It then runs
 * CreateAndDrawBitmap, which frames the plot, computes the X and Y ticks, and draws the grid and
 * the curve. These steps pass data through instance fields rather than arguments, so CalcYTicks
 * must run before ValueToY(string) can place any category. DateToX and ValueToY map data to pixels
 * inside fixed margins, and the two static parsers accept numbers written with a '.' decimal point
 * or in the current culture.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Linq;
using WelreRel.Common.Entities;
using System.Globalization;

namespace WelreRel.Common.Graphs
{
    /// <summary>
    /// Holds one chart's data, window and scale in fields, so each instance draws one graph of one
    /// fixed size.
    /// </summary>
    public sealed class GraphEngine
    {
        /// <summary>
        /// Used twice: as the 10% padding added to the value range, and as the weight of the
        /// optional smoothing step.
        /// </summary>
        private const double FILTER_FACTOR = 0.1;
        /// <summary>
        /// The plot rectangle sits inside these four margins, so its size is width minus 70 by
        /// height minus 80 pixels.
        /// </summary>
        private const int X_AXIS_OFFSET_LEFT = 50;
        private const int X_AXIS_OFFSET_RIGHT = 20;
        private const int Y_AXIS_OFFSET_BOTTOM = 50;
        private const int Y_AXIS_OFFSET_TOP = 30;
        /// <summary>
        /// Used as the width of each X-axis label box, which starts 30 px left of its gridline so
        /// that a centered label sits under it.
        /// </summary>
        private const int MIN_GRAPH_AREA = 60;
        /// <summary>
        /// The plot width divided by this value gives the number of X ticks; a 330 px wide plot
        /// gives 5.
        /// </summary>
        private const int MIN_X_DIST_MAJOR_TICKS = 60;
        /// <summary>
        /// The plot height divided by this value gives the number of Y ticks, clamped to the range
        /// 1 to 10.
        /// </summary>
        private const int MIN_Y_DIST_MAJOR_TICKS = 20;
        private const int SMALL_MARGIN = 3;
        /// <summary>
        /// Height of a label box, and also the gap count (more than 10) needed before CalcMetadata
        /// computes a sampling threshold.
        /// </summary>
        private const int Y_TEXT_HEIGHT = 10;
        /// <summary>
        /// Circles are offset by POINT_DIAMETER / 2, which is 2 in integer division, to center them
        /// on the point.
        /// </summary>
        private const int POINT_DIAMETER = 5;

        // These are the underlying data of the graph
        private readonly DataSource _dataSource = null; // source info (e.g. DataSource)
        /// <summary>
        /// Readings may arrive in any order; CalcMetadata sorts them by Timestamp before use.
        /// </summary>
        private readonly List<WelreRel.Common.Entities.DataSourceValue> _dataSourceValues;
        private System.Drawing.Size _size;
        /// <summary>
        /// Filled by CalcMetadata in time order with only the readings that suit the current mode;
        /// set to null if that method throws.
        /// </summary>
        private List<TimeValuePair> _drawingValues = null;
        /// <summary>
        /// The MaxValue default, paired with the MinValue end, makes start &gt;= end when there is
        /// no data, which CreateAndDrawBitmap treats as nothing to draw.
        /// </summary>
        private DateTime _startTime = DateTime.MaxValue; // This is the time span to draw on the graph
        private readonly DateTime _endTime = DateTime.MinValue;
        private Boolean _numericValsExist = false;
        private double _minValue = 0;
        private double _maxValue =100;
        /// <summary>
        /// Gaps between consecutive points at or above this many seconds break the line; MaxValue
        /// means every pair is joined.
        /// </summary>
        private double _samplingTimeSeconds = double.MaxValue;
        /// <summary>
        /// In numeric mode this is the value step between Y gridlines; in state mode it is the
        /// pixel height of one category band.
        /// </summary>
        private double _YMajorTick;
        private TimeSpan _XMajorTick;
        private string _YMajorTickFormat = "#,##0";
        private Boolean _filterValues = false; // This is set if the curve should be smoothed
        private Boolean _drawTextValues = false; // This means we are plotting e.g. states
        /// <summary>
        /// YValue is the pixel row of the category, assigned by CalcYTicks.
        /// </summary>
        private struct MappingCategory { public string CategoryName; public int YValue; }
        /// <summary>
        /// Value is used in numeric mode and StringValue in state mode.
        /// </summary>
        private struct TimeValuePair { public DateTime Time; public double Value; public string StringValue; }
        /// <summary>
        /// In state mode the last entry is "(Unknown)", which ValueToY(string) falls back to for
        /// any unmatched text.
        /// </summary>
        List<MappingCategory> _categories = null; // One per string state value
        private Boolean _drawCurve = false;

        // These are the color schema of the graph
        private readonly Color _gridAxisColor = Color.Black;
        private readonly Color _gridColor = SystemColors.ControlDark;
        private readonly Color _curveColor = Color.CornflowerBlue;
        private readonly Color _circleFillColor = Color.White;


        /// <summary>
        /// An empty value list leaves the window empty, so CreateGraph returns null. The shown
        /// window is a fixed span ending now, picked from the age of the oldest reading. For
        /// example, oldest data 10 days old is above 5 days, so the last 7 days are shown.
        /// </summary>
        public GraphEngine(System.Drawing.Size size, DataSource dataSource, List<WelreRel.Common.Entities.DataSourceValue> dataSourceValues)
        {
            _size = size;
            _dataSource = dataSource;
            _dataSourceValues = dataSourceValues;
            // Find minimum times
            if (dataSourceValues.Count == 0) return;
            // Age of the oldest reading relative to local now; readings older than the chosen
            // window are later clamped to the left edge by DateToX.
            var period = DateTime.Now - dataSourceValues.Min(v => v.Timestamp);
            _endTime = DateTime.Now;
            // Thresholds are checked from longest to shortest; for example, oldest data 18 hours
            // old fails every test down to > 16 hours, so the last 24 hours are shown.
            if (period.TotalDays > 200)
            {
                // 1 year
                _startTime = System.DateTime.Now.AddYears(-1);
            }
            else if (period.TotalDays > 20)
            {
                // 1 month (days)
                _startTime = System.DateTime.Now.AddDays(-30);
            }
            else if (period.TotalDays > 5)
            {
                // 7 days
                _startTime = System.DateTime.Now.AddDays(-7);
            }
            else if (period.TotalDays > 1.5)
            {
                // 2 day (hours)
                _startTime = System.DateTime.Now.AddDays(-2);
            }
            else if (period.TotalHours > 16)
            {
                // 1 day (hours)
                _startTime = System.DateTime.Now.AddHours(-24);
            }
            else if (period.TotalHours > 8)
            {
                // 12 hours
                _startTime = System.DateTime.Now.AddHours(-12);
            }
            else if (period.TotalHours > 4)
            {
                // 6 hours
                _startTime = System.DateTime.Now.AddHours(-6);
            }
            else if (period.TotalHours > 2)
            {
                // 3 hours
                _startTime = System.DateTime.Now.AddHours(-3);
            }
            else
            {
                // Data no older than 2 hours gets a one-hour window.
                _startTime = System.DateTime.Now.AddHours(-1);
            }
        }

        /// <summary>
        /// Always rescales to the data. Returns null for an empty window, a size under 130x140 px
        /// or no drawable points; otherwise it returns the bitmap, which may carry error text.
        /// </summary>
        public Bitmap CreateGraph()
        {
            // Must run first, because the tick calculation and the drawing read the range,
            // categories and points that it sets.
            CalcMetadata(true);
            return CreateAndDrawBitmap();
        }

        /// <summary>
        /// With autoScale false the previous _minValue and _maxValue are kept. Any exception clears
        /// the points and turns off the curve instead of propagating.
        /// </summary>
        private void CalcMetadata(Boolean autoScale)
        {
            Double dblValue;
            try
            {
                // Reset on every call so a previous run's mode does not carry over.
                _drawCurve = false;
                _drawTextValues = false;

                    // Only labels that do not parse as numbers become categories, in mapping
                    // order; without a map, _categories keeps whatever it held before.
                    var stateMap = _dataSource.ValueStringMappings;
                    if (stateMap!=null)
                    {
                        _categories = new List<MappingCategory>();
                        foreach (WelreRel.Common.Entities.MappingKeyValuePair keyValuePair in stateMap)
                        {
                            if (!DoubleTryParseMultiCulture(keyValuePair.Value, out dblValue))
                            {
                                MappingCategory mc = new MappingCategory();
                                mc.CategoryName = keyValuePair.Value;                                
                                _categories.Add(mc);
                            {
                                // Runs for every added category, so a single text label switches
                                // the chart into state mode.
                                _drawTextValues = true;
                            }
                            }
                        }

                        if (_drawTextValues)
                            {
                            // Added last so it becomes the top band and serves as the fallback row
                            // for unmatched states.
                            MappingCategory mc = new MappingCategory();
                            mc.CategoryName = "(Unknown)";
                            _categories.Add(mc);
                            }
                }

                // Get all data values and min/max
                IEnumerable<DataSourceValue> values = _dataSourceValues.OrderBy(dsv => dsv.Timestamp);

                // No data source values? Nothing more to do.
                if (_dataSourceValues.Count == 0)
                {
                    // Returns with _drawCurve false; the constructor has already made the window
                    // empty, so no drawing uses _drawingValues.
                    return;
                }
                // Sentinels that the first numeric reading replaces.
                double min = double.MaxValue, max = double.MinValue;
                _numericValsExist = false;

                // Seconds between each pair of consecutive sorted readings, counted over all
                // readings, including those not plotted.
                List<double> distances = new List<double>();
                // MinValue marks that no earlier reading has been seen yet.
                DateTime prevTime = DateTime.MinValue;

                _drawingValues = new List<TimeValuePair>();
                TimeSpan dt;
                TimeValuePair tvp=new TimeValuePair();
                Boolean isNumeric=false;
                foreach (WelreRel.Common.Entities.DataSourceValue dsv in values)
                {
                    tvp = new TimeValuePair();
                    // Numeric readings update min and max even in state mode, though there they
                    // are not plotted.
                    isNumeric = DoubleTryParseMultiCulture(dsv.Value, out dblValue);
                    
                    // Find minimum/maximum values
                    if (isNumeric)
                    {
                        if (dblValue > max) max = dblValue;
                        if (dblValue < min) min = dblValue;
                        _numericValsExist = true;
                    }

                    // Add the point if valid
                    if (isNumeric && !_drawTextValues)
                    {
                        // Numeric mode keeps only numeric readings; text readings are dropped.
                        tvp.Time = dsv.Timestamp;
                        tvp.Value = dblValue;
                        _drawingValues.Add(tvp);
                    }
                    else if (!isNumeric && _drawTextValues)
                    {
                        // State mode keeps only non-numeric readings; numeric ones are dropped.
                        tvp.Time = dsv.Timestamp;
                        tvp.StringValue = dsv.Value;
                        _drawingValues.Add(tvp);
                    }

                    // Sapling rate
                    if (prevTime > DateTime.MinValue)
                    {
                        dt = dsv.Timestamp - prevTime;
                        distances.Add(dt.TotalSeconds);
                    }
                    prevTime = dsv.Timestamp;
                }

                // See if we have data to draw
                if (_drawingValues.Count > 0) _drawCurve = true;

                // Add a little more margin (10%) so that curves won't end up at the
                // border of the graph.
                double span;
                // Example: min 20, max 70 gives span 50, so the range becomes 15 to 75. A minimum
                // of exactly 0 stays 0 so the baseline sits at the bottom. Equal values such as 5
                // and 5 become 4.9 to 6.1.
                if (_numericValsExist)
                {
                    if (min == max) max = min + 1;
                    span = max - min;
                    max = max + span * FILTER_FACTOR;
                    if (min != 0) min = min - span * FILTER_FACTOR;
                }
                else
                {
                    // With no numeric readings a fixed 0 to 100 range is used.
                    min = 0;
                    max = 100;
                }

                if (autoScale)
                {
                    _minValue = min;
                    _maxValue = max;
                }

                // What is the sampling rate - to be used to remove "long" (pos+neg) curves

                if (distances.Count > Y_TEXT_HEIGHT)
                {
                    // Threshold is twice the mean gap plus six population standard deviations.
                    // Example: steady 60 s gaps give stdev 0 and a threshold of 120 s, so a 300 s
                    // gap breaks the line.
                    try
                    {
                        double average = distances.Average();
                        double sum = distances.Sum(v => (v - average) * (v - average));
                        double stdev = Math.Sqrt(sum / distances.Count);
                        _samplingTimeSeconds = (2.0 * average) + (6.0 * stdev);
                    }
                    catch (Exception ex)
                    {
                        _samplingTimeSeconds = double.MaxValue;
                    }
                }
                else
                {
                    // With ten gaps or fewer, no gap breaks the line.
                    _samplingTimeSeconds = double.MaxValue;
                }

            }
            catch
            {
                // Leaves nothing to draw, so CreateAndDrawBitmap returns null after the grid.
                _drawingValues = null;
                _drawCurve = false;
            }
        }
        private Bitmap CreateAndDrawBitmap()
        {
            // Occurs when the constructor saw no readings and left the start at MaxValue and the
            // end at MinValue.
            if (_startTime >= _endTime)
            {
                // Nothing to draw
                return null;
            }
            else if (_size.Width < 130 || _size.Height < 140)
            {
                // Too small to draw
                return null;
            }

            // Create the image
            Bitmap bm = new Bitmap(_size.Width, _size.Height);
            // Disposed in the finally block below, after drawing ends or fails.
            Graphics g = Graphics.FromImage(bm);

            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // One pixel is subtracted so that the right and bottom edges fall inside the bitmap.
            Rectangle rect = new Rectangle(0, 0, _size.Width - 1, _size.Height - 1);
            SolidBrush brush = new SolidBrush(System.Drawing.SystemColors.Control);
            Pen pen = new Pen(System.Drawing.SystemColors.Control);

            // Draw Background
            brush.Color = System.Drawing.SystemColors.Window;
            g.FillRectangle(brush, rect);
            pen.Color = System.Drawing.SystemColors.ControlDark;
            g.DrawLine(pen, 0, 0, _size.Width, 0);
            brush.Color = System.Drawing.SystemColors.Window;
            pen.Color = System.Drawing.SystemColors.ControlDarkDark;
            // Plot frame; for a 400x300 bitmap it is at (50,30) with size 330x220.
            rect = new Rectangle(X_AXIS_OFFSET_LEFT, Y_AXIS_OFFSET_TOP, _size.Width - X_AXIS_OFFSET_LEFT - X_AXIS_OFFSET_RIGHT, _size.Height - Y_AXIS_OFFSET_TOP - Y_AXIS_OFFSET_BOTTOM);
            g.DrawRectangle(pen, rect);

            try
            {

                // Calculate tick spacing
                CalcXTicks();
                // Also assigns each category's YValue, which DrawGrid and ValueToY(string) need in
                // state mode.
                CalcYTicks();

                // Draw the grid
                DrawGrid(g);

                // With no points the grid has been drawn, but null is returned instead of the
                // bitmap.
                if (!_drawCurve) return null;

                brush.Color = _curveColor;
                pen.Color = _curveColor;
                pen.Width = 2;

                // A Time of MinValue marks that there is no previous point yet.
                TimeValuePair tvLast = new TimeValuePair();
                TimeValuePair tvNow = new TimeValuePair();

                tvLast.Time = DateTime.MinValue;
                tvLast.Value = double.MinValue;
                tvLast.StringValue = "";

                TimeSpan dt;
                Boolean bFirstPoint = true;
                Boolean drawIdentical = true;
                int oldY, newY;

                foreach (TimeValuePair dsv in _drawingValues)
                {
                    tvNow = dsv;
                    // Calculate X,Y coordinates
                    if (_drawTextValues)
                    {
                        // An unmatched or empty string maps to the "(Unknown)" row, so the first
                        // pass gets that row for the missing previous point.
                        oldY = ValueToY(tvLast.StringValue);
                        newY = ValueToY(tvNow.StringValue);
                        if (bFirstPoint)
                        {
                            // The first point has no predecessor, so no segment is drawn into it.
                            oldY = int.MinValue;
                            bFirstPoint = false;
                        }
                        // Step shape: a horizontal line at the old level from the previous time to
                        // this time, then a vertical line at this time to the new level.
                        if (oldY > int.MinValue && newY > int.MinValue)
                        {
                            // Draw a square curve
                            g.DrawLine(pen, DateToX(tvLast.Time), oldY, DateToX(tvNow.Time), oldY);

                            if (drawIdentical)
                            {
                                if (oldY != newY)
                                {
                                    g.DrawLine(pen, DateToX(tvNow.Time), oldY, DateToX(tvNow.Time), newY);
                                }
                            }
                        }

                        // Draw a circle at the new point
                        if (newY > int.MinValue)
                        {
                            DrawCircle(g, tvNow.Time, tvNow.StringValue);
                        }
                    }
                    else
                    {
                        // Don't draw for the first point
                        if (tvLast.Time > DateTime.MinValue)
                        {
                            // See if we need to filter the curve (if sample rate varies)
                            dt = tvNow.Time - tvLast.Time;
                            // Example: with a 120 s threshold, a 300 s gap draws no line and marks
                            // the previous point with a circle instead.
                            if (dt.TotalSeconds < _samplingTimeSeconds)
                            {
                                if (_filterValues)
                                {
                                    // Filter the tine up/down
                                    tvNow.Value = tvLast.Value + ((tvNow.Value - tvLast.Value) * FILTER_FACTOR);
                                }

                                // Draw a curve
                                g.DrawLine(pen, DateToX(tvLast.Time), ValueToY(tvLast.Value), DateToX(tvNow.Time), ValueToY(tvNow.Value));
                            }
                            else
                            {
                                // Draw a circle to mark the sampling data
                                DrawCircle(g, tvLast.Time, tvLast.Value);
                            }
                        }
                    }

                    // Store current as last
                    tvLast = tvNow;
                }

                // Finish the graph by drawing the curve to the end time
                if (_drawTextValues)
                {
                    // Holds the last state level flat out to the window's end time.
                    newY = ValueToY(tvNow.StringValue);
                    if (newY > int.MinValue)
                    {
                        g.DrawLine(pen, DateToX(tvNow.Time), newY, DateToX(_endTime), newY);
                    }
                }
                else
                {
                    // Marks the final reading with a circle, since the loop only circles points
                    // that end a gap.
                    DrawCircle(g, tvNow.Time, tvNow.Value);
                }
            }
            catch (Exception e)
            {
                brush.Color = SystemColors.ControlText;
                // The exception text is drawn into the top-left corner and the bitmap is still
                // returned.
                g.DrawString("ERROR (PaintControl): " + e, new Font("Tahoma", 7), brush, 1, 1);
            }
            finally
            {
                g.Dispose();
            }
            return bm;
        }
        /// <summary>
        /// Draws a white disc with a 1 px outline in the curve color, centered on the mapped point;
        /// values outside the range are clamped by ValueToY.
        /// </summary>
        private void DrawCircle(Graphics g, DateTime time, double val)
        {
            SolidBrush brush = new SolidBrush(_circleFillColor);
            g.FillEllipse(brush, DateToX(time) - (POINT_DIAMETER / 2), ValueToY(val) - (POINT_DIAMETER / 2), POINT_DIAMETER, POINT_DIAMETER);
            Pen pen = new Pen(_curveColor);
            pen.Width = 1.0F;
            g.DrawEllipse(pen, DateToX(time) - (POINT_DIAMETER / 2), ValueToY(val) - (POINT_DIAMETER / 2), POINT_DIAMETER, POINT_DIAMETER);
        }
        /// <summary>
        /// Same marker as the numeric overload, placed on the row of the matching category.
        /// </summary>
        private void DrawCircle(Graphics g, DateTime time, String val)
        {
            SolidBrush brush = new SolidBrush(_circleFillColor);
            g.FillEllipse(brush, DateToX(time) - (POINT_DIAMETER / 2), ValueToY(val) - (POINT_DIAMETER / 2), POINT_DIAMETER, POINT_DIAMETER);
            Pen pen = new Pen(_curveColor);
            pen.Width = 1.0F;
            g.DrawEllipse(pen, DateToX(time) - (POINT_DIAMETER / 2), ValueToY(val) - (POINT_DIAMETER / 2), POINT_DIAMETER, POINT_DIAMETER);
        }
        /// <summary>
        /// Draws the vertical time gridlines with their labels first, then the horizontal lines:
        /// category rows in state mode, or value ticks with the unit in numeric mode.
        /// </summary>
        private void DrawGrid(Graphics g)
        {
            Pen gridPen = new Pen(System.Drawing.SystemColors.ControlDark);
            SolidBrush textBrush = new SolidBrush(System.Drawing.SystemColors.ControlDark);

            int x;
            double count;
            DateTime date;

            Font smallFont = new Font("Tahoma", 7);
            Font labelFont = new Font("Tahoma", 8, FontStyle.Bold);
            StringFormat sFormat = new StringFormat();
            StringFormat leftFormat = new StringFormat();
            // Centers each X label within its 60 px box under the gridline.
            leftFormat.Alignment = StringAlignment.Center;

            textBrush.Color = _gridAxisColor;

            // More than 24 hours, use x-axis as dates
            if ((_endTime - _startTime).TotalHours > 24)
            {
                // The start's day of month plus its fraction of a day, reduced modulo the tick
                // length, gives the first gridline. Example: day 14 at 12:00 with a 7-day tick
                // gives 14.5 % 7 = 0.5, so stepping starts at day 14 00:00; that line is before
                // the start and skipped, so day 21 is drawn first.
                double ts = _startTime.Day + (_startTime.Hour / (double)24) + (_startTime.Minute / (double)1440) + (_startTime.Second / (double)86400);
                double timeOffset = Math.Abs(ts % _XMajorTick.TotalDays);
                date = _startTime.AddDays(-timeOffset);

                gridPen.Color = _gridColor;
                // Steps by the tick length expressed in hours, which equals the tick in days.
                for (; date <= _endTime; date = date.AddHours(_XMajorTick.TotalHours))
                {
                    if (date >= _startTime)
                    {
                        x = DateToX(date);
                        g.DrawLine(gridPen, x, Y_AXIS_OFFSET_TOP, x, _size.Height - Y_AXIS_OFFSET_BOTTOM + SMALL_MARGIN);
                        g.DrawString(date.ToString("dd/MM"), smallFont, textBrush, new RectangleF(x - Y_AXIS_OFFSET_TOP, _size.Height - Y_AXIS_OFFSET_BOTTOM + SMALL_MARGIN + 3, MIN_GRAPH_AREA, Y_TEXT_HEIGHT), leftFormat);
                    }
                }
            }
            else
            {
                // Less than 24 hours, use hours on x-axis
                double ts = _startTime.Hour + (_startTime.Minute / (double)60) + (_startTime.Second / (double)3600);
                // Example: a start of 13:40 with a 3-hour tick gives 13.667 % 3 = 1.667, so
                // stepping starts at 12:00; that line is skipped and 15:00 and 18:00 are drawn.
                double timeOffset = Math.Abs(ts % _XMajorTick.TotalHours);
                date = _startTime.AddHours(-timeOffset);

                gridPen.Color = _gridColor;
                for (; date <= _endTime; date = date.AddHours(_XMajorTick.TotalHours))
                {
                    if (date >= _startTime)
                    {
                        x = DateToX(date);
                        g.DrawLine(gridPen, x, Y_AXIS_OFFSET_TOP, x, _size.Height - Y_AXIS_OFFSET_BOTTOM + SMALL_MARGIN);
                        // Labels show only whole hours, since hour ticks are whole hours.
                        g.DrawString(date.Hour.ToString("00") + ":00", smallFont, textBrush, new RectangleF(x - Y_AXIS_OFFSET_TOP, _size.Height - Y_AXIS_OFFSET_BOTTOM + SMALL_MARGIN + 3, MIN_GRAPH_AREA, Y_TEXT_HEIGHT), leftFormat);
                    }
                }
            }

            int y;
            // Y-Axis
            if (_drawTextValues)
            {
                // After the X loop gridPen has the grid color; each category name is drawn 3 px
                // below its row, just right of the axis.
                foreach (MappingCategory mc in _categories)
                {
                    y = mc.YValue;
                    g.DrawLine(gridPen, X_AXIS_OFFSET_LEFT - SMALL_MARGIN, y, _size.Width - X_AXIS_OFFSET_RIGHT, y);
                    g.DrawString(mc.CategoryName, labelFont, textBrush, X_AXIS_OFFSET_LEFT + 3, y + 3, sFormat);
                }
            }
            else
            {
                // Right-aligns the value labels against the Y axis.
                sFormat.Alignment = StringAlignment.Far;


                // Draw the engineering unit at top
                if (_dataSource != null && _dataSource.EngineeringUnit.Length > 0)
                {
                    // The unit is placed in the top-left box above the value labels.
                    g.DrawString(_dataSource.EngineeringUnit, labelFont, textBrush, new RectangleF(0, 2 * SMALL_MARGIN, X_AXIS_OFFSET_LEFT - 2 * SMALL_MARGIN, Y_AXIS_OFFSET_TOP - 2 * SMALL_MARGIN), sFormat);
                }

                // Draw marks along the Y axis
                if (_minValue <= 0 && _maxValue >= 0)
                {
                    // Start by 0 and count up
                    count = 0;
                    // The first line, at zero, uses the axis color; the pen is switched to the
                    // grid color after it.
                    gridPen.Color = _gridAxisColor;
                    // Example: range -15 to 75 with tick 10 draws 0 to 70 upward, then -10
                    // downward.
                    for (; count <= _maxValue; count += _YMajorTick)
                    {
                        y = ValueToY(count);
                        g.DrawLine(gridPen, X_AXIS_OFFSET_LEFT - SMALL_MARGIN, y, _size.Width - X_AXIS_OFFSET_RIGHT, y);
                        g.DrawString(count.ToString(_YMajorTickFormat), smallFont, textBrush, new RectangleF(0, y - (Y_TEXT_HEIGHT / 2), X_AXIS_OFFSET_LEFT - 5 - 1, Y_TEXT_HEIGHT), sFormat);

                        // Redefine gridBen so that zero is more distinct
                        gridPen.Color = _gridColor;
                    }

                    // Start by 0 and count down
                    count = -_YMajorTick;
                    for (; count >= _minValue; count -= _YMajorTick)
                    {
                        y = ValueToY(count);
                        g.DrawLine(gridPen, X_AXIS_OFFSET_LEFT - SMALL_MARGIN, y, _size.Width - X_AXIS_OFFSET_RIGHT, y);
                        g.DrawString(count.ToString(_YMajorTickFormat), smallFont, textBrush, new RectangleF(0, y - (Y_TEXT_HEIGHT / 2), X_AXIS_OFFSET_LEFT - 5 - 1, Y_TEXT_HEIGHT), sFormat);
                    }
                }
                else
                {
                    // Start by min value
                    count = _minValue % _YMajorTick;
                    // Snaps down to a multiple of the tick, then one tick lower. Example: min 15,
                    // tick 10 gives 10 and then 0; 0 and 10 are skipped, and 20 to 70 are drawn. A
                    // negative min of -25 gives -20 (C# % keeps the sign), then -30.
                    count = _minValue - count;
                    count -= _YMajorTick;
                    gridPen.Color = _gridColor;
                    for (; count <= _maxValue; count += _YMajorTick)
                    {
                        if (count >= _minValue)
                        {
                            y = ValueToY(count);
                            g.DrawLine(gridPen, X_AXIS_OFFSET_LEFT - SMALL_MARGIN, y, _size.Width - X_AXIS_OFFSET_RIGHT, y);
                            g.DrawString(count.ToString(_YMajorTickFormat), smallFont, textBrush, new RectangleF(0, y - (Y_TEXT_HEIGHT / 2), X_AXIS_OFFSET_LEFT - 5 - 1, Y_TEXT_HEIGHT), sFormat);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Linear time-to-pixel map; outside the window it clamps to the edges. Example: 400 px
        /// wide, a time halfway through maps to 50 + 330 * 0.5 = 215.
        /// </summary>
        private int DateToX(DateTime time)
        {
            if (time > _endTime) return _size.Width - X_AXIS_OFFSET_RIGHT - 1;
            else if (time < _startTime) return X_AXIS_OFFSET_LEFT;
            else
            {
                TimeSpan worldSpan = _endTime - _startTime;
                TimeSpan time2worldStart = time - _startTime;
                int distance = _size.Width - X_AXIS_OFFSET_LEFT - X_AXIS_OFFSET_RIGHT;
                distance = X_AXIS_OFFSET_LEFT + (int)(distance * time2worldStart.TotalMilliseconds / worldSpan.TotalMilliseconds);
                return distance;
            }
        }
        /// <summary>
        /// Inverse of DateToX: x = 215 on a 400 px bitmap gives coef 165 / 330 = 0.5, so the window
        /// midpoint. An empty window returns MinValue.
        /// </summary>
        private DateTime XToDate(int x)
        {
            if (x < X_AXIS_OFFSET_LEFT) return _startTime;
            else if (x >= (_size.Width - X_AXIS_OFFSET_RIGHT)) return _endTime;
            else if (_startTime >= _endTime)
            {
                return DateTime.MinValue;
            }
            else
            {
                DateTime retVal = DateTime.MinValue;
                x -= X_AXIS_OFFSET_LEFT;
                double distance = _size.Width - X_AXIS_OFFSET_LEFT - X_AXIS_OFFSET_RIGHT;
                double coef = x / distance;
                TimeSpan worldSpan = _endTime - _startTime;
                retVal = _startTime.AddSeconds(worldSpan.TotalSeconds * coef);
                return retVal;
            }
        }
        /// <summary>
        /// Pixel rows grow downward, so larger values map higher. Example: height 300, range 0 to
        /// 100, value 25 gives 250 - (int)(220 * 0.25) = 195. Values above the range map to row 31
        /// and values below it map to row 250.
        /// </summary>
        private int ValueToY(double val)
        {
            if (val > _maxValue) return Y_AXIS_OFFSET_TOP + 1;
            else if (val < _minValue) return _size.Height - Y_AXIS_OFFSET_BOTTOM;
            else
            {
                double worldSpan = _maxValue - _minValue;
                double val2worldStart = val - _minValue;

                int distance = _size.Height - Y_AXIS_OFFSET_BOTTOM - Y_AXIS_OFFSET_TOP;

                distance = _size.Height - Y_AXIS_OFFSET_BOTTOM - (int)(distance * val2worldStart / worldSpan);
                return distance;
            }
        }
        /// <summary>
        /// Inverse of ValueToY: y = 140 on a 300 px bitmap gives (140 - 30) / 220 = 0.5, so the
        /// value 50. A zero or negative range returns MinValue.
        /// </summary>
        private double YToValue(int y)
        {
            if (y < Y_AXIS_OFFSET_TOP) return _maxValue;
            else if (y >= (_size.Height - Y_AXIS_OFFSET_BOTTOM)) return _minValue;
            else if (_minValue >= _maxValue) return double.MinValue;
            else
            {
                double retVal = double.MinValue;
                double distance = _size.Height - Y_AXIS_OFFSET_TOP - Y_AXIS_OFFSET_BOTTOM;
                double span = _maxValue - _minValue;
                y -= Y_AXIS_OFFSET_TOP;
                retVal = _minValue + (span * (1 - (y / distance)));
                return retVal;
            }
        }
        /// <summary>
        /// Matches category names ignoring case and surrounding spaces; text with no match gets the
        /// last category's row, which is "(Unknown)" in state mode.
        /// </summary>
        private int ValueToY(string val)
        {
            int retVal = int.MinValue;
            foreach (MappingCategory mc in _categories)
            {
                if (mc.CategoryName.ToLower().Trim() == val.ToLower().Trim())
                {
                    retVal = mc.YValue;
                    break;
                }
            }
            if (retVal == int.MinValue) // A value that does not exist in the cat. list - use unknown
            {
                retVal = _categories[_categories.Count - 1].YValue;
            }
            return retVal;
        }
        private void CalcYTicks()
        {
            // Calc major ticks
            double pixelHeight;
            double numTicks;

            // States specific calculations
            if (_drawTextValues)
            {
                // State mode: each category gets an equal band of floor(plot height / count) px
                // and sits centered in it, from the bottom upward. Example: 220 px and 3
                // categories gives bands of 73 and rows at 213, 140 and 67.
                pixelHeight = (_size.Height - Y_AXIS_OFFSET_TOP - Y_AXIS_OFFSET_BOTTOM);
                int numCats = _categories.Count();

                double totalHeight = Math.Floor(pixelHeight / numCats);

                // Update Y values in the list
                int y = (int)(_size.Height - Y_AXIS_OFFSET_BOTTOM - (totalHeight / 2));
                for (int i = 0; i < _categories.Count(); i++)
                {
                    MappingCategory mc = _categories[i];
                    mc.YValue = y;
                    _categories[i] = mc;
                    y -= (int)totalHeight;
                }
                _YMajorTick = totalHeight;
                return;
            }

            // Values specific calculations
            pixelHeight = (_size.Height - Y_AXIS_OFFSET_TOP - Y_AXIS_OFFSET_BOTTOM);

            // Calculate value range to divide
            double valueRange = _maxValue - _minValue;

            // Default number of ticks, will grow when optimizing ticks
            numTicks = Math.Floor(pixelHeight / MIN_Y_DIST_MAJOR_TICKS);
            // Example: 220 px / 20 gives 11, which is clamped to 10 ticks.
            if (numTicks < 1) numTicks = 1;
            if (numTicks > 10) numTicks = 10;

            bool bDecimals = false;
            bool gotFirstNonZeroDigit = false;
            double factor = 1.0;
            double finalFactor = 1.0;
            string txt;
            double ticks;
            ticks = valueRange / numTicks;
            // The invariant culture guarantees '.' as the decimal point that the scan below looks
            // for.
            txt = ticks.ToString(CultureInfo.InvariantCulture);
            int digit = 0;
            // Scans for the first non-zero digit while finalFactor tracks its power of ten.
            // Example: "350" gives digit 3 and factor 100. "0.24" first scales up for the leading
            // 0, the '.' resets the factor to 0.1, and then digit 2 stops the scan.
            for (int j = 0; j < txt.Length; j++)
            {
                String ch = txt.Substring(j, 1);
                if (ch == ".")
                {
                    if (!gotFirstNonZeroDigit)
                    {
                        bDecimals = true;
                        finalFactor = 1.0 / 10.0;
                    }
                    else break;
                }
                else if (!gotFirstNonZeroDigit && ch != "0")
                {
                    if (int.TryParse(ch, out digit))
                    {
                        gotFirstNonZeroDigit = true;
                        if (bDecimals) break;
                    }
                }
                else
                {
                    if (bDecimals) finalFactor /= 10.0;
                    else finalFactor *= 10.0;
                }
            }

            // Rounds the leading digit up to a 1-2-5 step: 1 becomes 2, 2 to 4 become 5, and 5 to
            // 9 become 10 of the next power. So 350 becomes a tick of 500, 0.24 becomes 0.5, and 9
            // becomes 10.
            switch (digit)
            {
                case 0:
                    factor = 1.0;
                    break;
                case 1:
                    factor = 2.0;
                    break;
                case 2:
                case 3:
                case 4:
                    factor = 5.0;
                    break;
                default:
                    factor = 1.0;
                    finalFactor *= 10.0;
                    break;
            }

            _YMajorTick = factor * finalFactor;

            // Construct a number format based on the ticks values
            _YMajorTickFormat = "#,##0";
            // Adds one decimal place per power of ten below 1; for example, a tick of 0.5 with
            // factor 0.1 yields "#,##0.0".
            if (finalFactor < 1.0)
            {
                _YMajorTickFormat = _YMajorTickFormat + ".";
                do
                {
                    finalFactor *= 10.0;
                    _YMajorTickFormat = _YMajorTickFormat + "0";
                }
                while (finalFactor != 1.0);
            }
        }

        /// <summary>
        /// Example: a 400 px bitmap gives floor(330 / 60) = 5 ticks. A 7-day window gives 1 unit
        /// and a 1-day tick; a 30-day window gives 6 and becomes 7 days. A 365-day window gives 73,
        /// so the 7 gains one zero and the tick is 70 days.
        /// </summary>
        private void CalcXTicks()
        {
            TimeSpan dt = _endTime - _startTime;

            // Calculate tick spacing

            double pixelWidth = (_size.Width - X_AXIS_OFFSET_LEFT - X_AXIS_OFFSET_RIGHT);
            // The 130 px minimum width in CreateAndDrawBitmap keeps the plot at 60 px or more, so
            // this is at least 1.
            double ticks = Math.Floor(pixelWidth / MIN_X_DIST_MAJOR_TICKS);

            double unitsPerTick;
            bool isDays = false;
            if (dt.TotalHours > 24)
            {
                isDays = true;
                unitsPerTick = Math.Floor(dt.TotalDays / ticks);
            }
            else
            {
                isDays = false;
                unitsPerTick = Math.Floor(dt.TotalHours / ticks);
            }

            string txt = unitsPerTick.ToString("0");
            string result = "1";
            // Only the leading digit picks the step; in the day branch the remaining digits are
            // restored as trailing zeros below.
            int fdgt = int.Parse(txt.Substring(0, 1));

            if (!isDays)
            {
                // Hour steps come from the set 1, 3, 6 and 12; for example, a 12-hour window over
                // 5 ticks gives 2, which becomes 3 hours.
                switch (fdgt)
                {
                    case 0:
                        result = "1";
                        break;
                    case 1:
                    case 2:
                        result = "3";
                        break;
                    case 3:
                    case 4:
                    case 5:
                        result = "6";
                        break;
                    default:
                        result = "12";
                        break;
                }
                _XMajorTick = new TimeSpan(int.Parse(result), 0, 0);
            }
            else
            {
                switch (fdgt)
                {
                    case 0:
                        result = "1";
                        break;
                    case 1:
                        result = "1";
                        break;
                    case 2:
                        result = "2";
                        break;
                    case 3:
                    case 4:
                    case 5:
                    case 6:
                    case 7:
                        result = "7";
                        break;
                    default:
                        result = "10";
                        break;
                }
                for (int j = 0; j < txt.Length - 1; j++)
                {
                    result = result + "0";
                }
                _XMajorTick = new TimeSpan(int.Parse(result), 0, 0, 0);
            }
        }

        /// <summary>
        /// A single '.' whose tail is not three characters and has no comma is read as a decimal
        /// point in en-US, so "12.5" parses as 12.5 in any culture. "1.234" skips that path, so a
        /// culture with '.' as group separator reads 1234. The current culture is tried next, then
        /// en-US; null returns false with 0.
        /// </summary>
        public static Boolean DoubleTryParseMultiCulture(String value, out double dblValue)
        {
            Boolean bOK = false;
            dblValue = 0;
            CultureInfo ci = CultureInfo.CurrentCulture;
            NumberFormatInfo nft = ci.NumberFormat;
            if (value != null)
            {
                String[] arr = value.Trim().Split('.');
                if (arr.Length == 2)
                {
                    if (arr[1].Trim().Length != 3 && !arr[1].Contains(","))
                    {
                        bOK = DoubleTryParseUSCulture(value, out dblValue);
                    }
                }
            }
            if (!bOK)
            {
                if (Double.TryParse(value, NumberStyles.Number, nft, out dblValue))
                {
                    bOK = true;
                }
                else
                {
                    bOK = GraphEngine.DoubleTryParseUSCulture(value, out dblValue);
                }
            }
            return bOK;
        }
        public static Boolean DoubleTryParseUSCulture(String value, out double dblValue)
        {
            Boolean bOK = false;
            CultureInfo ci = new CultureInfo("en-US");
            NumberFormatInfo nft = ci.NumberFormat;
            // NumberStyles.Number allows a sign, thousands separators and a decimal point but no
            // exponent, so "1E5" fails.
            if (Double.TryParse(value, NumberStyles.Number, nft, out dblValue))
            {
                bOK = true;
            }
            return bOK;
        }
    }
}
