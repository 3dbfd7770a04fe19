/*
 * Code-behind for the Outlook calendar wizard page view; the constructor only loads the page's
 * XAML-defined components.
 */
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.Views;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public partial class EditView : WizardView
    {
        public EditView()
        {
            InitializeComponent();
        }
    }
}
