/*
 * Keeps a moving average of the last N values added, using a fixed-size ring buffer and a running
 * total. It raises PropertyChanged for Average and LastValue so bound views update. Add and both
 * Clear methods share one lock.
 */
using System.ComponentModel;

namespace Tuner
{
    class RunningAverage : INotifyPropertyChanged
    {

    #region Public Methods

    /// <summary>
    /// A size of 0 makes the first Add fail on the empty buffer, and a negative size fails when the
    /// array is created.
    /// </summary>
    public RunningAverage(int size)
    {
        window_size = size;
        item_ptr = 0;
        total = 0.0;
        IsFull = false;

        numbers = new double[window_size];
        Average = 0.0;
    }

    /// <summary>
    /// Both properties raise PropertyChanged only when the value actually changes.
    /// </summary>
    public double Average { 
            get { return _avg; }
            set {
                if (value != _avg)
                {
                    _avg = value;
                    OnPropertyChanged("Average");
                }
            }
    }

    public double LastValue {
        get { return _lastValue; }
        set
        {
            if (value != _lastValue)
            {
                _lastValue = value;
                OnPropertyChanged("LastValue");
            }
        }
    }

    public bool IsFull { get; private set; }

    /// <summary>
    /// Removes the overwritten slot's value from the total and adds the new one, so each call costs
    /// the same for any window size. Before the first wrap it divides by the count so far. Size 3:
    /// adding 3 then 6 gives 4.5; adding 9 wraps, sets IsFull and gives 6; adding 12 replaces the
    /// 3, giving 27/3 = 9.
    /// </summary>
    public double Add(double item)
    {
        // PropertyChanged handlers run while this lock is held.
        lock (syncobj)
        {
            total -= numbers[item_ptr];
            LastValue  = numbers[item_ptr] = item;
            total += numbers[item_ptr++];

            if (item_ptr >= window_size)
            {
                item_ptr = 0;
                IsFull = true;
                Average = total / window_size;
            }
            else
            {
                Average = total / (IsFull ? window_size : item_ptr);
            }
        }
        return Average;
    }

    /// <summary>
    /// This is the only place the window size changes. All history is discarded.
    /// </summary>
    public void Clear(int newSize) {
        lock (syncobj)
        {
            window_size = newSize;
            Clear();
        }
    }

    public void Clear()
    {
        lock (syncobj)
        {
            item_ptr = 0;
            total = 0.0;
            IsFull = false;

            numbers = new double[window_size];
            Average = 0.0;
        }
    }

    #endregion

    #region Private Methods
    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChangedEventHandler handler = PropertyChanged;
        if (handler != null)
        {
            var eventArgs = new PropertyChangedEventArgs(propertyName);
            handler(this, eventArgs);
        }
    }
    #endregion

    #region Private Members
    private int window_size, item_ptr;
    private double total;
    private double[] numbers;
    private object syncobj =  new object();
    private double _lastValue;
    private double _avg;
    #endregion
    }

}
