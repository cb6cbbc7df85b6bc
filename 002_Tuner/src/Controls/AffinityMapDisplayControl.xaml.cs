/*
 * Displays the cores described by two ulong masks, GroupAffinity and AppAffinity, through the
 * Cores collection bound to CoreDisplay. Setting either dependency property triggers
 * OnDepPropertyChanged. That rebuilds through AffinityUtility.RefreshCores with both current
 * masks, then works out what share of the cores is off. The steps follow AffinityDisplay, with
 * this class as the owner type of the properties.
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
    /// Логика взаимодействия для AffinityMapDisplayControl.xaml
    /// </summary>
    public partial class AffinityMapDisplayControl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// CoreDisplay is given this instance once in the constructor. Assigning a new collection
        /// later would leave the view on the old one.
        /// </summary>
        public ObservableCollection<AffinityCore> Cores = new ObservableCollection<AffinityCore> { };

        public AffinityMapDisplayControl()
        {
            InitializeComponent();
            CoreDisplay.ItemsSource = Cores;
        }

        private void RefreshCores()
        {
            AffinityUtility.RefreshCores(Cores, GroupAffinity, AppAffinity);

            // Stays 0 when there are no cores, which avoids dividing by a zero count. For example,
            // 3 off out of 12 gives 25.
            double percentDisabled = 0;

            if (Cores.Count > 0)
            {
                double disabled = 0;
                int totalCores = Cores.Count;

                foreach (AffinityCore core in Cores)
                {
                    if (!core.On)
                    {
                        disabled++;
                    }
                }

                percentDisabled = disabled / totalCores * 100;
            }
        }

        #region Dependency Properties

        /// <summary>
        /// The owner type is this class, so WPF calls OnDepPropertyChanged with this control as the
        /// sender and the type check there matches. The default is a boxed ulong 0.
        /// </summary>
        public static readonly DependencyProperty AppAffinityProperty =
            DependencyProperty.Register("AppAffinity", typeof(object),
            typeof(AffinityMapDisplayControl), new PropertyMetadata((ulong)0, OnDepPropertyChanged));

        public static readonly DependencyProperty GroupAffinityProperty =
            DependencyProperty.Register("GroupAffinity", typeof(object),
            typeof(AffinityMapDisplayControl), new PropertyMetadata((ulong)0, OnDepPropertyChanged));

        public ulong AppAffinity
        {
            get
            {
                // Registered as object, so a value of another type fails to unbox to ulong. The
                // catch then yields 0.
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
        /// Must be static for PropertyMetadata. It is shared by both properties, so either mask
        /// changing refreshes with the other's current value.
        /// </summary>
        private static void OnDepPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is AffinityMapDisplayControl control)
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
