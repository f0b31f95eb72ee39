<%@ Page Language="C#" EnableSessionState="true" %>
<script runat="server">
	// the workflow's batch, run every few minutes by a scheduler (e.g. cron: curl -s http://127.0.0.1:8080/reprocess.aspx):
	// hands the pending steps to the delegates of their users (_en_wk_delegation) and the steps past their due date to
	// the standby users (_en_wk_standby), with their to-dos and mail
	protected void Page_Load(object sender, EventArgs e)
	{
		com.entree.utility.common ocm = new com.entree.utility.common(this);
		ocm.io.db = new com.entree.utility.DB(ocm);
		try
		{
			com.entree.kernel.workflow wf = new com.entree.kernel.workflow(ocm);
			Response.Write("delegation " + wf.reprocessAllDelegation(true) + ", standby " + wf.reprocessAllStandby(true));
		}
		finally
		{
			ocm.io.db.close();
		}
	}
</script>
