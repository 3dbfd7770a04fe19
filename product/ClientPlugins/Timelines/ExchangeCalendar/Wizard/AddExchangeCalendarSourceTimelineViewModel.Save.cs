/*
 * Part of the wizard's view model that turns its form fields and the signed-in Office 365
 * credentials into an Exchange calendar timeline, then hands that timeline to the wizard state to
 * be added, or updated when an existing one is being edited.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public partial class AddExchangeCalendarSourceTimelineViewModel
    {
        /// <summary>
        /// Saves the wizard's timeline, a new one or the edited one, with the signed-in
        /// credentials written into it. False, with Error set, when nothing is signed in or the
        /// save throws.
        /// </summary>
        private bool TrySaveTimeline()
        {
            try
            {
                // This check runs before any timeline is created or changed, so a missing sign-in
                // leaves State untouched.
                if (_credentials.AccessToken == null)
                {
                    Error = new InvalidOperationException("Sign in to Office 365 before saving the timeline.");
                    return false;
                }

                // A timeline of another type fails this cast; the InvalidCastException is caught
                // below and ends up in Error.
                var timeline = (ExchangeCalendarTimeline)(State.EditedTimeline ?? _timelineFactory.Create(
                    ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ExchangeCalendarLoaderPluginConstants.TimelineTypeName));
                timeline.DisplayName = Title;
                // UpdateInterval holds whole seconds as text, so "300" gives five minutes; text
                // that is not a number throws here and is reported through Error.
                timeline.UpdateInterval = TimeSpan.FromSeconds(int.Parse(UpdateInterval));
                timeline.Color = GetColor();
                timeline.AccessToken = _credentials.AccessToken;
                timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_credentials.ValidUntilUtc);
                // Each element of the credentials' cache is copied into an int array, one value
                // per element.
                timeline.SerializedTokenCache = _credentials.SerializedTokenCache.Select(x => (int)x).ToArray();
                timeline.SerializedTokenCacheFormat = _credentials.SerializedTokenCacheFormat;

                // The same object is written back when editing, and added only when the wizard was
                // opened without a timeline.
                if (State.EditedTimeline == null)
                    State.AddTimeline(timeline);
                else
                    State.UpdateTimeline(timeline);
                return true;
            }
            catch (Exception ex)
            {
                Error = ex;
                ApplicationLog.WriteError(ex);
                return false;
            }
        }
    }
}
