// Stand-in for the WebPart base that SharePoint and the .NET Framework give a part, where Mono's
// System.Web falls short: Direction, CreateEditorParts() and SetPersonalizationDirty(), with a
// personalization store in the site's App_Data in place of SharePoint's.
namespace LanraVex
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.IO;
  using System.Reflection;
  using System.Web;
  using System.Web.UI.WebControls;
  using System.Web.UI.WebControls.WebParts;

  public class WebPart : System.Web.UI.WebControls.WebParts.WebPart
  {
    private Hashtable markupValues = new Hashtable();

    public override ContentDirection Direction
    {
      get { return ContentDirection.NotSet; }
      set { }
    }

    public virtual EditorPartCollection CreateEditorParts()
    {
      return EditorPartCollection.Empty;
    }

    // keeps what the page markup set, then applies the values stored for this page and part
    protected override void OnInit(EventArgs e)
    {
      base.OnInit(e);
      foreach (PropertyInfo property in PersonalizableProperties())
      {
        markupValues[property.Name] = ValueText(property);
      }
      if (File.Exists(StorePath()))
      {
        foreach (string line in File.ReadAllLines(StorePath()))
        {
          int iValue = line.IndexOf("=");
          PropertyInfo property = GetType().GetProperty(line.Substring(0, iValue));
          property.SetValue(this, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(line.Substring(iValue + 1)), null);
        }
      }
    }

    // stores the personalizable values that differ from what the page markup set
    protected new void SetPersonalizationDirty()
    {
      List<string> lines = new List<string>();
      foreach (PropertyInfo property in PersonalizableProperties())
      {
        string value = ValueText(property);
        if (value != (string)markupValues[property.Name])
        {
          lines.Add(property.Name + "=" + value);
        }
      }
      Directory.CreateDirectory(Path.GetDirectoryName(StorePath()));
      File.WriteAllLines(StorePath(), lines.ToArray());
    }

    private string StorePath()
    {
      string page = Page.AppRelativeVirtualPath.Substring(2).Replace('/', '_');
      return Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data", "Personalization", page + "_" + ID + ".txt");
    }

    private List<PropertyInfo> PersonalizableProperties()
    {
      List<PropertyInfo> properties = new List<PropertyInfo>();
      foreach (PropertyInfo property in GetType().GetProperties())
      {
        if (Attribute.IsDefined(property, typeof(PersonalizableAttribute)))
        {
          properties.Add(property);
        }
      }
      return properties;
    }

    private string ValueText(PropertyInfo property)
    {
      return TypeDescriptor.GetConverter(property.PropertyType).ConvertToInvariantString(property.GetValue(this, null));
    }
  }
}
