using System.Windows.Controls;

namespace Tuner
{
    /// <summary>
    /// The Process tab: the profile's thread model and launch fields, and the app's program.
    /// </summary>
    public partial class ProcessEditor : UserControl, IEditorPart
    {
        public EditorModel Model { get => DataContext as EditorModel; set => DataContext = value; }

        public ProcessEditor()
        {
            InitializeComponent();
        }
    }
}
