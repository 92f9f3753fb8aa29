// Stand-in for the SharePoint server object model (Microsoft.SharePoint.dll): only the members that
// ZenviLia calls, doing their work on a plain ASP.NET site in place of a SharePoint farm.
namespace Microsoft.SharePoint
{
  using System;
  using System.Collections;
  using System.Net;

  public class SPContext
  {
    private static SPContext current = new SPContext();
    private SPWeb web = new SPWeb();

    public static SPContext Current
    {
      get { return current; }
    }

    public SPWeb Web
    {
      get { return web; }
    }
  }

  public class SPSite : IDisposable
  {
    public SPSite(string url)
    {
    }

    public SPWeb OpenWeb()
    {
      return new SPWeb();
    }

    public void Dispose()
    {
    }
  }

  public class SPWeb : IDisposable
  {
    // the site's property bag, kept as long as the application runs
    private Hashtable allProperties = new Hashtable();

    public Hashtable AllProperties
    {
      get { return allProperties; }
    }

    public SPFile GetFile(string url)
    {
      return new SPFile(url);
    }

    public void Dispose()
    {
    }
  }

  public class SPFile
  {
    private string url;

    public SPFile(string url)
    {
      this.url = url;
    }

    public byte[] OpenBinary()
    {
      using (WebClient client = new WebClient())
      {
        client.UseDefaultCredentials = true;
        return client.DownloadData(url);
      }
    }
  }

  public class SPSecurity
  {
    public delegate void CodeToRunElevated();

    // there is no other account to switch to here: the code runs as the server's own account
    public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
    {
      secureCode();
    }
  }
}

namespace Microsoft.SharePoint.Administration
{
  using System;

  public class SPFarm
  {
    private static SPFarm local = new SPFarm();

    public static SPFarm Local
    {
      get { return local; }
    }

    public Version BuildVersion
    {
      get { return new Version(16, 0, 4351, 1000); }
    }
  }
}

namespace Microsoft.SharePoint.Utilities
{
  using System.Web;

  public class SPEncode
  {
    public static string HtmlEncode(string keyword)
    {
      return HttpUtility.HtmlEncode(keyword);
    }
  }
}

namespace Microsoft.SharePoint.WebControls
{
  using System.Web;
  using System.Web.UI;
  using System.Web.UI.HtmlControls;

  public class CssRegistration
  {
    // adds a stylesheet link to the head of the page being served
    public static void Register(string url)
    {
      Page page = (Page)HttpContext.Current.Handler;
      HtmlLink link = new HtmlLink();
      link.Href = url;
      link.Attributes["rel"] = "stylesheet";
      link.Attributes["type"] = "text/css";
      page.Header.Controls.Add(link);
    }
  }
}
