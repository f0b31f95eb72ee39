<%@ Page Language="C#" EnableSessionState="true" %>
<script runat="server">
	// the one page of entree: the engine answers every request
	protected void Page_Load(object sender, EventArgs e)
	{
		new com.entree.kernel.controller(this).dispatch();
	}
</script>
