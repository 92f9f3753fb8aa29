<%@ Page Language="C#" %>
<%@ Import Namespace="System.Collections.ObjectModel" %>
<%@ Import Namespace="System.ComponentModel" %>
<%@ Import Namespace="System.Web.UI.WebControls.WebParts" %>
<%@ Register TagPrefix="wp" Namespace="System.Web.UI.WebControls.WebParts" Assembly="Microsoft.SharePoint" %>
<script runat="server">
  // The tests' host page: one ZenviLia whose properties come from the query string, handed what
  // SharePoint would hand it: a field connection (field=), a filter connection (filter=a,b as
  // "Filter Value {2}"), a site property (site=name:value) and its editor parts (editor=1).
  class Field : IWebPartField
  {
    public string Value;
    public PropertyDescriptor Schema { get { return null; } }
    public void GetFieldValue(FieldCallback callback) { callback(Value); }
  }

  class Filter : IFilterValues
  {
    public ReadOnlyCollection<string> Values;
    public string ParameterName { get { return "Filter Value {2}"; } }
    public ReadOnlyCollection<string> ParameterValues { get { return Values; } }
    public void SetConsumerParameters(ReadOnlyCollection<ConsumerParameter> parameters) { }
  }

  protected void Page_Init(object sender, EventArgs e)
  {
    LanraVex.ZenviLia part = new LanraVex.ZenviLia();
    foreach (string key in Request.QueryString.AllKeys)
    {
      PropertyDescriptor property = TypeDescriptor.GetProperties(part)[key];
      if (property != null)
      {
        property.SetValue(part, property.Converter.ConvertFromInvariantString(Request.QueryString[key]));
      }
    }
    if (Request.QueryString["field"] != null)
    {
      part.SetConnectionInterface(new Field { Value = Request.QueryString["field"] });
    }
    if (Request.QueryString["filter"] != null)
    {
      part.SetConsumerFilterConnection(new Filter { Values = new ReadOnlyCollection<string>(Request.QueryString["filter"].Split(',')) });
    }
    if (Request.QueryString["site"] != null)
    {
      string[] site = Request.QueryString["site"].Split(':');
      Microsoft.SharePoint.SPContext.Current.Web.AllProperties[site[0]] = site[1];
    }
    Form.Controls.Add(part);
    if (Request.QueryString["editor"] != null)
    {
      editors = part.CreateEditorParts();
    }
  }

  // the tool pane: the editor parts render after the part
  EditorPartCollection editors = EditorPartCollection.Empty;

  protected override void Render(HtmlTextWriter writer)
  {
    base.Render(writer);
    foreach (EditorPart editor in editors)
    {
      editor.RenderControl(writer);
    }
  }
</script>
<!DOCTYPE html>
<html>
<head runat="server"><title>LanraVex test</title></head>
<body>
  <form runat="server">
    <wp:WebPartManager runat="server" />
  </form>
</body>
</html>
