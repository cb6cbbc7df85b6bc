/*
 * Abstract base for items in a tree of nodes: each node keeps its parent, a list of children and
 * selection and global flags, and subclasses supply the label, image, profile and change state.
 * Subclasses call NotifyPropertyChanged to tell bindings that a value changed.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Media.Imaging;

namespace Tuner
{
    public abstract class Node : INotifyPropertyChanged
    {
        public Node Parent { get; set; }
        public bool IsSelected { get; set; }
        public bool IsGlobal { get; set; }

        /// <summary>
        /// The same collection instance is returned by Children for the node's whole life, so
        /// bindings to it see added and removed children.
        /// </summary>
        public ObservableCollection<Node> _children = new ObservableCollection<Node>();
        public ObservableCollection<Node> Children { get { return _children; } }

        public abstract string Label { get; set; }
        public abstract BitmapSource Image { get; }
        public abstract bool IsDisabled { get; set; }
        public abstract bool IsProfile { get; }
        public abstract bool HasChanges { get; set; }
        public abstract string ImageText { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// With no argument, CallerMemberName fills in the name of the calling property.
        /// </summary>
        protected void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
