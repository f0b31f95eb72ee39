using System.Collections;

namespace com.entree.kernel
{
	/// <summary>
	/// The changes of one save, for the field audit (_en_logupdate): a field with its previous and new value;
	/// a marker row (">UPDATE", ">INSERT") has no field and keeps its caption there, with the table and the key.
	/// </summary>
	public class updatelog
	{
		public ArrayList field = new ArrayList();
		public ArrayList prevalue = new ArrayList();
		public ArrayList postvalue = new ArrayList();

		public void add(string f, string caption, string pre, string post)
		{
			field.Add(f == null || f.Equals("") ? caption : f);
			prevalue.Add(pre == null ? "" : pre);
			postvalue.Add(post == null ? "" : post);
		}

		public void clear()
		{
			field.Clear();
			prevalue.Clear();
			postvalue.Clear();
		}
	}
}
