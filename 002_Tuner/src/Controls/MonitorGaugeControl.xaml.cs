using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Tuner.Controls
{
    /// <summary>
    /// One device's load on the Monitor page: its kind, its name, and the percentage drawn in
    /// the foreground brush over the background brush.
    /// </summary>
    public partial class MonitorGaugeControl : UserControl
    {
        public static readonly DependencyProperty PercentProperty =
            DependencyProperty.Register(nameof(Percent), typeof(double), typeof(MonitorGaugeControl));
        public static readonly DependencyProperty DeviceProperty =
            DependencyProperty.Register(nameof(Device), typeof(string), typeof(MonitorGaugeControl));
        public static readonly DependencyProperty Label_BrushProperty =
            DependencyProperty.Register(nameof(Label_Brush), typeof(Brush), typeof(MonitorGaugeControl));
        public static readonly DependencyProperty FG_BrushProperty =
            DependencyProperty.Register(nameof(FG_Brush), typeof(Brush), typeof(MonitorGaugeControl));
        public static readonly DependencyProperty BG_BrushProperty =
            DependencyProperty.Register(nameof(BG_Brush), typeof(Brush), typeof(MonitorGaugeControl));

        public MonitorGaugeControl()
        {
            InitializeComponent();
        }

        public string GageName
        {
            get => NameText.Text;
            set => NameText.Text = value;
        }

        public double Percent
        {
            get => (double)GetValue(PercentProperty);
            set => SetValue(PercentProperty, value);
        }

        public string Device
        {
            get => (string)GetValue(DeviceProperty);
            set => SetValue(DeviceProperty, value);
        }

        public Brush Label_Brush
        {
            get => (Brush)GetValue(Label_BrushProperty);
            set => SetValue(Label_BrushProperty, value);
        }

        public Brush FG_Brush
        {
            get => (Brush)GetValue(FG_BrushProperty);
            set => SetValue(FG_BrushProperty, value);
        }

        public Brush BG_Brush
        {
            get => (Brush)GetValue(BG_BrushProperty);
            set => SetValue(BG_BrushProperty, value);
        }
    }
}
