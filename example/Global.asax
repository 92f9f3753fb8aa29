<%@ Application Language="C#" %>
<script runat="server">
  // In place of SharePoint's Windows sign-in: each request runs as DOMAIN\name of the server's account.
  protected void Application_AuthenticateRequest(object sender, EventArgs e)
  {
    string name = Environment.UserDomainName + "\\" + Environment.UserName;
    Context.User = new System.Security.Principal.GenericPrincipal(new System.Security.Principal.GenericIdentity(name), new string[0]);
  }
</script>
