using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace Chart
{
    /// <summary>
    /// Graph of a CSV file: each column after the first as a line against the first
    /// </summary>
    public partial class ChartControl : UserControl
    {
        // room around the plot for the title, the ranges and the names of the axes
        private const double PlotLeft = 70;
        private const double PlotRight = 10;
        private const double PlotTop = 24;
        private const double PlotBottom = 40;
        private static readonly Brush[] LineBrushes = { Brushes.Blue, Brushes.Red, Brushes.Green, Brushes.Orange };

        private string[] header = new string[0];
        private List<double[]> rows = new List<double[]>();
        private string _name_x = string.Empty;
        private string _name_y = string.Empty;
        private bool axis = false;

        // plot size and ranges of the last drawing, width 0 when nothing is drawn
        private double plotWidth, plotHeight, minX, maxX, minY, maxY;

        public ChartControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Reads a CSV file, a header line and then rows of numbers, and draws it
        /// </summary>
        /// <param name="fileName">the file; one that can't be read leaves the graph as it was</param>
        /// <param name="nameX">name of the values, on the vertical axis</param>
        /// <param name="nameY">name of the first column, on the horizontal axis</param>
        public void LoadCsv(string fileName, string nameX, string nameY)
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines(fileName);
            }
            catch
            {
                return;
            }

            header = (lines.Length > 0 ? lines[0] : string.Empty).Split(',');
            rows = new List<double[]>();
            for (int i = 1; i < lines.Length; i++)
            {
                string[] fields = lines[i].Split(',');
                double[] row = new double[fields.Length];
                // A row is kept only if it has as many fields as the header and every field is a
                // number. Blank lines and text rows are skipped.
                bool parsed = fields.Length == header.Length;
                for (int k = 0; parsed && k < fields.Length; k++)
                {
                    parsed = double.TryParse(fields[k], out row[k]);
                }
                if (parsed)
                {
                    rows.Add(row);
                }
            }
            _name_x = nameX;
            _name_y = nameY;
            // For this file, axes are drawn only after ShowAxis is called.
            axis = false;
            Draw();
        }

        /// <summary>
        /// Draws the two axes, each with its range and its name
        /// </summary>
        public void ShowAxis()
        {
            // With nothing drawn, only the flag is set, and Draw adds the axes later. The flag
            // also keeps the axes from being drawn twice.
            if (plotWidth > 0 && !axis)
            {
                DrawAxis();
            }
            axis = true;
        }

        /// <summary>
        /// Lets the user choose a CSV file and shows it; Cancel leaves the graph as it was
        /// </summary>
        public void OpenCsv(string nameX, string nameY)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = ".csv files|*.csv";
            openFileDialog.DefaultExt = ".csv";
            if (openFileDialog.ShowDialog() == true)
            {
                LoadCsv(openFileDialog.FileName, nameX, nameY);
                ShowAxis();
            }
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Draw();
        }

        private void Draw()
        {
            // Everything is redrawn from rows on each load and each size change.
            canvasGraph.Children.Clear();
            plotWidth = ActualWidth - PlotLeft - PlotRight;
            plotHeight = ActualHeight - PlotTop - PlotBottom;
            if (rows.Count == 0 || plotWidth <= 0 || plotHeight <= 0)
            {
                // plotWidth 0 marks that nothing is drawn, which ShowAxis checks.
                plotWidth = 0;
                return;
            }

            minX = maxX = rows[0][0];
            minY = double.MaxValue;
            maxY = double.MinValue;
            foreach (double[] row in rows)
            {
                minX = Math.Min(minX, row[0]);
                maxX = Math.Max(maxX, row[0]);
                for (int k = 1; k < row.Length; k++)
                {
                    minY = Math.Min(minY, row[k]);
                    maxY = Math.Max(maxY, row[k]);
                }
            }
            // a flat line or a single row still gets a range
            if (maxX == minX) maxX = minX + 1;
            if (maxY <= minY) maxY = minY + 1;

            AddText(header[0], PlotLeft, 2, plotWidth, TextAlignment.Center, Brushes.Black);
            for (int k = 1; k < header.Length; k++)
            {
                Brush brush = LineBrushes[(k - 1) % LineBrushes.Length];
                Polyline line = new Polyline { Stroke = brush, StrokeThickness = 1 };
                foreach (double[] row in rows)
                {
                    line.Points.Add(new Point(
                        PlotLeft + (row[0] - minX) / (maxX - minX) * plotWidth,
                        PlotTop + (maxY - row[k]) / (maxY - minY) * plotHeight));
                }
                canvasGraph.Children.Add(line);
                // Column names stack 16 pixels apart as a legend, right-aligned in their line's
                // colour. Colours repeat after four columns, so the fifth is blue again.
                AddText(header[k], PlotLeft, PlotTop + 16 * (k - 1), plotWidth - 4, TextAlignment.Right, brush);
            }

            if (axis)
            {
                DrawAxis();
            }
        }

        private void DrawAxis()
        {
            double bottom = PlotTop + plotHeight;
            Polyline axes = new Polyline { Stroke = Brushes.Black, StrokeThickness = 1 };
            axes.Points.Add(new Point(PlotLeft, PlotTop));
            axes.Points.Add(new Point(PlotLeft, bottom));
            axes.Points.Add(new Point(PlotLeft + plotWidth, bottom));
            canvasGraph.Children.Add(axes);

            // vertical: the values, named nameX
            AddText(maxY.ToString("G4"), 0, PlotTop, PlotLeft - 4, TextAlignment.Right, Brushes.Black);
            AddText(minY.ToString("G4"), 0, bottom - 16, PlotLeft - 4, TextAlignment.Right, Brushes.Black);
            // With the plot height as its width, the rotated name is centred along the vertical
            // axis.
            AddText(_name_x, 0, PlotTop, plotHeight, TextAlignment.Center, Brushes.Black).LayoutTransform = new RotateTransform(-90);
            // horizontal: the first column, named nameY
            AddText(minX.ToString("G4"), PlotLeft, bottom + 2, plotWidth, TextAlignment.Left, Brushes.Black);
            AddText(maxX.ToString("G4"), PlotLeft, bottom + 2, plotWidth, TextAlignment.Right, Brushes.Black);
            AddText(_name_y, PlotLeft, bottom + 20, plotWidth, TextAlignment.Center, Brushes.Black);
        }

        /// <summary>
        /// The block is returned so a caller can add a transform, as for the vertical axis name.
        /// </summary>
        private TextBlock AddText(string text, double left, double top, double width, TextAlignment alignment, Brush brush)
        {
            TextBlock block = new TextBlock { Text = text, Width = width, TextAlignment = alignment, Foreground = brush };
            Canvas.SetLeft(block, left);
            Canvas.SetTop(block, top);
            canvasGraph.Children.Add(block);
            return block;
        }
    }
}
