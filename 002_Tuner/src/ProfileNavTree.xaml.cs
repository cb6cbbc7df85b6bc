using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Tuner.Settings;

namespace Tuner
{
    /// <summary>
    /// The tree of the global profile and each application with its profiles. A change of
    /// selection raises PropertyChanged("SelectedProfile"); a change of any node's unsaved state
    /// raises PropertyChanged("HasChanges").
    /// </summary>
    public partial class ProfileNavTree : UserControl, INotifyPropertyChanged
    {
        private readonly ObservableCollection<Node> _nodes = new ObservableCollection<Node>();
        private Node _selected;
        private bool _adminDisabled;
        private bool _reloading;

        public event PropertyChangedEventHandler PropertyChanged;

        public ProfileNavTree()
        {
            InitializeComponent();
            Tree.ItemsSource = _nodes;
        }

        public bool AdminDisabled
        {
            get => _adminDisabled;
            set
            {
                _adminDisabled = value;
                Tree.IsEnabled = !value;
            }
        }

        public bool HasChanges => _nodes.Any(n => n.HasChanges);

        public IMutableAppDetails SelectedApp => ((_selected as AppNode) ?? (_selected?.Parent as AppNode))?.App;

        public IMutableProfileDetails SelectedProfile => (_selected as ProfileNode)?.Profile;

        public bool IsSelectionGlobal() => _selected != null && _selected.IsGlobal;

        /// <summary>
        /// The profile nodes with unsaved changes, the global one included.
        /// </summary>
        public List<ProfileNode> GetDirtyNodes()
        {
            return ProfileNodes().Where(n => n.HasChanges).ToList();
        }

        /// <summary>
        /// Selects the node of the profile with the same Id, and raises the selection change.
        /// </summary>
        public void SetSelectedProfile(IMutableProfileDetails profile)
        {
            if (_nodes.Count == 0) Reload();
            ProfileNode node = ProfileNodes().FirstOrDefault(n => n.Profile.Id == profile.Id);
            if (node == null) return;

            var parentItem = node.Parent == null ? null : Tree.ItemContainerGenerator.ContainerFromItem(node.Parent) as TreeViewItem;
            if (parentItem != null)
            {
                parentItem.IsExpanded = true;
                parentItem.UpdateLayout();
            }
            var generator = parentItem == null ? Tree.ItemContainerGenerator : parentItem.ItemContainerGenerator;
            if (generator.ContainerFromItem(node) is TreeViewItem item)
            {
                // Raises SelectedItemChanged, which does the rest.
                item.IsSelected = true;
            }
            else
            {
                Select(node);
            }
        }

        public void DoAddApp()
        {
            MainWindow.GetMainWindow().DoAddApp();
            Reload();
        }

        private IEnumerable<ProfileNode> ProfileNodes()
        {
            return _nodes.OfType<ProfileNode>().Concat(_nodes.SelectMany(n => n.Children).OfType<ProfileNode>());
        }

        /// <summary>
        /// Rebuilds the tree from the stored profiles. Nothing is selected afterwards, and no
        /// selection change is raised meanwhile.
        /// </summary>
        private void Reload()
        {
            _reloading = true;
            foreach (Node n in _nodes) n.PropertyChanged -= Node_PropertyChanged;
            _nodes.Clear();

            _nodes.Add(new ProfileNode
            {
                IsGlobal = true,
                Label = Properties.Resources.GlobalSettings,
                Profile = LocalProfiles.Instance.GlobalSettings
            });
            foreach (IMutableAppDetails app in LocalProfiles.Instance.GetMutableAppList())
            {
                var appNode = new AppNode { App = app };
                foreach (IMutableProfileDetails profile in app.GetMutableProfiles())
                {
                    appNode.Children.Add(new ProfileNode { Parent = appNode, Profile = profile });
                }
                _nodes.Add(appNode);
            }
            foreach (Node n in _nodes) n.PropertyChanged += Node_PropertyChanged;

            _selected = null;
            _reloading = false;
        }

        private void Select(Node node)
        {
            _selected = node;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedProfile)));
        }

        private void Node_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "HasChanges")
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasChanges)));
            }
        }

        private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (!_reloading) Select(e.NewValue as Node);
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsaved edits live in the nodes' profiles, so the tree is kept while there are any.
            if (IsVisible && !HasChanges) Reload();
        }
    }
}
