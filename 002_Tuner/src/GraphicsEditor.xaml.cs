using System.Windows.Controls;

namespace Tuner
{
    /// <summary>
    /// The Graphics tab: the profile's GFX setting, handed to the graphics driver as it is.
    /// </summary>
    public partial class GraphicsEditor : UserControl, IEditorPart
    {
        public EditorModel Model { get => DataContext as EditorModel; set => DataContext = value; }

        public GraphicsEditor()
        {
            InitializeComponent();
        }
    }
}
