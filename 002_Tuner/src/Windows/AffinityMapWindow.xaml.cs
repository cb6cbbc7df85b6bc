using System.Windows;
using Tuner.ViewModels;

namespace Tuner.Windows
{
    /// <summary>
    /// Shows one process's affinity over the cores of its processor group.
    /// </summary>
    public partial class AffinityMapWindow : Window
    {
        public AffinityMapWindow(string text, ulong groupAffinity, ulong appAffinity)
        {
            InitializeComponent();
            DataContext = new AffinityMapWindowViewModel(text, groupAffinity, appAffinity);
        }
    }
}
