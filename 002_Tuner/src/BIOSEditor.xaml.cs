using System.Windows.Controls;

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
    }
}
