/*
 * Reports which Microsoft Project file is open so the tracker can record it as a document. The
 * registrator puts one MsProjectRetriever into the service registry under IDocumentRetreiver. The
 * retriever claims only Winproj processes. For each lookup it attaches to the running Project COM
 * object, reads the active window's full file path and builds a DocumentInfo from it.
 */
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Common.Win32.COM;
using System.IO;
namespace Plugins.Visio
{
    [Plugin]
    public class PluginRegistrator
    {
        public PluginRegistrator(IServiceRegistry serviceRegistry)
        {
            serviceRegistry.RegisterInstance<IDocumentRetreiver>(new Plugins.MsProject.MsProjectRetriever());
        }
    }
}
namespace Plugins.MsProject
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.CacheAndKeepInMemory)]

    public class MsProjectRetriever : DocumentRetreiverBase
    {
        private const uint RpcServerCallRetryLater = 2147549450u;
        private readonly Dictionary<string, DocumentInfo> _cache = new Dictionary<string, DocumentInfo>();
        /// <summary>
        /// Case-insensitive, so "WINPROJ" or "winproj" also match; the name carries no ".exe"
        /// extension.
        /// </summary>
        protected override bool CheckForProcess(ApplicationInfo application) => string.Equals(application.ProcessName, "Winproj", StringComparison.OrdinalIgnoreCase);
        
        /// <summary>
        /// The passed application is ignored; the data comes from whichever Project instance is
        /// registered as the running object.
        /// </summary>
        protected override DocumentInfo GetDocumentInfo(ApplicationInfo application) => GetInfo();

        private DocumentInfo GetInfo()
        {
            DocumentInfo result = null;
            dynamic application = null;
            try
            {
                application = MarshalEx.GetActiveObject("MSProject.Application");
                dynamic window = ReflectionDynamicWrapperExtension.AsDynamic(application).ActiveWindow;
                dynamic fullName = ReflectionDynamicWrapperExtension.AsDynamic(window).FullName;
                // A null or empty path leaves result null, so the caller gets no document.
                if (!string.IsNullOrEmpty(fullName))
                {
                    // For "C:\Plans\Q3.mpp" the group name is "Q3" and the document name is the
                    // full path.
                    result = new DocumentInfo
                    {
                        DocumentGroupName = System.IO.Path.GetFileNameWithoutExtension(fullName),
                        DocumentName = fullName,
                        DocumentType = "MsProject"
                    };
                }
            }
            finally
            {
                if (application != null)
                {
                    // Releasing in finally frees the COM reference even when a property read
                    // throws; the exception still reaches the caller.
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(application);
                }
            }
            return result;
        }

    }
}
