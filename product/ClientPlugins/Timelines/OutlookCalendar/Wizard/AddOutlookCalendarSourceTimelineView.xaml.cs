/*
 * Code-behind for the add-Outlook-calendar wizard view, which only loads its XAML layout.
 */
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public partial class AddOutlookCalendarSourceTimelineView : ViewControl
{
    public AddOutlookCalendarSourceTimelineView()
    {
        this.InitializeComponent();
    }
}
