using com.entree.kernel;

namespace contacts.workflow
{
	/// <summary>
	/// The BO of the page contacts_approval (a contact and its flow): the workflow's commands on the contact's flow.
	/// _WFSTART starts it anew (its history stays), _WFTERMINATE ends it where it stands (right "ed"), _WFDELETE deletes
	/// it with its history (right "de") and goes back to the list.
	/// </summary>
	public class approvalform : entreeBO
	{
		public override void dispatcher()
		{
			string action = ocm.argv("_Action"), enid = ocm.argv("_enid"), key = ocm.argv("_KEY.df");
			com.entree.kernel.workflow wf = new com.entree.kernel.workflow(ocm);
			ocm.isAclAllowTo(action.Equals("_WFDELETE") ? "de" : "ed", ocm.argv("_AppID"));
			ocm.setargv("_URL", enid + "|action=_OPEN");
			if (action.Equals("_WFSTART"))
			{
				displayForm(true);
				wf.startWorkflow(enid, key, oXML.getAttr("id", oXML.selectNode("//Workflow")), ocm.io.parseReference(oXML.getAttr("ref")));
			}
			else if (action.Equals("_WFTERMINATE")) wf.terminateWorkflow(enid, key);
			else if (action.Equals("_WFDELETE"))
			{
				wf.deleteWorkflow(enid, key);
				ocm.setargv("_URL", "contacts_list");
			}
		}
	}
}
