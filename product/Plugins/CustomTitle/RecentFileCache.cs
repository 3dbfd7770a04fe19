using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// Keeps the last document of one application window. Asked for another window, it forgets
    /// it, together with the count of jump-list lookups that found no path.
    /// </summary>
    public class RecentFileCache
    {
        private const int JumpListFileRetries = 3;

        private ApplicationInfo _application;
        private DocumentInfo _document;
        private int _jumpListFileTries;

        public DocumentInfo GetOrClearFromCache(ApplicationInfo application)
        {
            if (_application == null
                || _application.ProcessId != application.ProcessId
                || _application.ProcessName != application.ProcessName
                || _application.WindowTitle != application.WindowTitle)
            {
                _application = application;
                _document = null;
                _jumpListFileTries = 0;
            }

            return _document;
        }

        public void Cache(ApplicationInfo application, DocumentInfo document)
        {
            _application = application;
            _document = document;
        }

        /// <summary>
        /// Counts one more lookup when asked to; true once the window has had its tries.
        /// </summary>
        public bool CheckJumpListFileRetryExceeded(bool countThisTry)
        {
            if (countThisTry)
                _jumpListFileTries++;

            return _jumpListFileTries >= JumpListFileRetries;
        }
    }
}
