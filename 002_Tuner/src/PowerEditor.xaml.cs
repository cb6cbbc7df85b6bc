using System;
using System.Windows;
using System.Windows.Controls;
using Tuner.Optimization;

namespace Tuner
{
    /// <summary>
    /// The Power tab: the profile's power plan, picked from the plans Windows has. An empty plan
    /// leaves the power plan alone.
    /// </summary>
    public partial class PowerEditor : UserControl, IEditorPart
    {
        /// <summary>
        /// True from the user's pick of a plan until the page saves or discards it. While it is
        /// set the plan list is not reloaded, so the pick stays shown.
        /// </summary>
        public bool _userIsEditing;

        public EditorModel Model { get => DataContext as EditorModel; set => DataContext = value; }

        public PowerEditor()
        {
            InitializeComponent();
            LoadPlans();
        }

        private void LoadPlans()
        {
            PlanBox.Items.Clear();
            PlanBox.Items.Add(new ComboBoxItem { Content = "Don't change", Tag = Guid.Empty });
            try
            {
                foreach (var plan in PowerSettings.Instance.PowerPlans)
                {
                    PlanBox.Items.Add(new ComboBoxItem { Content = plan.name, Tag = plan.guid });
                }
            }
            catch (Exception e)
            {
                Log.Instance.Error("Unable to read the power plans", e);
            }
            // The items are rebuilt, so the selection is taken again from the profile.
            PlanBox.GetBindingExpression(ComboBox.SelectedValueProperty)?.UpdateTarget();
        }

        private void PlanBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (PlanBox.IsDropDownOpen || PlanBox.IsKeyboardFocusWithin)
            {
                _userIsEditing = true;
            }
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible && !_userIsEditing)
            {
                LoadPlans();
            }
        }
    }
}
