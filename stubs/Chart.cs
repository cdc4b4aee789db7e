// Stand-in for System.Windows.Forms.DataVisualization.Charting.Chart: Mono's build throws
// NotImplementedException from ChartAreas.Add and Series.Add. It keeps each series' points and draws
// them as a line in the series' BorderColor, across the first chart area's X axis range.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public class Chart : Control
    {
        public List<ChartArea> ChartAreas { get; } = new List<ChartArea>();
        public List<Series> Series { get; } = new List<Series>();

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (ChartAreas.Count == 0)
            {
                return;
            }
            // Draws only the lines, with none of the axes, grid or labels of the library's Chart,
            // and stretches each series' Y values to the full height on their own instead of on an
            // axis shared across the area.
            var axis = ChartAreas[0].AxisX;
            foreach (var series in Series.Where(s => s.Points.Count > 1))
            {
                float min = series.Points.Min(p => p.Y);
                float span = Math.Max(series.Points.Max(p => p.Y) - min, 1e-6f);
                double width = axis.Maximum > axis.Minimum ? axis.Maximum - axis.Minimum : series.Points.Count;
                var line = series.Points.Select(p => new PointF(
                    (float)((p.X - axis.Minimum) / width * (Width - 1)),
                    (Height - 1) * (1 - (p.Y - min) / span))).ToArray();
                using (var pen = new Pen(series.BorderColor))
                {
                    e.Graphics.DrawLines(pen, line);
                }
            }
        }
    }

    public class ChartArea
    {
        public Axis AxisX { get; } = new Axis();
    }

    public class Axis
    {
        public double Minimum { get; set; }
        public double Maximum { get; set; }
    }

    public class Series
    {
        public Color BorderColor { get; set; } = Color.Blue;
        public DataPointCollection Points { get; } = new DataPointCollection();
    }

    public class DataPointCollection : List<PointF>
    {
        public void AddXY(double x, double y)
        {
            Add(new PointF((float)x, (float)y));
        }
    }
}
