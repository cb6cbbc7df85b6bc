/*
 * Creates a process affinity monitor and exposes the default collection view of its process list
 * for binding. Because it is the default view, sorting or filtering it affects every other binding
 * to the same collection.
 */
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Data;
using Tuner.Common;

namespace Tuner.ViewModels
{
    public class SystemAffinityPreviewViewModel : ViewModelBase
    {
        public ProcessAffinityMonitor Monitor { get; private set; }
        public ICollectionView processData { get; set; }
        // Sorting behavior reference
        private GridViewColumnHeader listViewSortCol = null;
        private SortAdorner listViewSortAdorner = null;

        public SystemAffinityPreviewViewModel()
        {
            Monitor = new ProcessAffinityMonitor();
            processData =  CollectionViewSource.GetDefaultView(Monitor.Processes);
        }
    }
}
