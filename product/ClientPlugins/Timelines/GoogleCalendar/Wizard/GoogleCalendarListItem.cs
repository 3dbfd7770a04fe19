/*
 * Row model for the Google calendar wizard's list: id, summary, description and colour are plain
 * properties, and only IsChecked raises PropertyChanged, so a bound checkbox follows changes made
 * from code.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard;

/// <summary>
/// This is a wizard row: one calendar of the account with its checked state.
/// </summary>
public class GoogleCalendarListItem : INotifyPropertyChanged
{
    private bool _isChecked;
    public bool IsChecked
    {
        get { return _isChecked; }
        set
        {
            // Setting the value it already has raises no event.
            if (_isChecked != value)
            {
                _isChecked = value;
                OnPropertyChanged(nameof(IsChecked));
            }
        }
    }

    public string Summary { get; set; }
    public string Id { get; set; }
    public string Description { get; set; }
    public SolidColorBrush BackgroundColor { get; set; }

    /// <summary>
    /// The empty handler means PropertyChanged is never null, so OnPropertyChanged can invoke it
    /// without a subscriber check.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged = delegate { };

    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }
}
