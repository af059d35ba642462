// Stand-in for Microsoft.AppCenter (analytics and crash reporting): an analytics service is not
// rebuilt, so nothing is collected or sent.
using System;
using System.Collections.Generic;

namespace Microsoft.AppCenter
{
	public static class AppCenter
	{
		public static void Start(string appSecret, params Type[] services)
		{
		}
	}
}

namespace Microsoft.AppCenter.Analytics
{
	public static class Analytics
	{
	}
}

namespace Microsoft.AppCenter.Crashes
{
	public class ErrorReport
	{
		public string StackTrace { get; set; }
	}

	public class ErrorAttachmentLog
	{
		public static ErrorAttachmentLog AttachmentWithText(string text, string fileName) => new ErrorAttachmentLog();
	}

	public static class Crashes
	{
		public static Func<ErrorReport, IEnumerable<ErrorAttachmentLog>> GetErrorAttachments { get; set; }

		public static void TrackError(Exception exception, IDictionary<string, string> properties = null, params ErrorAttachmentLog[] attachments)
		{
		}
	}
}
