/*
 * Code-behind for the wizard page view; it only loads the XAML-defined component tree.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    using Finkit.ManicTime.Client.Main.Views;
    
    public partial class AddExchangeCalendarSourceTimelineView : ViewControl {
        public AddExchangeCalendarSourceTimelineView() {
            this.InitializeComponent();
        }
    }
}
