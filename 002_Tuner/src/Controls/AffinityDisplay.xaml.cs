/*
 * Shows a list of AffinityCore items for two ulong masks, GroupAffinity and AppAffinity, which are
 * held as WPF dependency properties. A change to either mask runs RefreshCores on that control.
 * RefreshCores passes the shared Cores collection and both current masks to
 * AffinityUtility.RefreshCores, then counts the cores that are off.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Tuner.Common;

namespace Tuner.Controls
{
    /// <summary>
    /// Логика взаимодействия для AffinityDisplay.xaml
    /// </summary>
    public partial class AffinityDisplay : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Keep this one instance for the control's lifetime. CoreDisplay is given this object only
        /// in the constructor, so a new collection would not reach the view.
        /// </summary>
        public ObservableCollection<AffinityCore> Cores = new ObservableCollection<AffinityCore> { };

        public AffinityDisplay()
        {
            InitializeComponent();
            CoreDisplay.ItemsSource = Cores;
        }

        private void RefreshCores()
        {
            AffinityUtility.RefreshCores(Cores, GroupAffinity, AppAffinity);

            if (Cores.Count > 0)
            {
                double disabled = 0;
                int totalCores = Cores.Count;

                foreach (AffinityCore core in Cores)
                {
                    if (!core.On) disabled++;
                }

                // Example: 2 of 8 cores off gives 2 / 8 * 100 = 25. Because disabled is a double,
                // the division is not truncated to 0.
                double disabledPercent = disabled / totalCores * 100;
            }
        }

        #region Dependency Properties

        public static readonly DependencyProperty AppAffinityProperty =
            DependencyProperty.Register("AppAffinity", typeof(object),
            typeof(AffinityDisplay), new PropertyMetadata((ulong)0, OnDepPropertyChanged));

        public static readonly DependencyProperty GroupAffinityProperty =
            DependencyProperty.Register("GroupAffinity", typeof(object),
            typeof(AffinityDisplay), new PropertyMetadata((ulong)0, OnDepPropertyChanged));

        public ulong AppAffinity
        {
            get
            {
                // The property is registered as object, so the stored value may not be a boxed
                // ulong. Unboxing then throws, and the getter returns 0 instead.
                try { return (ulong)(this.GetValue(AppAffinityProperty)); }
                catch { return 0; }
            }
            set => SetValue(AppAffinityProperty, value);
        }

        public ulong GroupAffinity
        {
            get
            {
                try { return (ulong)(this.GetValue(GroupAffinityProperty)); }
                catch { return 0; }
            }
            set => SetValue(GroupAffinityProperty, value);
        }

        #endregion Dependency Properties

        /// <summary>
        /// WPF calls this for both properties, so a change to either mask refreshes using the other
        /// mask's current value.
        /// </summary>
        private static void OnDepPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is AffinityDisplay control)
            {
                control.RefreshCores();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
