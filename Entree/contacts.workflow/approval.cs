using com.entree.kernel;

namespace contacts.workflow
{
	/// <summary>
	/// The functions of the contacts' approval diagram (Entree/approval.xml: _en_wk_master.class, _en_wk_customlookup),
	/// which workflow.cs calls by reflection after createBO and setdbWF.
	/// </summary>
	public class approval : workflowBO
	{
		/// <summary>
		/// custom(approvers), the recipients of the step Approval: the users that the ACL of the application gives the
		/// right to approve ("ap"), as a list of ids
		/// </summary>
		public string approvers(string custname)
		{
			string list = "";
			db.Execute("select distinct e.\"uid\" from \"_en_acl\" f, \"_en_aclentry\" e where f.objid = '" + ocm.EscapeSQL(ocm.argv("_AppID"))
				+ "' and f.pobjid = e.objid and e.\"role\" like '%ap%'");
			while (db.next()) list += "," + db.rs("uid");
			return list.Length > 0 ? list.Substring(1) : "";
		}
	}
}
