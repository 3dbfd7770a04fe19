/*
 * Wraps one Outlook calendar folder with a checked flag for a bindable list, raising
 * PropertyChanged when either value changes.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public class OutlookCalendarModelItem : INotifyPropertyChanged
{

    private bool _isChecked;
    public bool IsChecked
    {
        get { return _isChecked; }
        set
        {
            // Setting the same value raises no event.
            if (_isChecked != value)
            {
                _isChecked = value;
                OnPropertyChanged(nameof(IsChecked));
            }
        }
    }
    private OutlookCalendarFolder _outlookCalendarFolder;
    public OutlookCalendarFolder OutlookCalendarFolder
    {
        get { return _outlookCalendarFolder; }
        set
        {
            // This compares by reference, so assigning a distinct folder object notifies even if
            // it holds equal data.
            if (!ReferenceEquals(_outlookCalendarFolder, value))
            {
                _outlookCalendarFolder = value;
                OnPropertyChanged(nameof(OutlookCalendarFolder));
            }
        }
    }

    /// <summary>
    /// It is initialised to an empty delegate so OnPropertyChanged can invoke it without a null
    /// check when there are no subscribers.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged = delegate { };

    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }
}
