/*
 * A tree node stands for one profile, normally placed under an AppNode. All instances share one
 * icon, which is converted once from a GDI bitmap resource. The node listens to its profile's
 * change events. When HasChanges changes, it makes the parent AppNode recompute its state and then
 * raises its own notification. The label is an override string if one was set, and the profile
 * name otherwise.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Tuner.Natives;
using Tuner.Properties;

namespace Tuner
{
    public class ProfileNode : Node
    {
        private Tuner.Settings.IMutableProfileDetails _profile;
        private string _labelOverride;
        public override bool IsDisabled
        {
            get
            {
                return false;
            }
            set
            {
                // do nothing - profiles can't be disabled separately
            }
        }
        public override string ImageText
        {
            get
            {
                return null;
            }
            set
            {
                /* do nothing */
            }
        }

        /// <summary>
        /// Set up once per type, so every profile node returns the same BitmapSource instance.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapSource sIcon = CreateBitmapSourceFromBitmap(Resources.ProfileIco);
        public static BitmapSource CreateBitmapSourceFromBitmap(System.Drawing.Bitmap bitmap)
        {
            // GetHbitmap creates a GDI handle, and the finally block deletes it whether or not the
            // conversion throws, so no handle leaks.
            IntPtr hBitmap = bitmap.GetHbitmap();

            try
            {
                return Imaging.CreateBitmapSourceFromHBitmap(
                    hBitmap,
                    IntPtr.Zero,
                    Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                Tuner.Natives.Gdi32.DeleteObject(hBitmap);
            }
        }

        public Tuner.Settings.IMutableProfileDetails Profile
        {
            get { return _profile; }

            set
            {
                if (_profile != null)
                {
                    // Detach from the old profile so it no longer drives this node's
                    // notifications.
                    _profile.PropertyChanged -= Profile_PropChange;
                }
                _profile = value;
                // The new value must not be null, because the handler is attached to it directly.
                _profile.PropertyChanged += Profile_PropChange;
            }
        }

        /// <summary>
        /// Detaches the handler if a profile is still attached when the node is finalized.
        /// </summary>
        ~ProfileNode()
        {
            if (_profile != null)
            {
                _profile.PropertyChanged -= Profile_PropChange;
            }
        }

        private void Profile_PropChange(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "HasChanges")
            {
                // The parent recomputes first, so its HasChanges already includes this profile
                // when this node's own notification goes out.
                AppNode parent = this.Parent as AppNode;
                if (parent != null)
                {
                    parent.UpdateChangedState();
                }
                NotifyPropertyChanged("HasChanges");
            }
        }

        public override bool IsProfile { get { return true; } }

        public override BitmapSource Image
        {
            get { return sIcon; }
        }

        public override bool HasChanges
        {
            get
            {
                // Reads straight from the profile, so Profile must be set before this is queried.
                return Profile.HasChanges;
            }
            set
            {
                /* do nothing */
            }
        }

        public override string Label
        {
            get 
            {
                // A non-null override wins; assigning null through the setter brings the profile
                // name back.
                if (_labelOverride != null) return _labelOverride;
                if (Profile != null) return Profile.ProfileName;
                else return "";
            }
            set
            {
                _labelOverride = value;
            }
        }
    }
}
