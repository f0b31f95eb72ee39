<%@ Page Language="C#" EnableSessionState="true" %>
<script runat="server">
	// the login page (setting LoginPage): signs the user in through common.createLoginSession, then goes back to
	// FROMURL when it is a page of this site, else to the engine's page
	string message = "";

	protected void Page_Load(object sender, EventArgs e)
	{
		if (Request.HttpMethod != "POST") return;
		com.entree.utility.common ocm = new com.entree.utility.common(this);
		if (!ocm.createLoginSession(Request.Form["loginid"] ?? "", Request.Form["password"] ?? ""))
		{
			message = ocm.getErrorMessage("LoginFailed");
			return;
		}
		string url = Request.QueryString["FROMURL"];
		string site = Request.Url.GetLeftPart(UriPartial.Authority) + "/";
		Response.Redirect(url != null && url.StartsWith(site) ? url : ocm.Application("entree"), false);
	}
</script>
<html>
<head><title>entree</title><link rel="stylesheet" href="entree.css"/></head>
<body>
<form class="login" method="post">
<h1>entree</h1>
<% if (message != "") { %><p class="msg Error"><%= Server.HtmlEncode(message) %></p><% } %>
<label>Login <input type="text" name="loginid" value="<%= Server.HtmlEncode(Request.Form["loginid"] ?? "") %>"/></label>
<label>Password <input type="password" name="password"/></label>
<button type="submit">Sign in</button>
</form>
</body>
</html>
