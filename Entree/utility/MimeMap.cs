using System.Web;

namespace com.entree.utility
{
	/// <summary>the MIME type of a file extension (".pdf"), "" when unknown</summary>
	public class MimeMap
	{
		public static string getMimeType(string ext)
		{
			// GetMimeMapping takes a file name; its unknown answer, octet-stream, becomes "".
			string s = MimeMapping.GetMimeMapping("f" + ext);
			return s == null || s.Equals("application/octet-stream") ? "" : s;
		}
	}
}
