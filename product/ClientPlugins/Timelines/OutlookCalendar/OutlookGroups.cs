/*
 * OutlookGroups is a List<Group> that holds the groups built from Outlook categories plus one
 * current default group, which GetGroup uses whenever an appointment's categories are empty or
 * match no listed group by name. SetDefaultGroup must be called before GetGroup, because GetGroup
 * throws while no default is set. Each SetDefaultGroup call replaces the previous default in the
 * list. MapOutlookColorToColor turns an Outlook category color index from 0 to 25 into a color
 * value through ColorHelper.
 */
using Finkit.ManicTime.Plugins.Groups;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Derives from List so callers can use Add and Contains on it directly.
    /// </summary>
    public class OutlookGroups : System.Collections.Generic.List<Group>
    {
        /// <summary>
        /// Stays null until SetDefaultGroup is first called.
        /// </summary>
        private Group m_defaultGroup;
        public Group DefaultGroup
        {
            get
            {
                return m_defaultGroup;
            }
        }

        /// <summary>
        /// Resets the DefaultGroup to a new one.
        /// If the previous one was inside the group list, it is removed
        /// and the new one is added.
        /// </summary>
        /// <param name="defaultGroup"></param>
        public void SetDefaultGroup(Group defaultGroup)
        {
            // On the first call the field is null, so nothing is removed; afterwards the first
            // entry equal to the old default is removed.
            if (Contains(m_defaultGroup))
            {
                Remove(m_defaultGroup);
            }

            m_defaultGroup = defaultGroup;
            // The default goes to the end, after the category groups, so a category with the same
            // name as the calendar is found first by GetGroup.
            Add(m_defaultGroup);
        }

        /// <summary>
        /// Converts an outlook assigned color to a color used by ManicTime.
        /// </summary>
        /// <param name="outlookColor">Outlook color. Value must be between 0-25, inclusive.</param>
        /// <returns></returns>
        public static int MapOutlookColorToColor(int outlookColor)
        {
            // Each index from 0 to 25 maps to one fixed RGB triple; for example index 0 gives
            // RgbValuesToColor(251, 173, 173).
            switch (outlookColor)
            {
                case 0:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(251, 173, 173);
                case 1:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(245, 245, 15);
                case 2:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(138, 240, 138);
                case 3:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(25, 227, 227);
                case 4:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(97, 146, 239);
                case 5:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(165, 90, 229);
                case 6:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(234, 90, 232);
                case 7:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(229, 107, 61);
                case 8:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(245, 190, 39);
                case 9:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(235, 245, 15);
                case 10:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(168, 240, 168);
                case 11:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(0, 245, 232);
                case 12:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(122, 183, 239);
                case 13:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(183, 122, 239);
                case 14:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(240, 122, 240);
                case 15:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(245, 140, 103);
                case 16:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(250, 212, 86);
                case 17:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(245, 245, 137);
                case 18:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(194, 245, 194);
                case 19:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(136, 247, 247);
                case 20:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(183, 213, 250);
                case 21:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(218, 183, 250);
                case 22:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(250, 175, 250);
                case 23:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(250, 196, 176);
                case 24:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(251, 226, 175);
                case 25:
                    return Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(251, 245, 189);
                default:
                    // Any other value, negative ones included, throws.
                    throw new System.ArgumentOutOfRangeException("outlookColor");
            }
        }

        public Group GetGroup(string categories)
        {
            // Guards against use before SetDefaultGroup.
            if (DefaultGroup == null)
            {
                throw new System.Exception("DEFAULT GROUP IS NULL");
            }

            if (string.IsNullOrEmpty(categories))
            {
                return DefaultGroup;
            }

            // Only the first comma-separated category is used, trimmed: "Red Category, Blue
            // Category" gives "Red Category".
            string category = categories.Split(',').First().Trim();
            // Matching is an exact, case-sensitive comparison with DisplayName, and when no group
            // matches the default group is returned.
            return this.FirstOrDefault(group => group.DisplayName == category) ?? DefaultGroup;
        }
    }
}
