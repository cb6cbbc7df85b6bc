using System.Windows;
using System.Windows.Controls;
using Tuner.Optimization;
using Tuner.Windows;

namespace Tuner
{
    /// <summary>
    /// The BIOS tab: Hyper-Threading and NUMA of the profile.
    /// </summary>
    public partial class BIOSEditor : UserControl, IEditorPart
    {
        public EditorModel Model { get => DataContext as EditorModel; set => DataContext = value; }

        public BIOSEditor()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sends the saved profile's values to the firmware and tells the user when they take
        /// effect only after a restart.
        /// </summary>
        public void ApplySettings()
        {
            if (Optimizer.GetInstance().ApplyBIOSSettings(Model.Profile))
            {
                new GenericModalWindow("Restart needed", "The BIOS changes take effect after a restart.", GenericModalWindow.ModalResult.OK)
                {
                    Owner = Application.Current.MainWindow
                }.ShowDialog();
            }
        }
    }
}
