using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Tuner
{
    /// <summary>
    /// The Visual FX tab: the profile's VisualMode and, in Custom mode, each of its Visuals flags.
    /// </summary>
    public partial class VisualFXEditor : UserControl, IEditorPart
    {
        /// <summary>
        /// The Visuals bits as VisualEffectsSettings reads and writes them, and their names.
        /// </summary>
        private static readonly (int Bit, string Name)[] Flags =
        {
            (1, "Animate controls and elements inside windows"),
            (2, "Animate windows when minimizing and maximizing"),
            (4, "Fade or slide menus into view"),
            (8, "Fade or slide ToolTips into view"),
            (16, "Fade out menu items after clicking"),
            (32, "Show shadows under mouse pointer"),
            (64, "Show shadows under windows"),
            (128, "Show window contents while dragging"),
            (256, "Slide open combo boxes"),
            (512, "Smooth-scroll list boxes"),
            (1024, "Use ClearType"),
            (2048, "Smooth edges of screen fonts"),
            (8192, "Use drop shadows for icon labels on the desktop"),
            (16384, "Animations in the taskbar"),
            (32768, "Show translucent selection rectangle"),
            (65536, "Save taskbar thumbnail previews"),
            (131072, "Use visual styles on windows and buttons"),
            (262144, "Enable desktop composition"),
        };

        public EditorModel Model { get => DataContext as EditorModel; set => DataContext = value; }

        public VisualFXEditor()
        {
            InitializeComponent();
            foreach (var flag in Flags)
            {
                var box = new CheckBox { Content = flag.Name, Tag = flag.Bit };
                // One way: a click toggles the box and Flag_Click writes the bit to the profile,
                // whose change the binding then shows.
                box.SetBinding(ToggleButton.IsCheckedProperty,
                    new Binding("Profile.Visuals") { Mode = BindingMode.OneWay, Converter = new FlagConverter(), ConverterParameter = flag.Bit });
                box.Click += Flag_Click;
                FlagsPanel.Children.Add(box);
            }
        }

        private void Flag_Click(object sender, RoutedEventArgs e)
        {
            var box = (CheckBox)sender;
            int bit = (int)box.Tag;
            var profile = Model.Profile;
            profile.Visuals = box.IsChecked == true ? profile.Visuals | bit : profile.Visuals & ~bit;
        }

        /// <summary>
        /// True when the Visuals value has the bit given as ConverterParameter.
        /// </summary>
        private class FlagConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return value is int flags && (flags & (int)parameter) != 0;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return Binding.DoNothing;
            }
        }
    }
}
