/*
 * Hosts the affinity editor for an EditorModel. Setting Model makes it the DataContext, hands its
 * Profile to AffinityControl and subscribes to its changes, so a later Profile change is forwarded
 * the same way. Text blocks are rescaled whenever visibility changes.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Tuner.Common;

namespace Tuner.Controls
{
    /// <summary>
    /// Interaction logic for AffinityEditor.xaml
    /// </summary>
    public partial class AffinityEditor : UserControl, INotifyPropertyChanged, IEditorPart
    {
        private EditorModel _model;

        public event PropertyChangedEventHandler PropertyChanged;

        public EditorModel Model
        {
            get => _model;
            set
            {
                // Unsubscribe the previous model first, so its later changes no longer reach this
                // editor and a reassigned model is not handled twice.
                if (_model != null)
                {
                    _model.PropertyChanged -= Model_PropertyChanged;
                }
                _model = value;

                DataContext = _model;
                AffinityControl.Profile = Model.Profile;

                Model.PropertyChanged += Model_PropertyChanged;
                NotifyPropertyChanged();
            }
        }

        private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The property name is matched as a string, so only the "Profile" notification updates
            // AffinityControl.
            if (e.PropertyName == "Profile" )
            {
                AffinityControl.Profile= Model.Profile;
            }
        }

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public AffinityEditor()
        {
            InitializeComponent();
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Queued on the dispatcher at Render priority rather than run inline, so the scaling
            // happens after this handler has returned.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                TextScaleFactor.ScaleTransformTextBlocks(this);
            }), DispatcherPriority.Render);
        }
    }
}
