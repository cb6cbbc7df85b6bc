using System.Numerics;
using System.Windows;
using System.Windows.Controls;

namespace Tuner.Controls
{
    /// <summary>
    /// Shows how much of its processor group a process may run on, as a percentage of the group's
    /// processors that the process's affinity mask allows.
    /// </summary>
    public class AffinnityStringControlDisplay : TextBlock
    {
        public static readonly DependencyProperty AppAffinityProperty =
            DependencyProperty.Register("AppAffinity", typeof(ulong),
            typeof(AffinnityStringControlDisplay), new PropertyMetadata((ulong)0, OnMaskChanged));

        public static readonly DependencyProperty GroupAffinityProperty =
            DependencyProperty.Register("GroupAffinity", typeof(ulong),
            typeof(AffinnityStringControlDisplay), new PropertyMetadata((ulong)0, OnMaskChanged));

        public ulong AppAffinity
        {
            get => (ulong)GetValue(AppAffinityProperty);
            set => SetValue(AppAffinityProperty, value);
        }

        public ulong GroupAffinity
        {
            get => (ulong)GetValue(GroupAffinityProperty);
            set => SetValue(GroupAffinityProperty, value);
        }

        /// <summary>
        /// For example, 4 of a group's 8 processors give "50%"; an empty group gives "".
        /// </summary>
        public string DisplayString
        {
            get
            {
                int total = BitOperations.PopCount(GroupAffinity);
                return total == 0 ? "" : (100 * BitOperations.PopCount(AppAffinity & GroupAffinity) / total) + "%";
            }
        }

        private static void OnMaskChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var control = (AffinnityStringControlDisplay)sender;
            control.Text = control.DisplayString;
        }
    }
}
