// Stand-in for the WPF chart controls of LiveChartsCore.SkiaSharpView.WPF, which the package registry
// doesn't serve. Only the members the Tuner uses. Each control hands the drawing to the in-memory
// charts of LiveChartsCore.SkiaSharpView and shows the picture they make.
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LiveChartsCore;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;

namespace LiveChartsCore.SkiaSharpView.WPF
{
    /// <summary>Draws an in-memory chart at the control's size.</summary>
    public abstract class ChartImage : FrameworkElement
    {
        protected static DependencyProperty Register<T>(string name, System.Type owner) =>
            DependencyProperty.Register(name, typeof(T), owner,
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty SeriesProperty = Register<IEnumerable<ISeries>>(nameof(Series), typeof(ChartImage));

        public IEnumerable<ISeries> Series
        {
            get => (IEnumerable<ISeries>)GetValue(SeriesProperty);
            set => SetValue(SeriesProperty, value);
        }

        /// <summary>
        /// The series' values change in place (the Tuner's gauges write ObservableValue.Value, the stats
        /// history replaces Values), which no dependency property sees, so the picture is drawn again
        /// each second while shown.
        /// </summary>
        protected ChartImage()
        {
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromSeconds(1) };
            timer.Tick += (s, e) => InvalidateVisual();
            Loaded += (s, e) => timer.Start();
            Unloaded += (s, e) => timer.Stop();
        }

        protected abstract InMemorySkiaSharpChart CreateChart(int width, int height);

        protected override void OnRender(DrawingContext drawingContext)
        {
            int width = (int)ActualWidth, height = (int)ActualHeight;
            if (width <= 0 || height <= 0 || Series == null)
                return;
            using SKImage image = CreateChart(width, height).GetImage();
            using SKData png = image.Encode(SKEncodedImageFormat.Png, 100);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = new MemoryStream(png.ToArray());
            bitmap.EndInit();
            drawingContext.DrawImage(bitmap, new Rect(0, 0, width, height));
        }
    }

    public class CartesianChart : ChartImage
    {
        public static readonly DependencyProperty XAxesProperty = Register<IEnumerable<ICartesianAxis>>(nameof(XAxes), typeof(CartesianChart));
        public static readonly DependencyProperty YAxesProperty = Register<IEnumerable<ICartesianAxis>>(nameof(YAxes), typeof(CartesianChart));

        public IEnumerable<ICartesianAxis> XAxes
        {
            get => (IEnumerable<ICartesianAxis>)GetValue(XAxesProperty);
            set => SetValue(XAxesProperty, value);
        }

        public IEnumerable<ICartesianAxis> YAxes
        {
            get => (IEnumerable<ICartesianAxis>)GetValue(YAxesProperty);
            set => SetValue(YAxesProperty, value);
        }

        protected override InMemorySkiaSharpChart CreateChart(int width, int height)
        {
            var chart = new SKCartesianChart { Width = width, Height = height, Series = Series };
            if (XAxes != null) chart.XAxes = XAxes;
            if (YAxes != null) chart.YAxes = YAxes;
            return chart;
        }
    }

    public class PieChart : ChartImage
    {
        public static readonly DependencyProperty MaxValueProperty = DependencyProperty.Register(nameof(MaxValue), typeof(double), typeof(PieChart),
            new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// The value a full turn stands for, as gauges need; NaN (the default) lets the values share the turn.
        /// </summary>
        public double MaxValue
        {
            get => (double)GetValue(MaxValueProperty);
            set => SetValue(MaxValueProperty, value);
        }

        protected override InMemorySkiaSharpChart CreateChart(int width, int height)
        {
            var chart = new SKPieChart { Width = width, Height = height, Series = Series };
            if (!double.IsNaN(MaxValue)) chart.MaxValue = MaxValue;
            return chart;
        }
    }
}
