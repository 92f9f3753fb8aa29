/*
 * Each test renders one part through the local site and checks text in the returned HTML. Part
 * builds the query string, always adding a fresh ID unless the caller passes one, so every request
 * starts with no stored personalization. NewId and StoreFile work together when a test must read
 * or seed the file the site's WebPart base writes for that ID. All requests go through one shared
 * HttpClient and block on .Result, so each test runs its requests one after another.
 */
namespace LanraVex.Tests
{
  using System;
  using System.IO;
  using System.Net;
  using System.Net.Http;
  using System.Text.RegularExpressions;
  using System.Threading;
  using Xunit;

  // Each test requests tests/Part.aspx on the site that ./run.sh test serves: one ZenviLia whose
  // properties are the query string, reading the example database (ODBC unless named otherwise).
  public class PartTests
  {
    /// <summary>
    /// The root the test site is served on; image and script links in the HTML are site-relative
    /// and get appended to it.
    /// </summary>
    private const string Site = "http://127.0.0.1:8080/";
    /// <summary>
    /// The assertions expect this exact text back in the trace when no StrConnection is given.
    /// </summary>
    private const string Odbc = "Driver={PostgreSQL Unicode};Server=127.0.0.1;Port=5432;Database=gauges;Uid=gauge;Pwd=gauge";
    private const string Sales = "select actual, goal, red, yellow, maximum from kpi where name = 'Sales'";
    private static readonly HttpClient Http = new HttpClient();
    /// <summary>
    /// Only changed through Interlocked.Increment, so IDs stay distinct even when tests run in
    /// parallel.
    /// </summary>
    private static int partCounter = 0;

    // the page with a part of a new ID (so nothing stored for another part applies), unless one is given
    private static string Part(params string[] pairs)
    {
      // A new ID is put first so later pairs can all start with "&"; when the caller gives its own
      // ID, the dummy "_=1" takes that first place instead.
      string query = Array.IndexOf(pairs, "ID") < 0 ? "?ID=" + NewId() : "?_=1";
      // Pairs are name, value, name, value; an odd count makes pairs[i + 1] throw.
      for (int i = 0; i < pairs.Length; i += 2)
      {
        // Only values are escaped, so names like "KPILabels" go in as written, while "color:blue"
        // or "R&D" reach the part intact.
        query += "&" + pairs[i] + "=" + Uri.EscapeDataString(pairs[i + 1]);
      }
      return Http.GetStringAsync(Site + "tests/Part.aspx" + query).Result;
    }

    /// <summary>
    /// Ticks alone can repeat within one clock tick, so the counter is appended, giving e.g.
    /// "P638000000000000000_1" then "..._2".
    /// </summary>
    private static string NewId()
    {
      return "P" + DateTime.Now.Ticks + "_" + Interlocked.Increment(ref partCounter);
    }

    // where the site keeps a part's personalization
    private static string StoreFile(string id)
    {
      // The example site's folder is found by climbing from the test binaries until
      // example/web.config appears; if no ancestor has it, dir becomes null and the loop throws.
      DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
      while (!File.Exists(Path.Combine(dir.FullName, "example", "web.config")))
      {
        dir = dir.Parent;
      }
      // Mirrors the WebPart base's StorePath: "~/tests/Part.aspx" loses "~/" and has '/' turned to
      // '_', so ID "P1" maps to tests_Part.aspx_P1.txt.
      return Path.Combine(dir.FullName, "example", "App_Data", "Personalization", "tests_Part.aspx_" + id + ".txt");
    }

    private static string Kpi(string name, bool reverse)
    {
      // bool.ToString() yields "True" or "False", which the part's property converter reads back.
      return Part("GaugeType", "KPI", "KPIReverse", reverse.ToString(), "Query", "select actual, goal, red, yellow from kpi where name = '" + name + "'");
    }

    [Fact]
    public void KpiIndicatorShowsStatusFromThresholds()
    {
      Assert.Contains("color:#009940'><strong>92<", Kpi("Sales", false));
      Assert.Contains("color:#dd9900'><strong>64<", Kpi("Support", false));
      Assert.Contains("color:#cc0000'><strong>31<", Kpi("Returns", false));
      // With KPIReverse the same rows swap colour: the highest value turns red and the lowest
      // green.
      Assert.Contains("color:#cc0000'><strong>92<", Kpi("Sales", true));
      Assert.Contains("color:#009940'><strong>31<", Kpi("Returns", true));

      string html = Part("GaugeType", "KPI", "KPIUnitOfMeasure", " k$", "Precision", "1", "Query", Sales);
      Assert.Contains("<td>Goal:</td><td align=right>75.0 k$</td>", html);
      Assert.Contains("Actual:</td><td align=right><span style='font-size:10pt;color:#009940'><strong>92.0 k$</strong>", html);
      // The img src is HTML-encoded in the page, so it is decoded before being requested; the
      // check is that it serves a PNG.
      HttpResponseMessage image = Http.GetAsync(Site + WebUtility.HtmlDecode(Regex.Match(html, "<img src='/([^']+)'").Groups[1].Value)).Result;
      Assert.Equal(HttpStatusCode.OK, image.StatusCode);
      Assert.Equal("image/png", image.Content.Headers.ContentType.MediaType);

      // With "caption" among the labels, the Goal row is left out and the caption's placeholders
      // are filled from the row.
      html = Part("GaugeType", "KPI", "KPILabels", "caption;x", "Caption", "{actual} of {reference}", "Query", Sales);
      Assert.Contains("<td style=''>92 of 100", html);
      Assert.DoesNotContain("Goal:", html);
    }

    [Fact]
    public void BulletGraphImageCarriesRowAndRanges()
    {
      string html = Part("GaugeType", "BulletGraph", "ChartWidth", "500300", "RangeColors", "111111,222222,333333",
        "Query", "select actual, goal, red, yellow, maximum from kpi where name = 'Support'");
      // The asserted text shows a ChartWidth of 500300 giving a 300x40 chart image and a 50% width
      // attribute.
      Assert.Contains("<img src='https://image-charts.com/chart?chs=300x40&cht=bhs&chd=t:64&chds=0,100&chco=000000", html);
      Assert.Contains("&chm=r,cc0000,0,0.8,0.805,1|r,111111,0,0,0.50|r,222222,0,0.50,0.75|r,333333,0,0.75,1&", html);
      Assert.Contains("width=\"50%\"", html);
    }

    [Fact]
    public void GaugeLoadsItsScriptsAndInitializesFromRow()
    {
      string html = Part("GaugeType", "Gauge", "RangeColors", "cc0000,dd9900,009940", "KPILabels", "Sales;k$", "Query", Sales);
      // Exactly two scripts are expected, and their contents match the two embedded script
      // resources registered in WebResources.cs.
      MatchCollection scripts = Regex.Matches(html, "<script src=\"/(WebResource.axd[^\"]+)\"");
      Assert.Equal(2, scripts.Count);
      string js = "";
      foreach (Match script in scripts)
      {
        js += Http.GetStringAsync(Site + WebUtility.HtmlDecode(script.Groups[1].Value)).Result;
      }
      Assert.Contains("JustGage = function", js);
      Assert.Contains("Raphael", js);
      // The gauge settings come straight from the Sales row: value 92, maximum 120 and thresholds
      // 50,75,120.
      Assert.Contains("value: 92,", html);
      Assert.Contains("max: 120,", html);
      Assert.Contains("levelThresholds: [50,75,120]", html);
      // The expected text includes the newline and indentation of the rendered script, so any
      // change in that layout fails this check.
      Assert.Contains("'#cc0000',\n      '#dd9900',\n      '#009940'", html);
      Assert.Contains("title: 'Sales'", html);
      Assert.Contains("label: 'k$'", html);
      Assert.Matches("_spBodyOnLoadFunctionNames.push\\('JustGageInitializeAESBgauge\\d+'\\)", html);
    }

    [Fact]
    public void TilesColourEachRow()
    {
      string html = Part("GaugeType", "Tile", "ChartWidth", "100", "RangeColors", "aa0000,bb0000,cc0000", "Caption", "[fa-star] {name}",
        "Query", "select actual, goal, red, yellow, maximum, name, tooltip as \"Tooltip\" from kpi order by name");
      // Each tile takes one of the RangeColors from its own row's values, and the tooltip column
      // becomes the title attribute.
      Assert.Contains("<div title='Orders returned' style='padding:4px;width:100px; height:100px;background-color:#aa0000;;float:left;", html);
      Assert.Contains("<div title='Sales this month' style='padding:4px;width:100px; height:100px;background-color:#cc0000;;float:left;", html);
      Assert.Contains("<div title='Tickets closed' style='padding:4px;width:100px; height:100px;background-color:#bb0000;;float:left;", html);
      Assert.Contains("<i class='fa fa-star' aria-hidden='true'></i> Support</div>", html);

      // A column named Color overrides the range colour for that tile.
      html = Part("GaugeType", "Tile", "Caption", "{name}", "Query", "select 10, 0, 50, 75, 100, 'Late' as name, '123456' as \"Color\"");
      Assert.Contains("background-color:#123456;'>Late</div>", html);

      // A tile has no default text, so leaving out Caption gives a message instead of tiles.
      Assert.Contains("Please define the 'Chart Caption'", Part("GaugeType", "Tile", "Query", Sales));
    }

    [Fact]
    public void CaptionFillsPlaceholders()
    {
      string html = Part("GaugeType", "BulletGraph", "Precision", "1", "Options", "suppresszero=1",
        "Caption", "{actual}|{reference}|{goal}|{percent}|{percentdeviation}|{yellow}|{red}|{name}|{amount}|{zero}|",
        "Query", "select 64, 80, 50, 75, 100, 'Support' as name, 12.345 as amount, 0 as zero");
      // " ?%" accepts the percent sign with or without a space, as number formatting differs by
      // culture; suppresszero=1 makes {zero} empty, and Precision 1 turns 12.345 into 12.3.
      Assert.Matches("64.0\\|80.0\\|75.0\\|80 ?%\\|-20 ?%\\|75.0\\|50.0\\|Support\\|12.3\\|\\|", html);
    }

    [Fact]
    public void SqlClientRunsSelect()
    {
      string query = "select actual, goal, red, yellow from kpi where name = 'Returns'";
      // "[gauges]" names a connection string from the site's settings, and the Password property
      // supplies its password.
      Assert.Contains("<strong>31<", Part("GaugeType", "KPI", "StrConnection", "[gauges]", "Password", "gauge", "Query", query));

      string html = Part("GaugeType", "KPI", "StrConnection", "[gauges]", "Password", "gauge", "Options", "elevated=1|trace=1", "Query", query);
      Assert.Contains("<li>Executed elevated", html);
      Assert.Contains("<li>CommandTimeout=45", html);
      Assert.Contains("<strong>31<", html);

      // A wrong password must show the server's login error in the part rather than throw.
      Assert.Contains("Connection Error: Login failed for user 'gauge'", Part("GaugeType", "KPI", "StrConnection", "[gauges]", "Password", "wrong", "Query", query));
    }

    [Fact]
    public void StoredProcedureRunsWithParameters()
    {
      // "name;@param=value;..." calls a stored procedure with those parameters; RangeValues
      // replaces thresholds from the row.
      string north = Part("GaugeType", "KPI", "StrConnection", "[gauges]", "Password", "gauge", "RangeValues", "400,500,600", "Query", "sales_by_region;@region=North;@year=2026");
      Assert.Contains("color:#009940'><strong>530<", north);
      string south = Part("GaugeType", "KPI", "StrConnection", "[gauges]", "Password", "gauge", "RangeValues", "400,500,600", "Query", "sales_by_region;@region=South;@year=2025");
      Assert.Contains("color:#cc0000'><strong>220<", south);
    }

    [Fact]
    public void OdbcConnectionReadsRows()
    {
      Assert.Contains("<strong>64<", Part("GaugeType", "KPI", "StrConnection", Odbc, "Query", "select actual, goal, red, yellow from kpi where name = 'Support'"));
    }

    [Fact]
    public void ConnectionStringComesFromSettings()
    {
      // Without StrConnection the part falls back to the ODBC string, which trace=1 prints.
      string html = Part("GaugeType", "KPI", "Options", "trace=1", "Query", Sales);
      Assert.Contains("<li>Connection String=" + Odbc, html);
      Assert.Contains("<strong>92<", html);

      html = Part("GaugeType", "KPI", "StrConnection", "[gauges]", "Password", "gauge", "Options", "trace=1", "Query", Sales);
      Assert.Contains("<li>Connection String=Data Source=127.0.0.1,1433;Initial Catalog=gauges;UID=gauge", html);
      Assert.Contains("<strong>92<", html);

      // An unknown bracketed name reports itself instead of connecting.
      Assert.Contains("ConnectionString not found: nosuch/", Part("GaugeType", "KPI", "StrConnection", "[nosuch]", "Query", Sales));
    }

    [Fact]
    public void QueryParametersAreFilledIn()
    {
      string id = NewId();
      string html = Part("ID", id, "GaugeType", "BulletGraph", "Precision", "0",
        "Query", "select 1, 0, 0, 0, 100, '{uid}' as u, '{url:[?&]ID=(\\w+)}' as l, '{region}' as r, '{color}' as s, '{1}' as f,"
          + " (select count(*) from sales where region in ('{2}')) as n, '{3}' as x",
        "Caption", "{u}|{l}|{r}|{s}|{f}|{n}|{x}|", "region", "North", "site", "color:blue", "field", "42", "filter", "North,South");
      // {uid} is the server's user name, assumed here to be the account running the tests;
      // {url:...} takes the regex group from the page URL (the ID); {1} and {2} come from field
      // and filter, and the unfilled {3} becomes empty.
      Assert.Contains(Environment.UserName + "|" + id + "|North|blue|42|4||", html);

      html = Part("GaugeType", "BulletGraph", "Caption", "{r}", "filter", "South",
        "Query", "select 1, 0, 0, 0, 100, region as r from sales where region = '{2}' limit 1");
      Assert.Contains(">South</div>", html);

      // outside quotes a value goes in as a string literal; a value is not searched for placeholders again
      html = Part("GaugeType", "BulletGraph", "Precision", "0", "Options", "trace=1", "Caption", "{r}|{q}|{f}|{n}|",
        "region", "R&D", "q", "a {b}", "field", "O'Brien", "filter", "North,South",
        "Query", "select 1, 0, 0, 0, 100, {region} as r, '{q}' as q, '{1}' as f, (select count(*) from sales where region in ({2})) as n");
      Assert.Contains("R&D|a {b}|O'Brien|4|", html);
      // The trace line shows the value quoted as a literal, then HTML-encoded.
      Assert.Contains("<li>Query String:region/&#39;R&amp;D&#39;/", html);
    }

    [Fact]
    public void DateColumnsCompareAsDates()
    {
      // If the columns were compared as text or numbers these rows would not come out green.
      string html = Part("GaugeType", "KPI", "Query", "select date '2026-03-01', date '2026-04-01', date '2026-01-01', date '2026-02-01'");
      Assert.Matches("color:#009940'><strong>[^<]*2026", html);
      Assert.Matches("<td>Goal:</td><td align=right>[^<]*2026", html);
    }

    [Fact]
    public void OptionsChangeTheOutput()
    {
      Assert.Contains("<strong>92<", Part("GaugeType", "KPI", "Options", "showonlyif={1}=yes", "field", "yes", "Query", Sales));
      Assert.DoesNotContain("<strong>", Part("GaugeType", "KPI", "Options", "showonlyif={1}=yes", "field", "no", "Query", Sales));

      // PageReload 5 is in minutes, so the reload timer is 5 × 60 × 1000 = 300000 ms.
      string html = Part("GaugeType", "KPI", "PageReload", "5", "Options", "header=Top|footer=Bottom|css=.x{color:red}|wpclass=mine|trace=1", "Query", Sales);
      Assert.Contains("class=\"mine\"", html);
      Assert.Contains("Top<table", html);
      Assert.Contains("<style>.x{color:red}</style>Bottom", html);
      Assert.Contains(",300000);", html);
      Assert.Contains("<li><b>PreRender</b><li><b>Render</b>", html);
      Assert.Contains("<li>Query=" + WebUtility.HtmlEncode(Sales), html);

      // AEdisabled, or a Title ending in "/disabled", makes the part render no table.
      Assert.DoesNotContain("<table", Part("GaugeType", "KPI", "AEdisabled", "1", "Query", Sales));
      Assert.DoesNotContain("<table", Part("GaugeType", "KPI", "Title", "Sales/disabled", "Query", Sales));
    }

    [Fact]
    public void EvaluationRunsThirtyDaysFromInstallDate()
    {
      string id = NewId();
      string html = Part("ID", id, "GaugeType", "KPI", "Query", Sales);
      Assert.Contains("<strong>92<", html);
      Assert.DoesNotContain("Evaluation Version", html);
      // The first render stores an InstallDate in the part's personalization file.
      Assert.Contains("InstallDate=", File.ReadAllText(StoreFile(id)));

      id = NewId();
      Directory.CreateDirectory(Path.GetDirectoryName(StoreFile(id)));
      // The backdated date is written in sortable "s" format as a "name=value" line, the form the
      // WebPart base's OnInit reads back into properties; 40 days is past the 30-day period.
      File.WriteAllText(StoreFile(id), "InstallDate=" + DateTime.Now.AddDays(-40).ToString("s") + "\n");
      html = Part("ID", id, "GaugeType", "KPI", "Query", Sales);
      Assert.Contains("30 day Evaluation period has expired!<br><b><a href='http://www.vendor.example/apps/page.asp?Q=5751'><font color=#cc0000>Evaluation Version</font>", html);
      Assert.DoesNotContain("<strong>92<", html);

      html = Part("GaugeType", "KPI", "LicenseKey", "ABCD-1234", "Query", Sales);
      Assert.Contains("Invalid License Key<br>", html);
      Assert.DoesNotContain("<strong>92<", html);
    }

    [Fact]
    public void PasswordIsMaskedAndKept()
    {
      string id = NewId();
      string query = "select actual, goal, red, yellow from kpi where name = 'Returns'";
      Assert.Contains("<strong>31<", Part("ID", id, "GaugeType", "KPI", "StrConnection", "[gauges]", "Password", "gauge", "Query", query));
      string stored = File.ReadAllText(StoreFile(id));
      // File.WriteAllLines ends lines with Environment.NewLine, so these "\n" checks rely on a
      // host where that is "\n".
      Assert.Contains("Password=***\n", stored);
      Assert.Contains("InnerPassword=gauge\n", stored);
      // A second request with the same ID still connects, from the stored InnerPassword.
      Assert.Contains("<strong>31<", Part("ID", id, "GaugeType", "KPI", "StrConnection", "[gauges]", "Password", "gauge", "Query", query));
    }

    [Fact]
    public void EditorPartShowsProductAndLicence()
    {
      string html = Part("GaugeType", "KPI", "editor", "1", "Query", Sales);
      Assert.Contains("SQL Bullet Graph Web Part<br>", html);
      Assert.Contains("Version 1.1.35", html);
      Assert.Contains("<font color=green>30 day Evaluation period: 30 days left</font>", html);
    }

    [Fact]
    public void ErrorsAreShown()
    {
      // Each case checks a different failure: no query, an unreachable server, a non-numeric
      // column and unparseable RangeValues.
      Assert.Contains("No SQL Query defined", Part("GaugeType", "KPI"));
      Assert.Contains("Connection Error: ", Part("GaugeType", "KPI", "StrConnection", "Data Source=127.0.0.1,1;UID=x", "Query", Sales));
      Assert.Contains("Data Column Error: ", Part("GaugeType", "KPI", "Query", "select 'abc', 1"));
      Assert.Contains("Invalid Range Values:a,b", Part("GaugeType", "KPI", "RangeValues", "a,b", "Query", "select 1"));
    }
  }
}
