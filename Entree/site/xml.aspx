<%@ Page Language="C#" EnableSessionState="true" %>
<script runat="server">
	// the engine's page as XML, not transformed (controller.dispatch with XML output): what an AJAX page fetches
	protected void Page_Load(object sender, EventArgs e)
	{
		new com.entree.kernel.controller(this).dispatch(new System.Collections.Hashtable(), true);
	}
</script>
