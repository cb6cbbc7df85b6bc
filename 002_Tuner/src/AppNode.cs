/*
 * A tree node stands for one application and shows that application's label, image and image text,
 * with an empty string or null when no application is attached. While an application is attached,
 * the node listens to its change events and passes on only the IsDisabled change. HasChanges is
 * worked out by UpdateChangedState from the ProfileNode children, which call it whenever their own
 * profile's HasChanges changes.
 */
using System.ComponentModel;
using System.Windows.Media.Imaging;

namespace Tuner
{
    public class AppNode : Node
    {
        private Tuner.Settings.IMutableAppDetails _app;
        public Tuner.Settings.IMutableAppDetails App
        {
            get { return _app; }

            set
            {
                // Detaching from the previous application before swapping stops the old object
                // from raising IsDisabled notifications into this node.
                if (_app != null)
                {
                    _app.PropertyChanged -= App_PropertyChanged;
                }
                _app = value;
                if (_app != null)
                {
                    _app.PropertyChanged += App_PropertyChanged;
                }
                NotifyPropertyChanged("App");
            }
        }
        public override bool IsDisabled
        {
            get
            {
                // With no application attached, the node reports itself as enabled.
                return _app == null ? false : _app.IsDisabled;
            }
            // The setter ignores its value, because the disabled state is read from the attached
            // application.
            set
            {
            }
        }

        private void App_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsDisabled") NotifyPropertyChanged(e.PropertyName);
        }

        public override bool HasChanges { get; set; }

        public override string ImageText
        {
            get 
            {
                return (App == null) ? "" : App.ImageName;
            }

            set { }
        }

        public override bool IsProfile { get { return false; } }

        public override BitmapSource Image
        {
            get 
            {
                return (App == null) ? null : App.Image;
            }
        }

        public override string Label
        {
            get
            {
                return (App == null) ? "" : App.FullName;
            }
            set { }
        }
        /// <summary>
        /// Any ProfileNode child with changes makes the result true; other child types are skipped,
        /// and with no children the result is false.
        /// </summary>
        public void UpdateChangedState()
        {
            bool newState = false;

            foreach (Node child in Children)
            {
                ProfileNode profileNode = child as ProfileNode;
                if (profileNode != null)
                {
                    if (profileNode.HasChanges)
                    {
                        newState = true;
                        break;
                    }
                }
            }

            // A notification is raised only when the value flips, so repeated calls that give the
            // same result stay silent.
            if (this.HasChanges != newState)
            {
                this.HasChanges = newState;
                NotifyPropertyChanged("HasChanges");
            }
        }
    }
}
