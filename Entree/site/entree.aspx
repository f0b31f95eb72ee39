<%@ Page Language="C#" EnableSessionState="true" %>
<script runat="server">
	// the one page of entree: the engine answers every request (its page, a file, a redirect); the page adds nothing
	protected void Page_Load(object sender, EventArgs e)
	{
		new com.entree.kernel.controller(this).dispatch();
	}

	protected override void Render(HtmlTextWriter w) { }
</script>
