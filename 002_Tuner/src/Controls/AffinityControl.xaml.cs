using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Tuner.Settings;

namespace Tuner.Controls
{
    /// <summary>
    /// The per-core target and other affinity of a profile; each click writes the mask back to
    /// the profile. The profile is set again whenever it changes or is reset, and AffinityEditor
    /// enables this control only for the Custom thread model.
    /// </summary>
    public partial class AffinityControl : UserControl
    {
        /// <summary>
        /// The processors of this machine's group, at most 64.
        /// </summary>
        private static readonly ulong GroupMask = Environment.ProcessorCount >= 64
            ? ulong.MaxValue : (1UL << Environment.ProcessorCount) - 1;

        private readonly ObservableCollection<AffinityCore> _target = new ObservableCollection<AffinityCore>();
        private readonly ObservableCollection<AffinityCore> _other = new ObservableCollection<AffinityCore>();
        private IMutableProfileDetails _profile;

        public AffinityControl()
        {
            InitializeComponent();
            TargetCores.ItemsSource = _target;
            OtherCores.ItemsSource = _other;
        }

        public IMutableProfileDetails Profile
        {
            get => _profile;
            set
            {
                _profile = value;
                AffinityUtility.RefreshCores(_target, GroupMask, _profile?.TargetAffinity ?? 0);
                AffinityUtility.RefreshCores(_other, GroupMask, _profile?.OtherAffinity ?? 0);
            }
        }

        /// <summary>
        /// A core's ToggleButton has already switched its On when the click bubbles up here.
        /// </summary>
        private void Core_Click(object sender, RoutedEventArgs e)
        {
            if (_profile == null) return;
            if (sender == TargetCores)
            {
                _profile.TargetAffinity = AffinityUtility.GetMask(_target);
            }
            else
            {
                _profile.OtherAffinity = AffinityUtility.GetMask(_other);
            }
        }
    }
}
