/*
 * Renders a SharePoint web part that runs a configured database query and draws each result row as
 * a KPI indicator, a bullet-graph chart image, a JavaScript gauge or a coloured tile. Tool-pane
 * properties hold the connection, query, ranges, colours and labels. CreateChildControls parses
 * the pipe-separated Options text into private fields and registers scripts and styles.
 * OnPreRender stamps the install date and moves the typed password into a hidden property.
 * RenderContents then checks the license, fills placeholders in the query from connections, the
 * URL, the query string and the site property bag, loads a DataTable, and builds HTML in lit and
 * trace text in dmp, both written at the end.
 */
namespace LanraVex
{
  using System;
  using System.Configuration;
  using System.ComponentModel;
  using System.Collections;
  using System.Collections.Generic;
  using System.Linq;
  using System.Collections.ObjectModel;
  using System.Web;
  using System.Web.UI;
  using System.Web.UI.WebControls;
  using System.Web.UI.WebControls.WebParts;
  using System.IO;
  using System.Data.OleDb;
  using System.Data;
  using System.Data.SqlClient;
  using System.Web.Security;
  using System.Security.Principal;
  using Microsoft.SharePoint;
  using Microsoft.SharePoint.Utilities;
  using Microsoft.SharePoint.WebControls;
  using Microsoft.SharePoint.Administration;
  using System.Xml.Serialization;

  /// <summary>
  /// Web part whose settings are stored through personalization and edited with one custom editor
  /// part; all markup is built as strings during RenderContents rather than as child controls.
  /// </summary>
  public class ZenviLia : WebPart
  {
    /// <summary>
    /// Empty means the AESV_ConnectionString app setting is used; "[Name]" is looked up in the
    /// configuration connection strings; a string starting with "provider=" or ending in .xls or
    /// .mdb goes to OLE DB, "dsn=" or "driver=" to ODBC, and anything else to SqlClient.
    /// </summary>
    protected string _StrConnection = "";
    [WebDescription("Enter the Database Connection String")]
    [Personalizable]
    [WebBrowsable(true)]
    [WebDisplayName("DB Connection String")]
    public string StrConnection
    {
      get { return _StrConnection; }
      set { _StrConnection = value; }
    }

    /// <summary>
    /// Once a query is set, OnPreRender copies the typed value into InnerPassword and replaces this
    /// one with "***", so after the first render the visible property holds only the mask until a
    /// new value is typed.
    /// </summary>
    protected string _Password = "";
    [WebBrowsable(true)]
    [WebDescription("Enter the Connection string password")]
    [Personalizable]
    [WebDisplayName("Connection Password")]
    public string Password
    {
      get { return _Password; }
      set { _Password = value; }
    }

    /// <summary>
    /// Not shown in the tool pane; the SqlClient path appends it as PWD when the connection string
    /// has "uid=" but no ";pwd=".
    /// </summary>
    protected string _InnerPassword;
    [WebDisplayName("Hidden Password")]
    [Personalizable]
    [WebBrowsable(false)]
    public string InnerPassword
    {
      get { return _InnerPassword; }
      set { _InnerPassword = value; }
    }

    /// <summary>
    /// In the SqlClient path, text starting with "select " (case-insensitive) is run as a query;
    /// anything else is a stored procedure name optionally followed by ";name=value" pairs.
    /// Placeholders {1}, {1}..{30}, {uid}, {url:regex} and {name} are replaced before execution.
    /// </summary>
    protected string _Query = "";
    [WebBrowsable(true)]
    [WebDescription("Enter the SQL SELECT statement")]
    [WebDisplayName("SQL Query")]
    [Personalizable]
    public string Query
    {
      get { return _Query; }
      set { _Query = value; }
    }

    /// <summary>
    /// Comma- or semicolon-separated; the first two entries are the red and yellow thresholds when
    /// the result has fewer than three or four columns, the third is the maximum when it has fewer
    /// than five columns and the type is not KPI. With "50,75,100" a one-column result gets red 50,
    /// yellow 75, max 100.
    /// </summary>
    protected string _RangeValues = "50,75,100";
    [WebDisplayName("Range Values")]
    [WebBrowsable(true)]
    [Personalizable]
    [WebDescription("Enter the Range values spearated by commas")]
    public string RangeValues
    {
      get { return _RangeValues; }
      set { _RangeValues = value; }
    }

    /// <summary>
    /// Hex colours without '#': entries 0 to 2 colour the three bands of the bullet graph, the
    /// gauge levels and the tile states; a fourth entry is used by Tile only when the actual value
    /// is 0.
    /// </summary>
    protected string _RangeColors = "a3a3a3,c3c3c3,dddddd";
    [WebBrowsable(true)]
    [Personalizable]
    [WebDisplayName("Range Colors")]
    [WebDescription("Enter the Range colors (Hex RGB), separated by commas")]
    public string RangeColors
    {
      get { return _RangeColors; }
      set { _RangeColors = value; }
    }

    public enum GaugeTypes
    {
      BulletGraph,
      KPI,
      Gauge,
      Tile
    }
    /// <summary>
    /// Not initialised, so a new instance starts as BulletGraph, the first enum member.
    /// </summary>
    protected GaugeTypes _GaugeType;
    [WebDisplayName("Gauge Type")]
    [WebBrowsable(true)]
    [Personalizable]
    [WebDescription("select the type of the Gauge")]
    public GaugeTypes GaugeType
    {
      get { return _GaugeType; }
      set { _GaugeType = value; }
    }

    /// <summary>
    /// Values above 10000 carry two numbers: RenderContents takes the remainder mod 10000 as pixel
    /// width and the rest divided by 10000 as a percentage width.
    /// </summary>
    protected int _ChartWidth = 250;
    [WebDescription("Enter the Chart width in pixels")]
    [Personalizable]
    [WebBrowsable(true)]
    [WebDisplayName("Chart width (px)")]
    public int ChartWidth
    {
      get { return _ChartWidth; }
      set { _ChartWidth = value; }
    }

    /// <summary>
    /// Hex colour without '#', passed to the chart URL as the bar colour.
    /// </summary>
    protected string _ActColor = "000000";
    [WebDisplayName("Actual Value Bar Color")]
    [WebBrowsable(true)]
    [WebDescription("Actual value bar color (Hex RGB)")]
    [Personalizable]
    public string ActColor
    {
      get { return _ActColor; }
      set { _ActColor = value; }
    }

    /// <summary>
    /// Hex colour of the thin reference marker drawn on the bullet graph when the reference value
    /// is not 0.
    /// </summary>
    protected string _RefColor = "cc0000";
    [WebDescription("Reference value color (Hex RGB)")]
    [WebDisplayName("Reference Value Color")]
    [Personalizable]
    [WebBrowsable(true)]
    public string RefColor
    {
      get { return _RefColor; }
      set { _RefColor = value; }
    }

    /// <summary>
    /// May contain {actual}, {reference}, {goal}, {percent}, {percentdeviation}, {yellow}, {red}
    /// and {ColumnName} placeholders; "[fa-" text also triggers the icon stylesheet and, for tiles,
    /// becomes an icon element.
    /// </summary>
    protected string _Caption = "";
    [Personalizable]
    [WebBrowsable(true)]
    [WebDisplayName("Chart Caption")]
    [WebDescription("Enter an optional chart caption")]
    public string Caption
    {
      get { return _Caption; }
      set { _Caption = value; }
    }

    protected string _CaptionCSS = "";
    [WebDescription("Enter the optional chart caption CSS style")]
    [WebDisplayName("Caption CSS Style")]
    [Personalizable]
    [WebBrowsable(true)]
    public string CaptionCSS
    {
      get { return _CaptionCSS; }
      set { _CaptionCSS = value; }
    }

    /// <summary>
    /// Split on ';': the first part labels the goal row and is the gauge title, or is "caption" to
    /// put the caption inside the KPI cell, or "none" to hide the row; the second part labels the
    /// actual row and the gauge and may hold the caption placeholders.
    /// </summary>
    protected string _KPILabels = "Goal;Actual";
    [WebBrowsable(true)]
    [WebDescription("Enter the KPI labels for the actual and the reference value")]
    [Personalizable]
    [WebDisplayName("KPI Labels Text")]
    public string KPILabels
    {
      get { return _KPILabels; }
      set { _KPILabels = value; }
    }

    protected string _KPIUnitOfMeasure = "";
    [WebBrowsable(true)]
    [WebDescription("optionally enter the unit of measure for the KPI values")]
    [WebDisplayName("KPI Unit Of Measure")]
    [Personalizable]
    public string KPIUnitOfMeasure
    {
      get { return _KPIUnitOfMeasure; }
      set { _KPIUnitOfMeasure = value; }
    }

    /// <summary>
    /// Swaps red and green in the KPI image choice and swaps tile colour indexes 0 and 2.
    /// </summary>
    protected bool _KPIReverse = false;
    [Personalizable]
    [WebBrowsable(true)]
    [WebDisplayName("Reverse KPI Indicators")]
    [WebDescription("display indicators in reverse order (low=green, high=red")]
    public bool KPIReverse
    {
      get { return _KPIReverse; }
      set { _KPIReverse = value; }
    }

    /// <summary>
    /// -1 formats with "{0:n}" and then strips ".00"; with any value other than 2 that stripping
    /// also happens, so 42 shown as "42.00" becomes "42".
    /// </summary>
    protected int _Precision = -1;
    [WebDisplayName("Label Value Precision")]
    [Personalizable]
    [WebBrowsable(true)]
    [WebDescription("enter the number of decimal places (enter '-1' for automatic formatting")]
    public int Precision
    {
      get { return _Precision; }
      set { _Precision = value; }
    }

    /// <summary>
    /// Minutes; RenderContents multiplies by 60000 for the setTimeout delay in milliseconds.
    /// </summary>
    protected int _PageReload = 0;
    [WebDescription("Enter the page refresh interval in minutes (0 = no page refresh)")]
    [Personalizable]
    [WebBrowsable(true)]
    [WebDisplayName("Page Refresh Interval")]
    public int PageReload
    {
      get { return _PageReload; }
      set { _PageReload = value; }
    }

    /// <summary>
    /// "name=value" pairs separated by '|', names case-insensitive, for example
    /// "titlecolor=#333|trace=1"; unknown names are ignored except in the trace list.
    /// </summary>
    protected string _Options = "";
    [WebBrowsable(true)]
    [WebDescription("Enter additional web part options as needed")]
    [WebDisplayName("Options")]
    [Personalizable]
    public string Options
    {
      get { return _Options; }
      set { _Options = value; }
    }

    protected string _LicenseKey = "";
    [Personalizable]
    [WebBrowsable(true)]
    [WebDisplayName("License Key")]
    [WebDescription("Enter your Product License Key")]
    public string LicenseKey
    {
      get { return _LicenseKey; }
      set { _LicenseKey = value; }
    }

    /// <summary>
    /// Set on the first PreRender where it is still DateTime.MinValue; it is the start of the
    /// 30-day evaluation count when no license key is found.
    /// </summary>
    protected DateTime _InstallDate;
    [WebBrowsable(false)]
    [Personalizable]
    [WebDisplayName("Install Date")]
    public DateTime InstallDate
    {
      get { return _InstallDate; }
      set { _InstallDate = value; }
    }

    /// <summary>
    /// Static, so shared by every instance in the application domain; written only during the
    /// license check in RenderContents.
    /// </summary>
    public static string licenseInfo = "";
    /// <summary>
    /// Static and shared across requests; each render increments it and uses the value mod 100 to
    /// name gauge elements and reload functions, so names repeat after 100 renders.
    /// </summary>
    private static int gaugeInstanceCounter = 0;
    /// <summary>
    /// Accumulates the body HTML and error messages; any text here after loading data stops the
    /// rows from being rendered.
    /// </summary>
    private string lit = "";
    /// <summary>
    /// Trace entries as &lt;li&gt; items, written inside a list only when the trace option is "1".
    /// </summary>
    private string dmp = "";
    private bool trace = false;
    private bool suppressMinMax = false;
    private bool humanFriendly = false;
    private string titleFontColor = "#272727";
    private string valueFontColor = "#000000";
    private string labelFontColor = "#222222";
    private string titleFontSize = "";
    private string labelFontSize = "";
    private string gaugeColor = "";
    private string humanFriendlyDecimal = "";
    private string showOnlyIf = "";
    private string kpiCssStyle = "";
    private string numberFormat = "";
    private string labelFormat = "";
    private string test = "";
    /// <summary>
    /// Folder that a data file referenced by an http data source is copied to; overridden by the
    /// "temp" option.
    /// </summary>
    private string tempPath = "c:";
    private string extraParameters = "";
    private string cssStyle = "";
    private string wpClass = "";
    private string header = "";
    private string footer = "";
    /// <summary>
    /// Major version and build number of the local farm, read in CreateChildControls and used for
    /// KPI image paths and the license checks.
    /// </summary>
    private int SPVersion;
    private int SPBuild;
    /// <summary>
    /// Starts empty rather than null, so the {1} replacement in RenderContents always runs; a field
    /// connection may overwrite it through ReceiveField.
    /// </summary>
    private string myField = "";
    private bool isDisabled = false;
    private bool suppressZero = false;
    private bool fontAwesome = false;
    private bool elevated = false;
    private IWebPartField myProvider;
    /// <summary>
    /// Every filter connection is added, including a null one, which the trace output reports as
    /// "Not connected".
    /// </summary>
    private List<IFilterValues> filterProviders = new List<IFilterValues>();
    /// <summary>
    /// Number of filter placeholders {1}..{30} declared and cleared; RenderContents also uses it as
    /// the evaluation period in days.
    /// </summary>
    private const int FilterNumber = 30;
    private const string FilterNamePrefix = "Filter Value ";

    /// <summary>
    /// Callback handed to the field provider; a null value leaves myField as it was, and a
    /// non-string value makes the cast throw.
    /// </summary>
    private void ReceiveField(object objField)
    {
      if (objField != null)
      {
        this.myField =(string) objField;
      }
      return;
    }

    // "'" where a value put into the query at index stands outside quotes (and outside a stored
    // procedure's parameter list), so that the value goes in as a string literal and never as SQL
    private static string SqlQuote(string qry, int index)
    {
      string before = qry.Substring(0, Math.Max(index, 0));
      // Splitting on apostrophes gives an odd number of pieces when an even number of apostrophes
      // precede index, i.e. outside a string literal; the regex rules out text ending in ";name="
      // or ";@name=". For "where a = {1}" the prefix has no apostrophe, giving 1 piece and "'";
      // for "where a = '{1}'" it has one, giving 2 pieces and "".
      if ((before.Split('\'').Length % 2 == 1) && !System.Text.RegularExpressions.Regex.IsMatch(before, ";\\s*@?\\w+\\s*=\\s*$"))
      {
        return "'";
      }
      return "";
    }

    /// <summary>
    /// Consumer endpoint for a single field; the provider calls ReceiveField, which stores the
    /// value used for {1} and for the showonlyif option.
    /// </summary>
    [ConnectionConsumer("Field")]
    public void SetConnectionInterface(IWebPartField provider)
    {
      this.myProvider = provider;
      provider.GetFieldValue(new FieldCallback(ReceiveField));
    }

    /// <summary>
    /// Consumer endpoint that can take several filter providers; each one is offered the 30
    /// parameters "Filter Value {1}" to "Filter Value {30}", and RenderContents later strips the
    /// prefix so the provider's chosen name becomes the "{n}" placeholder searched in the query.
    /// </summary>
    [ConnectionConsumer("Filter Values", "AESQLFilterValuesProvider", AllowsMultipleConnections = true)]
    public void SetConsumerFilterConnection(IFilterValues filterProvider)
    {
      this.dmp += "<li>Set Consumer Filter Connection, Set Consumer Parameters (IFilterValues).";
      filterProviders.Add(filterProvider);
      if (filterProvider != null)
      {
        List<ConsumerParameter> filterParameters = new List<ConsumerParameter>();
        for (int i = 1; i <= FilterNumber; i++)
        {
          // Each parameter accepts all, empty and multiple values, so the provider may send
          // several values, which RenderContents joins into a list.
          filterParameters.Add(new ConsumerParameter(FilterNamePrefix + "{" + i + "}", ConsumerParameterCapabilities.SupportsAllValue | ConsumerParameterCapabilities.SupportsEmptyValue | ConsumerParameterCapabilities.SupportsMultipleValues));
        }
        filterProvider.SetConsumerParameters(new ReadOnlyCollection<ConsumerParameter>(filterParameters));
      }
    }

    /// <summary>
    /// Replaces the default editor parts with a single MyEditor whose ID is derived from the web
    /// part ID, so each instance gets its own editor.
    /// </summary>
    public override EditorPartCollection CreateEditorParts()
    {
      ArrayList editorArray = new ArrayList();
      EditorPart editorPart = new MyEditor();
      editorPart.ID = this.ID + "_editorPart";
      editorArray.Add(editorPart);
      return new EditorPartCollection(editorArray);
    }

    protected override void CreateChildControls()
    {
      // Disabled when the page has AEdisabled=1 in its query string or the title ends with
      // "/disabled"; OnPreRender and RenderContents then also return without output.
      this.isDisabled = this.Page.Request.QueryString["AEdisabled"] == "1" || this.Title.EndsWith("/disabled");
      if (isDisabled)
      {
        return;
      }
      // load & change options
      string[] opt = _Options.Split('|');
      // Each entry splits at its first '=', so a value may itself contain '='; an entry without
      // '=' or starting with '=' keeps its whole text as the name and gets an empty value.
      for (int i = 0; i < opt.Length; i++)
      {
        string opt_name = opt[i];
        string opt_value = "";
        int iValue = opt_name.IndexOf("=");
        if (iValue > 0)
        {
          opt_value = opt_name.Substring(iValue + 1);
          opt_name = opt_name.Substring(0, iValue);
        }
        // Boolean options become true only for the exact value "1".
        switch (opt_name.ToLower())
        {
          case "titlecolor":
            titleFontColor = opt_value;
            break;
          case "valuecolor":
            valueFontColor = opt_value;
            break;
          case "labelcolor":
            labelFontColor = opt_value;
            break;
          case "gaugecolor":
            gaugeColor = opt_value;
            break;
          case "suppressminmax":
            suppressMinMax = opt_value == "1";
            break;
          case "humanfriendly":
            humanFriendly = opt_value == "1";
            break;
          case "humanfriendlydecimals":
            humanFriendlyDecimal = opt_value;
            break;
          case "titlefontsize":
            titleFontSize = opt_value;
            break;
          case "labelfontsize":
            labelFontSize = opt_value;
            break;
          case "kpistyle":
            kpiCssStyle = opt_value;
            break;
          case "trace":
            trace = opt_value == "1";
            break;
          case "showonlyif":
            showOnlyIf = opt_value;
            break;
          case "format":
            numberFormat = opt_value;
            break;
          case "labelformat":
            labelFormat = opt_value;
            break;
          case "test":
            test = opt_value;
            break;
          case "temp":
            tempPath = opt_value;
            break;
          case "extra":
            extraParameters = opt_value;
            break;
          case "suppresszero":
            suppressZero = opt_value == "1";
            break;
          case "header":
            header = opt_value;
            break;
          case "footer":
            footer = opt_value;
            break;
          case "fontawesome":
            fontAwesome = opt_value == "1";
            break;
          case "elevated":
            elevated = opt_value == "1";
            break;
          case "wpclass":
            wpClass = opt_value;
            break;
          case "css":
            cssStyle = opt_value;
            break;
        }
        this.dmp += "<li>Option " + opt_name + "=" + opt_value;
      }
      // Read on every request from the local farm object.
      SPVersion = SPFarm.Local.BuildVersion.Major;
      SPBuild = SPFarm.Local.BuildVersion.Build;
      if (trace)
      {
        this.dmp += "<li>SP Version=" + SPVersion + "|Build=" + SPBuild;
      }
      // The wpclass option replaces both default CSS classes rather than adding to them.
      if (!String.IsNullOrEmpty(wpClass))
      {
        this.CssClass = wpClass;
      }
      else
      {
        this.CssClass = "AESB AEWebpart";
      }
      // The gauge markup built in RenderContents calls JustGage, so its scripts are registered
      // from embedded resources only for the Gauge type.
      if (_GaugeType == GaugeTypes.Gauge)
      {
        this.Page.ClientScript.RegisterClientScriptResource(this.GetType(), "LanraVex.justgage.js");
        this.Page.ClientScript.RegisterClientScriptResource(this.GetType(), "LanraVex.raphael.2.1.0.min.js");
      }
      // The icon stylesheet is registered when the caption contains "[fa-" or the fontawesome
      // option is "1", which the tile icon markup relies on.
      if (_Caption.Contains("[fa-") || fontAwesome)
      {
        CssRegistration.Register("//maxcdn.bootstrapcdn.com/font-awesome/4.7.0/css/font-awesome.min.css");
      }
      base.CreateChildControls();
    }

    protected override void OnPreRender(EventArgs e)
    {
      if (isDisabled)
      {
        return;
      }
      if (trace)
      {
        dmp += "<li><b>PreRender</b>";
      }
      // True whenever a WebPartManager is found on the page; only then are the property changes
      // below marked for saving.
      bool isInDesignMode = false;
      try
      {
        WebPartManager manager = WebPartManager.GetCurrentWebPartManager(this.Page);
        isInDesignMode = manager != null;
      }
      catch (Exception ex)
      {
        lit += "Web Part Manager:" + ex.Message;
      }
      // The first render stamps the install date; SetPersonalizationDirty makes the
      // personalization store save it.
      if (InstallDate == DateTime.MinValue)
      {
        InstallDate = DateTime.Now;
        if (isInDesignMode)
        {
          SetPersonalizationDirty();
        }
      }
      // The copy runs only when a query is set and the visible password is not already the mask,
      // so a newly typed password replaces InnerPassword on the next render.
      if (!String.IsNullOrEmpty(_Query) && (Password != "***"))
      {
        InnerPassword = _Password;
        _Password = "***";
        if (isInDesignMode)
        {
          SetPersonalizationDirty();
        }
      }
    }

    protected override void RenderContents(HtmlTextWriter writer)
    {
      if (isDisabled)
      {
        return;
      }

      if (trace)
      {
        dmp += "<li><b>Render</b>";
      }

      // The {1} text is replaced with the field value and the part before '=' must equal the part
      // after it, or nothing is rendered; "{1}=Open" with field value "Open" gives "Open=Open" and
      // renders. Trace mode skips the test so diagnostics stay visible.
      if (!String.IsNullOrEmpty(showOnlyIf) && !trace)
      {
        showOnlyIf = showOnlyIf.Replace("{1}", myField);
        int iEqual = showOnlyIf.IndexOf("=");
        if (iEqual > 0)
        {
          string condVal = showOnlyIf.Substring(iEqual + 1);
          string condNam = showOnlyIf.Substring(0, iEqual);
          if (condVal != condNam)
          {
            return;
          }
        }
      }

      // Incremented only for renders that get past the disabled and showonlyif checks; gName names
      // the gauge div, init function and reload function of this render.
      gaugeInstanceCounter++;
      string gName = "AESBgauge" + (gaugeInstanceCounter % 100);
      // Trace-only listing of every filter connection and its current values, HTML-encoded.
      if (trace)
      {
        foreach (IFilterValues filterProvider in filterProviders)
        {
          if (filterProvider != null)
          {
            dmp += "<li>Found filter provider:";
            string filterParameterName = filterProvider.ParameterName;
            ReadOnlyCollection<string> filterValues = filterProvider.ParameterValues;
            if (filterParameterName != null && filterValues != null)
            {
              dmp += "<br>" + SPEncode.HtmlEncode(filterParameterName) + ":";
              foreach (string value in filterValues)
              {
                if (value == null)
                {
                  dmp += "<br>&nbsp;&nbsp;&quot;(empty)&quot;/null";
                }
                else if (value.Length == 0)
                {
                  dmp += "<br>&nbsp;&nbsp;empty string";
                }
                else
                {
                  dmp += "<br>&nbsp;&nbsp;" + SPEncode.HtmlEncode(value);
                }
              }
            }
            else
            {
              dmp += "<br>No filter specified (all).";
            }
          }
          else
          {
            dmp += "<br>Not connected.";
          }
          dmp += "<hr>";
        }
      }

      int w = _ChartWidth;
      int p = 0;
      // Width 500250 gives w = 500250 % 10000 = 250 pixels and p = (500250 - 250) / 10000 = 50, a
      // 50% width used by the bullet graph image and the caption.
      if (w > 10000)
      {
        w = w % 10000;
        p = ((_ChartWidth - w) / 10000);
      }
      string ly = "";
      int z = 0;

      // Key lookup order: the LicenseKey property, the AESB app setting, the AEWB app setting,
      // then a License.txt file.
      string lic = _LicenseKey;
      if (String.IsNullOrEmpty(lic))
      {
        lic = ConfigurationSettings.AppSettings["AESB"];
      }
      if (String.IsNullOrEmpty(lic))
      {
        lic = ConfigurationSettings.AppSettings["AEWB"];
      }
      if (String.IsNullOrEmpty(lic))
      {
        try
        {
          String lp = System.Web.HttpContext.Current.Server.MapPath("~\\_layouts");
          if (trace)
          {
            dmp += "<li>LicPath=" + lp;
          }
          // The mapped _layouts path is cut at its last backslash, so "X\Y" becomes
          // "X\Features\LanraVex\License.txt".
          int si = lp.LastIndexOf("\\");
          String lfx = lp.Substring(0, si) + "\\Features\\LanraVex\\License.txt";
          if (trace)
          {
            dmp += "<br>LicFile=" + lfx;
          }
          StreamReader sr = new StreamReader(lfx);
          lic = sr.ReadToEnd();
          if (trace) 
          {
            dmp += "<br>LicKey=[" + lic + "]";
          }
          sr.Close();
        }
        catch (Exception ex)
        {
          if (trace)
          {
            dmp += "<br>License File Read Error:" + ex.Message;
          }
        }
      }

      // Without a key, the days since InstallDate are compared with 30: installed 10 days ago
      // gives z = 4 and "20 days left"; after 30 days ly holds the expiry message and z stays 0.
      if (String.IsNullOrEmpty(lic))
      {
        TimeSpan ts = System.DateTime.Now - _InstallDate;
        if (ts.Days > FilterNumber)
        {
          ly = "30 day Evaluation period has expired!";
        }
        else
        {
          z = 4;
          licenseInfo = "30 day Evaluation period: " + (FilterNumber - ts.Days) + " days left";
        }
      }
      else
      {
        // ly starts as the invalid message and is cleared only when every check passes; a key with
        // too few '-' parts or a non-numeric part throws into the catch, which sets its own
        // message.
        try
        {
          licenseInfo = "";
          ly = "Invalid License Key";
          String[] arrParts = lic.Split(new Char[] { '-' });
          if (((arrParts[0] == "AESB") && (arrParts[1] == "2")) || (arrParts[0] == "AEWB"))
          {
            int i = Int32.Parse(arrParts[2]);
            int d = Int32.Parse(arrParts[3]);
            int k = Int32.Parse(arrParts[4]);
            if ((SPVersion == 16) && (SPBuild > 10000) && (d < 28130) && (k != 11))
            {
              ly = "No valid SP 2019 License Key";
            }
            else
            {
              if ((SPVersion == 16) && (d < 27254) && (k != 11))
              {
                ly = "No valid SP 2016 License Key";
              }
              else
              {
                // The sixth part must equal the sum of the third and fourth parts mod 99.
                int v = (i + d) % 99;
                if (v == Int32.Parse(arrParts[5]))
                {
                  DateTime td7 = new DateTime(1951, 10, 17);
                  TimeSpan ts7 = System.DateTime.Now - td7;
                  int days = ts7.Days;
                  // The fourth part is compared with a day count since a fixed date; a fifth part
                  // of 11 still renders but shows the remaining days in ly.
                  if (days <= d)
                  {
                    ly = "";
                    z = 4;
                    if (k == 11)
                      ly = "Evaluation copy:" + (d - days) + " days left";
                  }
                  else
                  {
                    ly = "Trial License has expired!";
                  }
                }
              }
            }
          }
        }
        catch
        {
          ly = "License Key Error";
        }
      }
      // z stays 0 for every failed license path; then only the message and evaluation notice are
      // written, with no header, footer or trace output.
      if (z == 0)
      {
        writer.Write(ly + "<br><b><a href='http://www.vendor.example/apps/page.asp?Q=5751'><font color=#cc0000>Evaluation Version</font></a></b> (&copy; 2020 <a href='http://www.vendor.example'>Example Vendor Ltd</a>)");
        return;
      }

      try
      {
        if (!String.IsNullOrEmpty(_Query))
        {
          System.Data.DataTable dTable = new System.Data.DataTable();
          int dcnt = 0;
          int ccnt = 0;

          try
          {
            string qry = _Query;
            // Every "{1}" gets the field value with apostrophes doubled, quoted when the first
            // "{1}" lies outside a literal: field "O'Brien" in "where n = {1}" gives "where n =
            // 'O''Brien'".
            if (myField != null)
            {
              string fieldQuote = SqlQuote(qry, qry.IndexOf("{1}"));
              qry = qry.Replace("{1}", fieldQuote + myField.Replace("'", "''") + fieldQuote);
              if (trace)
              {
                dmp += "<li>Connection value=" + SPEncode.HtmlEncode(myField);
              }
            }
            if (filterProviders.Count > 0)
            {
              foreach (IFilterValues filterProvider in filterProviders)
              {
                if (filterProvider != null)
                {
                  if (trace)
                  {
                    dmp += "<li>Found filter values provider:";
                  }
                  string filterParameterName = filterProvider.ParameterName;
                  ReadOnlyCollection<string> filterValues = filterProvider.ParameterValues;
                  if (filterParameterName != null && filterValues != null)
                  {
                    if (trace)
                    {
                      dmp += "<br>Filter value from Web Part Filter Connection: " + SPEncode.HtmlEncode(filterParameterName) + ":";
                    }
                    // "Filter Value {3}" becomes "{3}"; only the first occurrence decides the
                    // quoting, but all occurrences are replaced.
                    string filterPname = filterParameterName.Replace(FilterNamePrefix, "");
                    int f = qry.IndexOf(filterPname);
                    string apo = "";
                    // apo is the separator quote used between list items: "'" if the placeholder
                    // already sits right after an apostrophe, or whatever SqlQuote returns when it
                    // is outside a literal. For "in ({2})" with values A and B, quote and apo are
                    // both "'" and the result is "in ('A','B')"; for "in ('{2}')" quote is "" and
                    // the result is the same.
                    if ((f > 0) && (qry.Substring(f - 1, 1) == "'"))
                    {
                      apo = "'";
                    }
                    string quote = SqlQuote(qry, f);
                    if (quote != "")
                    {
                      apo = quote; // outside quotes each value goes in as a string literal
                    }
                    bool filtered = false;
                    string filtervalue = "";
                    string filterset = "";
                    // filtered becomes true once a second value exists; null and empty values add
                    // nothing to the list.
                    for (int i = 0; i < filterValues.Count; i++)
                    {
                      if (i == 1)
                      {
                        filtered = true;
                      }
                      filtervalue = filterValues[i];
                      if (filtervalue == null)
                      {
                        if (trace)
                        {
                          dmp += "<br>&nbsp;&nbsp;&quot;(empty)&quot;/null";
                        }
                        filtervalue = ""; // no filter for null value
                      }
                      else if (filtervalue.Length == 0)
                      {
                        if (trace)
                        {
                          dmp += "<br>&nbsp;&nbsp;empty string";
                        }
                        filtervalue = ""; // no filter for empty value
                      }
                      else
                      {
                        if (trace)
                        {
                          dmp += "<br>&nbsp;&nbsp;" + SPEncode.HtmlEncode(filtervalue);
                        }
                        filterset += (i == 0 ? "" : apo + "," + apo) + filtervalue.Replace("'", "''");
                      }
                    }
                    if (filtered)
                    {
                      if (trace)
                      {
                        dmp += "<br>Multiple Values Filter: " + SPEncode.HtmlEncode(apo + filterset + apo);
                      }
                      qry = qry.Replace(filterPname, quote + filterset + quote);
                      if (trace)
                      {
                        dmp += "<br>Apostrophe=" + apo;
                      }
                    }
                    else
                    {
                      // A single value replaces the placeholder directly; a single null or empty
                      // value leaves just the quotes, so an unquoted placeholder becomes ''.
                      qry = qry.Replace(filterPname, quote + filtervalue.Replace("'", "''") + quote);
                    }
                  }
                }
              }
              // After all providers are handled, any {1}..{30} still present is removed, but only
              // when at least one filter connection exists.
              for (int i = 1; i <= FilterNumber; i++)
              {
                qry = qry.Replace("{" + i + "}", "");
              }
            }
            if (qry.Contains("{uid}"))
            {
              string userName = System.Web.HttpContext.Current.User.Identity.Name;
              userName = userName.Split(new Char[] { '\\' })[1];
              if (!String.IsNullOrEmpty(userName))
              {
                qry = qry.Replace("{uid}", userName.Replace("'", "''"));
              }
            }
            // Only the first {url:...} is handled: the text up to the next '}' is a regex run on
            // the full request URL, and its first capture group, quoted as needed, replaces the
            // placeholder. With "{url:id=(\d+)}" and a URL containing "id=42" the query gets '42'
            // outside a literal. Without a match the placeholder stays for the loop below.
            if (qry.Contains("{url:"))
            {
              int start = qry.IndexOf("{url:");
              int iAdd = qry.IndexOf("}", start + 1);
              if (iAdd > 0)
              {
                String regex = qry.Substring(start + 5, iAdd - start - 5);
                if (trace)
                {
                  dmp += "<li>regex=" + regex;
                }
                String url = System.Web.HttpContext.Current.Request.Url.ToString();
                if (trace)
                {
                  dmp += "<li>url=" + SPEncode.HtmlEncode(url);
                }
                System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex(regex);
                System.Text.RegularExpressions.Match m = rx.Match(url);
                if (m.Success)
                {
                  string urlQuote = SqlQuote(qry, start);
                  qry = qry.Replace("{url:" + regex + "}", urlQuote + m.Groups[1].Value.Replace("'", "''") + urlQuote);
                }
              }
            }
            // Each remaining {name} is replaced by the query-string value of that name, quoted and
            // escaped, or failing that by the site property bag value inserted as is, or else
            // removed. With ?region=North, "where r={region}" becomes "where r='North'".
            SPWeb web = SPContext.Current.Web;
            int iPara = -1;
            int iFrom = 0;
            do
            {
              iPara = qry.IndexOf("{", iFrom);
              if (iPara >= 0)
              {
                int iParaEnd = qry.IndexOf("}", iPara + 1);
                // An unmatched '{' ends the scan and is left in the query.
                if (iParaEnd <= 0)
                {
                  break;  // infinite loop if error
                }
                string paraName = qry.Substring(iPara + 1, iParaEnd - iPara - 1);
                string paraValue = System.Web.HttpContext.Current.Request.QueryString[paraName];
                if (!String.IsNullOrEmpty(paraValue))
                {
                  paraValue = SqlQuote(qry, iPara) + paraValue.Replace("'", "''") + SqlQuote(qry, iPara);
                }
                if (String.IsNullOrEmpty(paraValue))
                {
                  if (web.AllProperties.ContainsKey(paraName))
                  {
                    paraValue = web.AllProperties[paraName].ToString();
                  }
                }
                qry = qry.Substring(0, iPara) + paraValue + qry.Substring(iParaEnd + 1);
                // Scanning resumes after the inserted value, so braces inside a value are not
                // treated as placeholders.
                iFrom = iPara + (paraValue ?? "").Length; // the value is not searched for placeholders again
                if (trace)
                {
                  dmp += "<li>Query String:" + SPEncode.HtmlEncode(paraName + "/" + paraValue + "/" + qry);
                }
              }
            } while (iPara >= 0);
            if (trace)
            {
              dmp += "<li>Query=" + SPEncode.HtmlEncode(qry);
            }
            String cn = _StrConnection;
            if (String.IsNullOrEmpty(cn))
            {
              cn = ConfigurationSettings.AppSettings["AESV_ConnectionString"];
            }
            if (String.IsNullOrEmpty(cn))
            {
              cn = ConfigurationSettings.AppSettings["AESV_ConnectionString"];
            }
            else if (cn.StartsWith("[") && cn.EndsWith("]"))
            {
              string cnName = cn.Substring(1, cn.Length - 2);
              if (trace)
              {
                dmp += "<li>Connection String Lookup=" + cnName;
              }
              try
              {
                cn = ConfigurationManager.ConnectionStrings[cnName].ConnectionString;
              }
              catch (Exception e)
              {
                lit += "<br>ConnectionString not found: " + cnName + "/" + e.Message;
              }
            }
            if (trace)
            {
              dmp += "<li>Connection String=" + cn;
            }
            // The lower-cased copy is used for every provider test below.
            String cx = cn.ToLower();
            int timeout = 0;
            // AESV_CommandTimeout is in seconds; 0 keeps the provider default.
            string toStr = ConfigurationSettings.AppSettings["AESV_CommandTimeout"];
            if (!String.IsNullOrEmpty(toStr))
            {
              timeout = Int32.Parse(toStr);
            }
            if (cx.StartsWith("provider=") || cx.EndsWith(".xls") || cx.EndsWith(".mdb"))
            {
              // A bare .xls or .mdb path is wrapped in a Jet OLE DB connection string, Excel files
              // getting the Excel 8.0 extended property.
              if (!cx.StartsWith("provider="))
              {
                cn = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + cn;
                if (cx.EndsWith(".xls"))
                {
                  cn += ";Extended Properties=\"Excel 8.0\"";
                }
                if (cx.EndsWith(".csv"))
                {
                  cn += ";Extended Properties='text;FMT=Delimited'";
                }
              }
              else if (cx.Contains("data source=http"))
              {
                int pFileS = cx.IndexOf("data source=");
                int pFileE = cx.IndexOf(";", pFileS + 1);
                // The rewrite needs a ';' after the data source value; without one the string is
                // used unchanged.
                if (pFileE > 0)
                {
                  // https: something/Shared Documents/Northwind.mdb
                  // ref:  c:\temp\Northwind.mdb
                  try
                  {
                    string fileUrl = cx.Substring(pFileS + 12, pFileE - pFileS - 12);
                    if (trace)
                    {
                      dmp += "<li>File URL=" + fileUrl;
                    }
                    string tempFile = tempPath;
                    int fx1 = fileUrl.LastIndexOf("/");
                    if (fx1 >= 0)
                    {
                      tempFile += "\\" + fileUrl.Substring(fx1 + 1);
                    }
                    if (trace)
                    {
                      dmp += "<li>Temp File=" + tempFile;
                    }
                    // Both the site and web objects are disposed by the using blocks once the file
                    // bytes are written.
                    using (SPSite fileSite = new SPSite(fileUrl))
                    {
                      using (SPWeb fileWeb = fileSite.OpenWeb())
                      {
                        SPFile file = fileWeb.GetFile(fileUrl);
                        try
                        {
                          FileStream fs = new FileStream(tempFile, FileMode.Create);
                          Byte[] data = file.OpenBinary();
                          fs.Write(data, 0, data.Length);
                          fs.Close();
                        }
                        catch (Exception e)
                        {
                          this.dmp += "<li>Write Error:" + e.Message + "<br>" + e.StackTrace;
                        }
                      }
                    }
                    cn = cx.Substring(0, pFileS + 12) + tempFile + cx.Substring(pFileE);
                    if (trace)
                    {
                      dmp += "<li>Connection String=" + cn;
                    }
                  }
                  catch (Exception e)
                  {
                    this.lit += "<br>OLE-DB File Error: " + e.Message;
                    this.dmp += "<li>" + e.StackTrace;
                  }
                }
              }
              OleDbConnection cnn = new OleDbConnection(cn);
              dTable = new DataTable();
              OleDbCommand cmd = new OleDbCommand(qry, cnn);
              // With the elevated option the read runs inside RunWithElevatedPrivileges, otherwise
              // under the current user.
              if (elevated)
              {
                SPSecurity.RunWithElevatedPrivileges(() =>
                {
                  if (trace)
                  {
                    dmp += "<li>OLEDB executed elevated";
                  }
                  cnn.Open();
                  OleDbDataReader myReader1 = cmd.ExecuteReader();
                  dTable.Load(myReader1);
                  cnn.Close();
                });
              }
              else
              {
                cnn.Open();
                OleDbDataReader myReader1 = cmd.ExecuteReader();
                dTable.Load(myReader1);
                cnn.Close();
              }
              dcnt = dTable.Rows.Count;
              ccnt = dTable.Columns.Count;

            }
            else if (cx.StartsWith("dsn=") || cx.StartsWith("driver="))
            {
              System.Data.Odbc.OdbcConnection cn2 = new System.Data.Odbc.OdbcConnection(cn);
              System.Data.Odbc.OdbcCommand cmd2 = cn2.CreateCommand();
              cn2.Open();
              cmd2.CommandText = qry;
              System.Data.Odbc.OdbcDataReader myReader2 = cmd2.ExecuteReader();
              dTable = new DataTable();
              dTable.Load(myReader2);
              dcnt = dTable.Rows.Count;
              ccnt = dTable.Columns.Count;
              myReader2.Close();
              cmd2.Dispose();
              cn2.Close();
            }
            else
            {
              if (trace)
              {
                dmp += "<li>Pass=" + (String.IsNullOrEmpty(_InnerPassword) ? "" : "***");
              }
              // The hidden password is appended only when a user id is present and no password is;
              // with "Integrated Security" strings nothing is added.
              if (cx.Contains("uid=") && !cx.Contains(";pwd="))
              {
                cn += ";PWD=" + _InnerPassword;
              }
              SqlConnection cnn = new SqlConnection(cn);
              // Only text that starts exactly with "select " after lower-casing is run as a query;
              // leading spaces, WITH clauses or other statements take the stored procedure path.
              if (qry.ToLower().StartsWith("select "))
              {
                if (elevated)
                {
                  SPSecurity.RunWithElevatedPrivileges(() =>
                  {
                    if (trace)
                    {
                      dmp += "<li>Executed elevated";
                    }
                    SqlDataAdapter myAdapter1 = new SqlDataAdapter(qry, cnn);
                    if (timeout > 0)
                    {
                      myAdapter1.SelectCommand.CommandTimeout = timeout;
                    }
                    if (trace)
                    {
                      dmp += "<li>CommandTimeout=" + myAdapter1.SelectCommand.CommandTimeout;
                    }
                    myAdapter1.Fill(dTable);
                  });
                }
                else
                {
                  SqlDataAdapter myAdapter1 = new SqlDataAdapter(qry, cnn);
                  if (timeout > 0)
                  {
                    myAdapter1.SelectCommand.CommandTimeout = timeout;
                  }
                  if (trace)
                  {
                    dmp += "<li>CommandTimeout=" + myAdapter1.SelectCommand.CommandTimeout;
                  }
                  myAdapter1.Fill(dTable);
                }
              }
              else
              {
                SqlCommand myCommand1 = new SqlCommand();
                myCommand1.Connection = cnn;
                myCommand1.CommandType = CommandType.StoredProcedure;
                if (timeout > 0)
                {
                  myCommand1.CommandTimeout = timeout;
                }
                if (trace)
                {
                  dmp += "<li>CommandTimeout=" + myCommand1.CommandTimeout;
                }
                // "dbo.GetKpi;@dept=5;@region=North" becomes procedure "dbo.GetKpi" with two
                // string parameters; pairs without '=' or starting with '=' are skipped.
                int p1 = qry.IndexOf(";");
                if (p1 > 0)
                {
                  string[] parArr = qry.Substring(p1 + 1).Split(new Char[] { ';' });
                  for (int i = 0; i < parArr.Length; i++)
                  {
                    int pe = parArr[i].IndexOf("=");
                    if (pe > 0)
                    {
                      string paraName = parArr[i].Substring(0, pe).Trim();
                      string paraValue = parArr[i].Substring(pe + 1).Trim();
                      myCommand1.Parameters.Add(new SqlParameter(paraName, paraValue));
                    }
                  }
                  qry = qry.Substring(0, p1).Trim();
                }
                myCommand1.CommandText = qry;
                SqlDataAdapter myAdapter1 = new SqlDataAdapter();
                myAdapter1.SelectCommand = myCommand1;
                myAdapter1.Fill(dTable);
              }
              dcnt = dTable.Rows.Count;
              ccnt = dTable.Columns.Count;
            }
          }
          catch (Exception e)
          {
            // Any failure in building or running the query is reported in lit, which later stops
            // row rendering.
            lit += "<br>Connection Error: " + e.Message;
          }

          // The first column's type decides for the whole table whether values are handled as
          // dates.
          bool isdatetime = (dTable.Columns[0].DataType == typeof(DateTime));

          if (trace)
          {
            this.dmp += "<li>DateTime Column:" + isdatetime;
          }

          // Each row becomes one indicator; defaults of 50, 75 and 100 apply until columns or
          // range values replace them.
          if (lit == "")
          {
            foreach (DataRow dRow in dTable.Rows)
            {
              float actValue = 0;
              float refValue = 0;
              float redValue = 50;
              float yelValue = 75;
              float maxValue = 100;

              bool noMaxInRangeValue = true;
              DateTime actVal = System.DateTime.Now;
              DateTime refVal = System.DateTime.Now;
              DateTime redVal = System.DateTime.Now;
              DateTime yelVal = System.DateTime.Now;

              try
              {
                // Dates are shifted back 2000 years and their ticks converted to float, so the
                // threshold comparisons below work on numbers while the text shows the original
                // dates.
                if (isdatetime)
                {
                  actVal = (DateTime)dRow[0];
                  if (ccnt > 1) refVal = (DateTime)dRow[1];
                  if (ccnt > 2) redVal = (DateTime)dRow[2];
                  if (ccnt > 3) yelVal = (DateTime)dRow[3];

                  DateTime ts = actVal.AddYears(-2000);
                  actValue = System.Convert.ToSingle(ts.Ticks);

                  ts = refVal.AddYears(-2000);
                  refValue = System.Convert.ToSingle(ts.Ticks);

                  ts = redVal.AddYears(-2000);
                  redValue = System.Convert.ToSingle(ts.Ticks);

                  ts = yelVal.AddYears(-2000);
                  yelValue = System.Convert.ToSingle(ts.Ticks);
                }
                else
                {
                  if (trace)
                  {
                    dmp += "<li>Column 0=" + dRow[0].ToString();
                  }
                  // Column 0 is the actual value, 1 the reference (skipped if it is a date), 2 the
                  // red threshold (a DBNull keeps the default), 3 the yellow threshold and 4 the
                  // maximum.
                  actValue = System.Convert.ToSingle(dRow[0]);
                  if (ccnt > 1)
                  {
                    if (trace)
                    {
                      dmp += "<li>Column 1=" + dRow[1].ToString();
                    }
                    if (dTable.Columns[1].DataType != typeof(DateTime))
                    {
                      refValue = System.Convert.ToSingle(dRow[1]);
                    }
                  }
                  if ((ccnt > 2) && !(dRow[2] is System.DBNull))
                  {
                    redValue = System.Convert.ToSingle(dRow[2]);
                  }
                  if (ccnt > 3)
                  {
                    yelValue = System.Convert.ToSingle(dRow[3]);
                  }
                  if (ccnt > 4)
                  {
                    maxValue = System.Convert.ToSingle(dRow[4]);
                  }
                }
                if (trace)
                {
                  dmp += "<li>actValue=" + actValue;
                  dmp += "<li>refValue=" + refValue;
                  dmp += "<li>redValue=" + redValue;
                  dmp += "<li>yelValue=" + yelValue;
                  dmp += "<li>maxValue=" + maxValue;
                }
              }
              catch (Exception e)
              {
                lit += "<br>Data Column Error: " + e.Message;
                if (trace)
                {
                  dmp += "<li>Data Column Error: " + e.StackTrace;
                }
                // The break stops all remaining rows so the error is shown alone.
                break; // show errors
              }
              char[] parmSplit = new char[] { ',', ';' };
              string[] clrVals = _RangeColors.Split(parmSplit);
              string[] rngVals = _RangeValues.Split(parmSplit);
              string yelText = "";
              string refText = "";
              string actText = "";
              string redText = "";
              string dateFormat = "g";

              try
              {
                // Missing columns fall back to RangeValues; KPI never takes a maximum from there,
                // so noMaxInRangeValue stays true for it. Too few entries makes the parse fail and
                // adds the range error message.
                if (ccnt < 3)
                {
                  redValue = float.Parse(rngVals[0], System.Globalization.CultureInfo.InvariantCulture);
                }
                if (ccnt < 4)
                {
                  yelValue = float.Parse(rngVals[1], System.Globalization.CultureInfo.InvariantCulture);
                }
                if ((ccnt < 5) && (_GaugeType != GaugeTypes.KPI))
                {
                  if (trace)
                  {
                    dmp += "<li>setting max from RV..=";
                  }
                  maxValue = float.Parse(rngVals[2], System.Globalization.CultureInfo.InvariantCulture);
                  if (trace)
                  {
                    dmp += maxValue;
                  }
                  noMaxInRangeValue = false;
                }
              }
              catch
              {
                lit += "<p>Invalid Range Values:" + _RangeValues + "</p>";
              }

              // Default texts; the KPI branch below rebuilds them with the precision format.
              yelText = String.Format("{0:n}", yelValue);
              actText = String.Format("{0:n}", actValue);
              refText = String.Format("{0:n}", refValue);
              redText = String.Format("{0:n}", redValue);
              // KPI section
              String[] kpiText = _KPILabels.Split(new Char[] { ';' });
              String kpiLabelCol1 = "";
              if (kpiText.Length > 0)
              {
                kpiLabelCol1 = kpiText[0];
              }
              String kpiLabelCol2 = "";
              if (kpiText.Length > 1)
              {
                kpiLabelCol2 = kpiText[1];
              }
              String kpiValueCol1 = "";
              String kpiValueCol2 = "";
              String kpiValueRed = "";
              String kpiValueYel = "";
              String kpiPercent = "";
              String kpiPercDev = "";
              // The current-culture values for captions and gauge labels are built only when a
              // caption exists or the type is Gauge; otherwise they stay empty.
              if ((!String.IsNullOrEmpty(_Caption)) || (_GaugeType == GaugeTypes.Gauge))
              {
                String kfmt = "{0:n}";
                if (_Precision > -1)
                {
                  kfmt = "{0:n" + _Precision + "}";
                }
                kpiValueYel = System.String.Format(System.Globalization.CultureInfo.CurrentCulture, kfmt, yelValue);
                // Replace removes every ".00" in the string, so "1,200.00" becomes "1,200"; in
                // cultures with a comma decimal separator nothing is removed.
                if (kpiValueYel.EndsWith(".00") && (_Precision != 2))
                  kpiValueYel = kpiValueYel.Replace(".00", "");
                kpiValueCol2 = System.String.Format(System.Globalization.CultureInfo.CurrentCulture, kfmt, actValue);
                if (kpiValueCol2.EndsWith(".00") && (_Precision != 2))
                  kpiValueCol2 = kpiValueCol2.Replace(".00", "");
                kpiValueCol1 = System.String.Format(System.Globalization.CultureInfo.CurrentCulture, kfmt, refValue);
                if (kpiValueCol1.EndsWith(".00") && (_Precision != 2))
                  kpiValueCol1 = kpiValueCol1.Replace(".00", "");
                kpiValueRed = System.String.Format(System.Globalization.CultureInfo.CurrentCulture, kfmt, redValue);
                if (kpiValueRed.EndsWith(".00") && (_Precision != 2))
                  kpiValueRed = kpiValueRed.Replace(".00", "");

                if (isdatetime)
                {
                  kpiValueYel = yelVal.ToString(dateFormat);
                  kpiValueCol2 = actVal.ToString(dateFormat);
                  kpiValueCol1 = refVal.ToString(dateFormat);
                  kpiValueRed = redVal.ToString(dateFormat);
                }
                // Percent uses the reference value as the base; a zero reference falls back to the
                // maximum, or to the second range value when the maximum did not come from
                // RangeValues. Actual 60 and reference 80 give 75 % and a deviation of (60 - 80) /
                // 80 = -25 %.
                if ((_Caption.IndexOf("{percent}") > -1) || kpiLabelCol2.Contains("{percent}")
                  || (_Caption.IndexOf("{percentdeviation}") > -1) || kpiLabelCol2.Contains("{percentdeviation}"))
                {
                  float f1 = refValue;
                  float f2 = maxValue;
                  if (f1 == 0)
                  {
                    if (noMaxInRangeValue)
                    {
                      f2 = float.Parse(rngVals[1], System.Globalization.CultureInfo.InvariantCulture);
                    }
                    if (trace)
                    {
                      dmp += "<li>refVal=0, using " + f2;
                    }
                    f1 = f2;
                  }
                  if (trace)
                  {
                    dmp += " ..OK:" + f1 + "/actVal=" + kpiValueCol2;
                  }
                  if (f1 != 0)
                  {
                    float percent = actValue / f1;
                    kpiPercent = percent.ToString("P0");

                    percent = (actValue - f1) / f1;
                    kpiPercDev = percent.ToString("P0");
                  }
                  else
                  {
                    // With a zero base the percent shows "- %" and the deviation stays empty.
                    kpiPercent = "- %";
                  }
                }
              }

              // The second KPI label gets the same placeholders as the caption, so it can show
              // formatted values on the gauge and KPI row.
              if (kpiText.Length > 1)
              {
                kpiLabelCol2 = kpiLabelCol2.Replace("{actual}", kpiValueCol2);
                kpiLabelCol2 = kpiLabelCol2.Replace("{reference}", kpiValueCol1);
                kpiLabelCol2 = kpiLabelCol2.Replace("{goal}", kpiValueYel);
                kpiLabelCol2 = kpiLabelCol2.Replace("{percent}", kpiPercent);
                kpiLabelCol2 = kpiLabelCol2.Replace("{yellow}", kpiValueYel);
                kpiLabelCol2 = kpiLabelCol2.Replace("{red}", kpiValueRed);
                kpiLabelCol2 = kpiLabelCol2.Replace("{percentdeviation}", kpiPercDev);
              }

              // Status starts red (green when reversed), becomes yellow at or above the red
              // threshold and green (red when reversed) at or above the yellow threshold. With 50
              // and 75, actual 40 is red, 60 yellow, 80 green.
              if (_GaugeType == GaugeTypes.KPI)
              {
                String st = "red";
                String col = "#cc0000";
                if (_KPIReverse)
                {
                  st = "green";
                  col = "#009940";
                }
                if (actValue >= redValue)
                {
                  st = "yellow";
                  col = "#dd9900";
                }
                if (actValue >= yelValue)
                {
                  st = "green";
                  col = "#009940";
                  if (_KPIReverse)
                  {
                    st = "red";
                    col = "#cc0000";
                  }
                }
                String fx = "{0:n}";
                if (_Precision > -1)
                  fx = "{0:n" + _Precision + "}";
                yelText = string.Format(fx, yelValue);
                if (yelText.EndsWith(".00") && (_Precision != 2))
                  yelText = yelText.Replace(".00", "");
                actText = string.Format(fx, actValue);
                if (actText.EndsWith(".00") && (_Precision != 2))
                  actText = actText.Replace(".00", "");
                refText = string.Format(fx, refValue);
                if (refText.EndsWith(".00") && (_Precision != 2))
                  refText = refText.Replace(".00", "");
                redText = string.Format(fx, redValue);
                if (redText.EndsWith(".00") && (_Precision != 2))
                  redText = redText.Replace(".00", "");
                if (isdatetime)
                {
                  yelText = yelVal.ToString(dateFormat);
                  actText = actVal.ToString(dateFormat);
                  refText = refVal.ToString(dateFormat);
                  redText = redVal.ToString(dateFormat);
                }
                string kpiStyle = "";
                if (!String.IsNullOrEmpty(kpiCssStyle))
                {
                  kpiStyle = " style='" + kpiCssStyle + "'";
                }
                lit += "<table" + kpiStyle + " cellpadding=1 cellspacing=0><tr><td>";
                // Build 15 farms load the indicator image from the layouts folder; others use the
                // assembly's embedded web resource.
                if (SPVersion == 15)
                {
                  st = "/_layouts/15/images/LanraVex/KPI" + st + ".png";
                }
                else
                {
                  st = this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "LanraVex.KPI" + st + ".png");
                }
                lit += "<img src='" + st + "' hspace=6></td>";
                // With "caption" as first label the caption, with its placeholders filled,
                // replaces the two label rows; the shared caption block below then skips it.
                if (kpiLabelCol1 == "caption")
                {
                  lit += "<td style='" + _CaptionCSS + "'>";
                  string cs = _Caption;
                  cs = cs.Replace("{actual}", kpiValueCol2);
                  cs = cs.Replace("{reference}", kpiValueCol1);
                  cs = cs.Replace("{goal}", kpiValueYel);
                  cs = cs.Replace("{percent}", kpiPercent);
                  cs = cs.Replace("{yellow}", kpiValueYel);
                  cs = cs.Replace("{red}", kpiValueRed);
                  lit += cs;
                }
                else
                {
                  lit += "<td><table>";
                  if ((kpiText.Length > 0) && (kpiLabelCol1 != "none"))
                  {
                    lit += "<tr><td>" + kpiLabelCol1 + ":</td><td align=right>" + yelText + _KPIUnitOfMeasure + "</td></tr>";
                  }
                  if ((kpiText.Length > 1) && (kpiLabelCol2 != "none"))
                  {
                    lit += "<tr><td style='font-size:10pt'>" + kpiLabelCol2 + ":</td><td align=right><span style='font-size:10pt;color:" + col + "'><strong>" + actText + _KPIUnitOfMeasure + "</strong></span></td></tr>";
                  }
                  lit += "</table>";
                }
                lit += "</td></tr></table>";
              }
              else if (_GaugeType == GaugeTypes.BulletGraph)
              {
                // Builds the query string of a chart image URL: w by 40 pixels, one horizontal bar
                // for the actual value scaled 0 to max, and three range bands.
                string gs = "";
                gs += "?chs=" + w + "x40";
                gs += "&cht=bhs";
                gs += "&chd=t:" + actValue.ToString(new System.Globalization.CultureInfo("en-US"));
                gs += "&chds=0," + (maxValue.ToString(new System.Globalization.CultureInfo("en-US")));
                gs += "&chco=" + _ActColor;
                gs += "&chbh=7,2,15";
                gs += "&chm=";
                if (refValue != 0)
                {
                  // Reference 80 of max 100 draws the marker from 0.8 to 0.805 of the width.
                  float referenceLinePosition = refValue / maxValue;
                  float referenceLineEndpoint = referenceLinePosition + .005f;
                  gs += "r," + _RefColor + ",0," + (referenceLinePosition.ToString(new System.Globalization.CultureInfo("en-US"))) + "," + (referenceLineEndpoint.ToString(new System.Globalization.CultureInfo("en-US"))) + ",1|";
                }
                // Red 50, yellow 75, max 100 give band ratios "0.50" and "0.75"; en-US formatting
                // keeps '.' as the decimal mark in the URL.
                float ry = redValue / maxValue;
                String redRatio = ry.ToString("F", new System.Globalization.CultureInfo("en-US"));
                ry = yelValue / maxValue;
                String yellowRatio = ry.ToString("F", new System.Globalization.CultureInfo("en-US"));
                gs += "r," + clrVals[0] + ",0,0," + redRatio + "|r," + clrVals[1] + ",0," + redRatio + "," + yellowRatio + "|r," + clrVals[2] + ",0," + yellowRatio + ",1";
                gs += "&chxt=x";
                gs += "&chxr=0,0," + (maxValue.ToString(new System.Globalization.CultureInfo("en-US")));
                string xt = "";
                if (!String.IsNullOrEmpty(labelFormat))
                {
                  // The labelformat option becomes an "N" number format for the axis labels.
                  xt = "N" + labelFormat;
                }
                gs += "&chxs=0" + xt + ",000000,10|1,000000,12";
                if (!String.IsNullOrEmpty(extraParameters))
                {
                  gs += "&" + extraParameters;
                }
                if (trace)
                {
                  dmp += "<li>" + gs.Replace("&ch", "<br>ch");
                }
                // The AEGC_ChartURL app setting replaces the default chart service base URL.
                String urlgraph = "https://chart.googleapis.com";
                string chartUrlSetting = System.Configuration.ConfigurationSettings.AppSettings["AEGC_ChartURL"];
                if (!String.IsNullOrEmpty(chartUrlSetting))
                {
                  urlgraph = chartUrlSetting;
                }
                // A percentage width p from ChartWidth is added as the image width attribute.
                lit += "<img src='" + urlgraph + "/chart" + gs + "' vspace=4 " + (p == 0 ? "" : " width=\"" + p + "%\"") + " >";
              }
              else if (_GaugeType == GaugeTypes.Gauge)
              {
                String gs = "";

                // Every "??" is replaced by gName at the end, so each gauge gets its own div id
                // and init function; height is 4/5 of the width, 200 for 250.
                gs +=
                  "<style>" +
                  " #AEgauge?? {width:" + w + "px; height:" + (w * 4 / 5) + "px;display:inline-block}" +
                  "</style>";

                String capCSS = "";
                if (!String.IsNullOrEmpty(_CaptionCSS))
                {
                  capCSS = " style='" + _CaptionCSS + "'";
                }
                string gaugeValue = actValue.ToString(new System.Globalization.CultureInfo("en-US"));
                // The test option replaces the gauge value with its raw text.
                if (!String.IsNullOrEmpty(test))
                  gaugeValue = test;
                string gaugeMax = maxValue.ToString(new System.Globalization.CultureInfo("en-US"));
                string gaugeRed = redValue.ToString(new System.Globalization.CultureInfo("en-US"));
                string gaugeYellow = yelValue.ToString(new System.Globalization.CultureInfo("en-US"));
                if (trace)
                {
                  dmp += "<li>Gauge Value=" + gaugeValue + "/" + gaugeRed + "/" + gaugeYellow + "/" + gaugeMax;
                }
                gs += "<div id='AEgauge??'" + capCSS + "></div>";
                gs += "<script type=\"text/javascript\">\n";
                gs += "function JustGageInitialize??(){\n";
                gs += "  var g = new JustGage({\n";
                gs += "    id: 'AEgauge??',\n";
                gs += "    value: " + gaugeValue + ",\n";
                gs += "    min: 0,\n";
                gs += "    max: " + gaugeMax + ",\n";
                gs += "\tlevelColors: [\n";
                gs += "      '#" + clrVals[0] + "',\n";
                gs += "      '#" + clrVals[1] + "',\n";
                gs += "      '#" + clrVals[2] + "',\n";
                // The third colour is listed twice so four level colours are given for the three
                // thresholds.
                gs += "      '#" + clrVals[2] + "'\n";
                gs += "    ],\n";
                gs += "    levelThresholds: [" + gaugeRed + "," + gaugeYellow + "," + gaugeMax + "],\n";
                gs += "    levelColorsGradient : false,\n";
                if (kpiText.Length > 0)
                {
                  gs += "    title: '" + kpiText[0] + "',\n";
                }
                gs += "    titleFontColor: '" + titleFontColor + "',\n";
                gs += "    valueFontColor: '" + valueFontColor + "',\n";
                if (!String.IsNullOrEmpty(gaugeColor))
                {
                  gs += "    gaugeColor: '" + gaugeColor + "',\n";
                }
                if (humanFriendly)
                {
                  gs += "\t   humanFriendly: true,\n";
                }
                if (!String.IsNullOrEmpty(humanFriendlyDecimal))
                {
                  gs += "    humanFriendlyDecimal: " + humanFriendlyDecimal + ",\n";
                }
                if (!String.IsNullOrEmpty(titleFontSize))
                {
                  gs += "    titleMinFontSize: " + titleFontSize + ",\n";
                }
                if (!String.IsNullOrEmpty(labelFontSize))
                {
                  gs += "    labelMinFontSize: " + labelFontSize + ",\n";
                }
                if (kpiText.Length > 1)
                {
                  gs += "\tlabel: '" + kpiLabelCol2 + "',\n";
                }
                gs += "\tlabelFontColor: '" + labelFontColor + "',\n";
                if (suppressMinMax)
                {
                  gs += "\tshowMinMax: false\n";
                }
                gs += "  }); \n";
                gs += "}; \n";
                // The init function is queued on SharePoint's body-onload list, so JustGage runs
                // after the page and the registered scripts have loaded.
                gs += "_spBodyOnLoadFunctionNames.push('JustGageInitialize??');\n";
                gs += "</script>\n";
                gs = gs.Replace("??", gName);
                lit += gs;
              }
              // Shared caption output for every type, unless the first KPI label is "caption".
              if (!String.IsNullOrEmpty(_Caption) && kpiLabelCol1 != "caption")
              {
                string capVal = _Caption;

                capVal = capVal.Replace("{actual}", kpiValueCol2);
                capVal = capVal.Replace("{reference}", kpiValueCol1);
                capVal = capVal.Replace("{goal}", kpiValueYel);
                capVal = capVal.Replace("{percent}", kpiPercent);
                capVal = capVal.Replace("{percentdeviation}", kpiPercDev);
                capVal = capVal.Replace("{yellow}", kpiValueYel);
                capVal = capVal.Replace("{red}", kpiValueRed);

                string capColor = "";
                string capTooltip = "";
                // Column placeholders are filled only while a '{' remains; the Color and Tooltip
                // columns are read in the same loop, so they take effect only then.
                if (capVal.Contains("{"))
                {
                  String fd = "{0:n}";
                  if (_Precision > -1)
                  {
                    fd = "{0:n" + _Precision + "}";
                  }
                  foreach (DataColumn dCol in dTable.Columns)
                  {
                    if (trace)
                    {
                      dmp += "<li>Column=" + dCol.ColumnName;
                    }
                    string embVar = "{" + dCol.ColumnName + "}";
                    if (capVal.Contains(embVar))
                    {
                      // With suppresszero a "0" becomes empty; otherwise " 12:00:00 AM" is cut
                      // from date text. Numbers are reformatted, so "1234.5" with "{0:n}" in en-US
                      // gives "1,234.50".
                      string embVal = dRow[dCol.ColumnName].ToString();
                      if (embVal == "0" && suppressZero)
                      {
                        embVal = "";
                      }
                      else
                      {
                        embVal = embVal.Replace(" 12:00:00 AM", "");
                      }
                      if (!String.IsNullOrEmpty(embVal))
                      {
                        float embNumber = 0;
                        if (float.TryParse(embVal, out embNumber))
                        {
                          embVal = string.Format(System.Globalization.CultureInfo.CurrentCulture, fd, embNumber);
                        }
                      }
                      capVal = capVal.Replace(embVar, embVal);
                    }
                    if (dCol.ColumnName == "Color")
                    {
                      capColor = dRow[dCol.ColumnName].ToString();
                    }
                    if (dCol.ColumnName == "Tooltip")
                    {
                      capTooltip = dRow[dCol.ColumnName].ToString();
                    }
                  }
                }
                // Tile colour index follows the KPI rules: 0 below red, 1 from red, 2 from yellow,
                // with 0 and 2 swapped when reversed; an actual value of 0 uses index 3 if a
                // fourth colour exists, and a Color column value overrides all of these.
                if (_GaugeType == GaugeTypes.Tile)
                {
                  int tileClr = 0;
                  if (_KPIReverse)
                  {
                    tileClr = 2;
                  }
                  if (actValue >= redValue)
                  {
                    tileClr = 1;
                  }
                  if (actValue >= yelValue)
                  {
                    tileClr = 2;
                    if (_KPIReverse)
                    {
                      tileClr = 0;
                    }
                  }
                  if ((actValue == 0) && (clrVals.Length > 3))
                  {
                    tileClr = 3;
                  }
                  if (String.IsNullOrEmpty(capColor))
                  {
                    capColor = clrVals[tileClr];
                  }
                  // Only the first "[fa-...]" name is found, then every occurrence of that exact
                  // name becomes an icon element.
                  if (capVal.Contains("[fa-"))
                  {
                    int iconStart = capVal.IndexOf("[fa-");
                    int iconEnd = capVal.IndexOf("]", iconStart + 4);
                    string iconName = capVal.Substring(iconStart + 1, iconEnd - iconStart - 1);
                    capVal = capVal.Replace("[" + iconName + "]", "<i class='fa " + iconName + "' aria-hidden='true'></i>");
                  }
                  String tileFloat = "";
                  // Several rows make the tiles float side by side with gaps.
                  if (dTable.Rows.Count > 1)
                  {
                    tileFloat = ";float:left;margin-right:8px;margin-bottom:8px";
                  }

                  lit += "<div title='" + capTooltip + "' style='padding:4px;width:" + w + "px; height:" + w + "px;background-color:#" + capColor + ";" + _CaptionCSS + tileFloat + "'>" + capVal + "</div>";
                }
                else
                {
                  // The caption width follows the percentage from ChartWidth when one was given,
                  // otherwise the pixel width.
                  lit += "<div style='text-align:center; width:" + (p == 0 ? w + "px" : p + "%") + ";" + _CaptionCSS + "'>" + capVal + "</div>";
                }
              }
              else if (_GaugeType == GaugeTypes.Tile)
              {
                lit += "Please define the 'Chart Caption'";
              }
            }
          }
        }
        else
        {
          // Replaces any earlier text in lit.
          lit = "No SQL Query defined";
        }
      }
      catch (Exception e)
      {
        lit += "Error: " + e.Message;
        dmp += "<li>" + e.StackTrace;
      }

      // The reload reassigns location.href after PageReload minutes: 5 gives setTimeout with
      // 300000 ms; the function name carries gName so several instances do not clash.
      if (_PageReload > 0)
      {
        lit += "<script type=\"text/javascript\">\n";
        lit += "function AESBpageReload" + gName + "() {\n";
        lit += "  u = location.href;";
        lit += "  location.href = u;";
        lit += "}\n";
        lit += "setTimeout(\"AESBpageReload" + gName + "();\"," + (_PageReload * 60000) + ");\n";
        lit += "</script>\n";
      }

      if (!String.IsNullOrEmpty(cssStyle))
      {
        lit += "<style>" + cssStyle + "</style>";
      }
      // Output order is header, body, footer, license message, then the trace list.
      if (!String.IsNullOrEmpty(header))
      {
        writer.Write(header);
      }
      writer.Write(lit);
      if (!String.IsNullOrEmpty(footer))
      {
        writer.Write(footer);
      }
      if (ly != "")
      {
        writer.Write("<br>" + ly);
      }

      if (trace)
      {
        writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em;clear:both'>" + dmp + "</ul>");
      }
    }
  }

}
