/*
 * Pairs an AutomaticDestination with a DateTime as an immutable value: the constructor sets both,
 * and read-only properties expose them.
 */
using JumpList.Automatic;
using System;

namespace Plugins.CustomTitle
{
    public class AutomaticDestinationWithTimestamp
    {
        private readonly AutomaticDestination automaticDestination;
        private readonly DateTime timestamp;

        public AutomaticDestination AutomaticDestination => automaticDestination;

        public DateTime Timestamp => timestamp;

        /// <summary>
        /// Stores both arguments as given, with no checks, so either may be a null or default
        /// value.
        /// </summary>
        public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime timestamp)
        {
            this.automaticDestination = automaticDestination;
            this.timestamp = timestamp;
        }
    }
}
