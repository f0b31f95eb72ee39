using System.Collections;

namespace com.entree.kernel
{
	/// <summary>
	/// The changes of one save, for the field audit (_en_logupdate): a field with its previous and new value;
	/// a marker row (">UPDATE", ">INSERT") has no field and keeps its caption there, with the table and the key.
	/// They are kept as the text of SQL literals (quotes doubled), the form in which io.insertLog hands them to
	/// DB.ExecuteUpdate as parameters: a field's values come as SQL literals (N'...'; an insert's number or NULL as it
	/// is written) and are kept as their text, other text (the marker's table and key) is escaped.
	/// </summary>
	public class updatelog
	{
		/// <summary>
		/// field, prevalue and postvalue stay index-aligned: entry i of each belongs to the same
		/// change.
		/// </summary>
		public ArrayList field = new ArrayList();
		public ArrayList prevalue = new ArrayList();
		public ArrayList postvalue = new ArrayList();

		public void add(string f, string caption, string pre, string post)
		{
			// A marker row has no field name, so its caption is stored in the field slot.
			field.Add(sql(f == null || f.Equals("") ? caption : f));
			prevalue.Add(sql(pre));
			postvalue.Add(sql(post));
		}

		static string sql(string s)
		{
			// null is stored as "".
			if (s == null) return "";
			int i = s.StartsWith("N'") ? 2 : s.StartsWith("'") ? 1 : 0;
			// A value already written as a literal loses its quotes and keeps its doubled quotes:
			// "N'O''B'" gives "O''B". A lone "'" is not a literal and becomes "''".
			if (i > 0 && s.Length > i && s.EndsWith("'")) return s.Substring(i, s.Length - i - 1);
			// Other text has its quotes doubled: "O'B" gives "O''B".
			return s.Replace("'", "''");
		}

		/// <summary>
		/// Clears all three lists together so their indexes stay aligned.
		/// </summary>
		public void clear()
		{
			field.Clear();
			prevalue.Clear();
			postvalue.Clear();
		}
	}
}
