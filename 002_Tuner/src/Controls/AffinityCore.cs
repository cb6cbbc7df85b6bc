/*
 * Holds one core's state for display. On and Dim raise PropertyChanged on every set, even when the
 * value is unchanged, so bound templates update. Id and BitIndex notify nothing.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Tuner.Controls
{
    public class AffinityCore : INotifyPropertyChanged
    {
        private bool _on;
        private int _dim;

        public bool On
        {
            get => _on;
            set
            {
                _on = value;
                NotifyPropertyChanged();
            }
        }

        public int Dim
        {
            get => _dim;
            set
            {
                _dim = value;
                NotifyPropertyChanged();
            }
        }

        public string Id
        {
            get;
            set;
        }

        public int BitIndex
        {
            get;
            set;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the setter of On raises the
        /// event for "On" without passing a string.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
