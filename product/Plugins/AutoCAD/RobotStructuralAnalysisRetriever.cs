/*
 * Document retriever for Robot Structural Analysis. For a process named robot it attaches to the
 * running application over COM, reads the open project's file name late-bound, and reports that
 * file as the document. The file name without its folder and extension becomes the group name; for
 * example, C:\Models\Bridge.rtd gives the group Bridge.
 */
using System;
using System.Runtime.InteropServices;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Finkit.ManicTime.Common.Win32.COM;

namespace Plugins.AutoCAD
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.StoreAll)]
    public class RobotStructuralAnalysisRetriever : DocumentRetreiverBase
    {
        protected override bool CheckForProcess(ApplicationInfo application)
        {
            // The comparison ignores case, so Robot and ROBOT also match.
            return string.Equals(application.ProcessName, "robot", StringComparison.OrdinalIgnoreCase);
        }

        protected override DocumentInfo GetDocumentInfo(ApplicationInfo application) => GetProjectFile();

        private DocumentInfo GetProjectFile()
        {
            dynamic robotInstance = null;

            try
            {
                // Attaches to the running application; the open project's file is its document.
                robotInstance = MarshalEx.GetActiveObject("Robot.Application");
                // These are late-bound calls; a missing member or a COM error throws out of the
                // method, and the finally block still runs.
                dynamic project = ReflectionDynamicWrapperExtension.AsDynamic(robotInstance).Project;
                dynamic fileName = ReflectionDynamicWrapperExtension.AsDynamic(project).FileName;

                // A project with no file name means there is no document to report, so null is
                // returned.
                if (string.IsNullOrEmpty(fileName)) return null;

                return new DocumentInfo
                {
                    DocumentGroupName = System.IO.Path.GetFileNameWithoutExtension(fileName),
                    DocumentName = fileName,
                    DocumentType = "Robot project"
                };
            }
            finally
            {
                // The application's COM reference is released on every path, whether a document is
                // returned or an exception is thrown.
                if (robotInstance != null)
                    Marshal.ReleaseComObject(robotInstance);
            }
        }
    }
}
