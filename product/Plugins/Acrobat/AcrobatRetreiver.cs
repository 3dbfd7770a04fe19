/*
 * Reports the document open in a process matched by name, fetched through late-bound COM calls.
 * GetDocumentInfo caches the last result per window title, so the COM chain in
 * GetDocumentInfo_AfterCheck runs only when the title changes. A permission failure in that chain
 * sets a flag that turns every later call into null.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;


namespace Plugins.Acrobat
{
	[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.UseWindowTitle)]
	public class AcrobatRetreiver : DocumentRetreiverBase
	{
		/// <summary>
		/// Set only when Acrobat refuses access; then every later call returns null for the life
		/// of this instance; nothing resets it.
		/// </summary>
		bool isPermissionException = false;
		string prevWindowTitle;
		DocumentInfo prevDocumentInfo;

		protected override bool CheckForProcess(ApplicationInfo application)
		{
			return string.Equals(application.ProcessName, Strings.Lookup(39330), (StringComparison)ConstantPool.GetInt(0));
		}

		protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
		{
			if (isPermissionException)
				return null;
			// The result is cached even when null, so a document that failed to resolve is not
			// retried until the title changes.
			if (prevWindowTitle != application.WindowTitle)
				prevDocumentInfo = GetDocumentInfo_AfterCheck();
			prevWindowTitle = application.WindowTitle;

			return prevDocumentInfo;
		}

		DocumentInfo GetDocumentInfo_AfterCheck()
		{
			object acroApp = null;
			object acroAvDoc = null;
			object acroViewApp = null;
			object acroView = null;
			try
			{
				// Creates the COM object from a ProgID, then walks three member calls to a view
				// object and a fourth that returns the path. Each object is kept in a local so
				// finally can release it.
				acroApp = Activator.CreateInstance(Type.GetTypeFromProgID(Strings.Lookup(39338)));
				acroAvDoc = InvokeMethod(acroApp, Strings.Lookup(39377), (BindingFlags)ConstantPool.GetInt(1));
				acroViewApp = InvokeMethod(acroAvDoc, Strings.Lookup(39359), (BindingFlags)ConstantPool.GetInt(1));
				acroView = InvokeMethod(acroViewApp, Strings.Lookup(39360), (BindingFlags)ConstantPool.GetInt(1));
				var filePath = InvokeMethod(acroView, Strings.Lookup(39380), (BindingFlags)ConstantPool.GetInt(2));
				if (filePath != null)
				{
					var parsedPath = filePath.ToString();
					// Only paths starting with the looked-up prefix are rewritten and returned;
					// any other path falls through to null.
					if (parsedPath.StartsWith(Strings.Lookup(39398)))
					{
						parsedPath = string.Concat(parsedPath.Substring(ConstantPool.GetInt(3), ConstantPool.GetInt(3)), Strings.Lookup(39392), parsedPath.Substring(ConstantPool.GetInt(4)));

						parsedPath = parsedPath.Replace((char)ConstantPool.GetInt(5), (char)ConstantPool.GetInt(6));

						return new DocumentInfo
						{
							DocumentGroupName = Path.GetFileName(parsedPath),
							DocumentName = parsedPath,
							DocumentType = Strings.Lookup(39394)
						};
					}
				}

			}
			catch (Exception ex)
			{
				// Any exception type ends up here; only a permission failure stops later lookups.
				ApplicationLog.WriteError(ex);
				// InvokeMember wraps errors from the called member in TargetInvocationException,
				// so GetBaseException is needed to reach an inner UnauthorizedAccessException.
				if (ex.GetBaseException() is UnauthorizedAccessException)
					isPermissionException = ConstantPool.GetInt(3) != 0;
			}
			finally
			{
				// Releases in reverse order of creation, skipping any object not reached before an
				// exception.
				if (acroView != null)
					Marshal.ReleaseComObject(acroView);
				if (acroViewApp != null)
					Marshal.ReleaseComObject(acroViewApp);
				if (acroAvDoc != null)
					Marshal.ReleaseComObject(acroAvDoc);
				if (acroApp != null)
					Marshal.ReleaseComObject(acroApp);
			}

			return null;
		}


		/// <summary>
		/// A null object from an earlier step makes GetType throw, which the caller's catch
		/// handles.
		/// </summary>
		static object InvokeMethod(object com, string name, BindingFlags bindingFlags, params object[] args)
		{
			return com.GetType()
				.InvokeMember(name, bindingFlags, null, com, args);
		}
	}
}
