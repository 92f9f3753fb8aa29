// Stand-in for the ASP.NET Web Parts types of the .NET Framework that Mono's System.Web lacks:
// only the members that ZenviLia and a page hosting it call.
namespace System.Web.UI.WebControls.WebParts
{
  using System;
  using System.Collections.ObjectModel;
  using System.Web.UI;

  [AttributeUsage(AttributeTargets.Method)]
  public class ConnectionConsumerAttribute : Attribute
  {
    protected string _DisplayName;
    protected string _ID;
    protected bool _AllowsMultipleConnections;

    public ConnectionConsumerAttribute(string displayName)
    {
      _DisplayName = displayName;
    }

    public ConnectionConsumerAttribute(string displayName, string id)
    {
      _DisplayName = displayName;
      _ID = id;
    }

    public bool AllowsMultipleConnections
    {
      get { return _AllowsMultipleConnections; }
      set { _AllowsMultipleConnections = value; }
    }
  }

  public interface IFilterValues
  {
    string ParameterName { get; }
    ReadOnlyCollection<string> ParameterValues { get; }
    void SetConsumerParameters(ReadOnlyCollection<ConsumerParameter> parameters);
  }

  [Flags]
  public enum ConsumerParameterCapabilities
  {
    None = 0,
    SupportsMultipleValues = 1,
    SupportsAllValue = 2,
    SupportsEmptyValue = 4
  }

  public class ConsumerParameter
  {
    protected string _Name;
    protected ConsumerParameterCapabilities _Capabilities;

    public ConsumerParameter(string name, ConsumerParameterCapabilities capabilities)
    {
      _Name = name;
      _Capabilities = capabilities;
    }
  }

  // placed on the page, as on every SharePoint page
  public class WebPartManager : Control
  {
    protected override void OnInit(EventArgs e)
    {
      base.OnInit(e);
      Page.Items[typeof(WebPartManager)] = this;
    }

    public static WebPartManager GetCurrentWebPartManager(Page page)
    {
      return (WebPartManager)page.Items[typeof(WebPartManager)];
    }
  }
}
