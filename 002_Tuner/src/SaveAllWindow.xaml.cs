using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Tuner.Settings;

namespace Tuner
{
    /// <summary>
    /// Lists the profiles with unsaved changes. Save and Discard return true, so the caller may
    /// leave the page; Cancel returns false.
    /// </summary>
    public partial class SaveAllWindow : Window
    {
        private readonly List<ProfileNode> _nodes;

        public SaveAllWindow(IEnumerable<Node> nodes)
        {
            InitializeComponent();
            _nodes = nodes.OfType<ProfileNode>().ToList();
            NodeList.ItemsSource = _nodes;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (ProfileNode node in _nodes)
            {
                node.Profile.SaveChanges();
            }
            LocalProfiles.Instance.Save();
            DialogResult = true;
        }

        private void DiscardButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (ProfileNode node in _nodes)
            {
                node.Profile.ResetChanges();
            }
            DialogResult = true;
        }
    }
}
