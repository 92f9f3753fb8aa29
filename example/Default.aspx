<%@ Page Language="C#" %>
<%@ Register TagPrefix="wp" Namespace="System.Web.UI.WebControls.WebParts" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="lv" Namespace="LanraVex" Assembly="LanraVex" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <title>LanraVex example</title>
  <script type="text/javascript">
    // SharePoint's master page runs these functions once the page has loaded
    var _spBodyOnLoadFunctionNames = [];
    window.onload = function () {
      for (var i = 0; i < _spBodyOnLoadFunctionNames.length; i++) {
        window[_spBodyOnLoadFunctionNames[i]]();
      }
    };
  </script>
</head>
<body>
  <form runat="server">
    <wp:WebPartManager runat="server" />
    <h3>KPI indicator</h3>
    <lv:ZenviLia ID="SalesKpi" runat="server" Title="Sales KPI" GaugeType="KPI" KPIUnitOfMeasure=" k$"
      Query="select actual, goal, red, yellow from kpi where name = 'Sales'" />
    <h3>Bullet graph</h3>
    <lv:ZenviLia ID="SupportBullet" runat="server" Title="Support" GaugeType="BulletGraph" ChartWidth="300"
      Query="select actual, goal, red, yellow, maximum from kpi where name = 'Support'"
      Caption="Support: {actual} of {reference} ({percent})" />
    <h3>Gauge</h3>
    <lv:ZenviLia ID="SalesGauge" runat="server" Title="Sales gauge" GaugeType="Gauge" KPILabels="Sales;k$"
      RangeColors="cc0000,dd9900,009940" Query="select actual, goal, red, yellow, maximum from kpi where name = 'Sales'" />
    <h3>Tiles</h3>
    <lv:ZenviLia ID="KpiTiles" runat="server" Title="All KPIs" GaugeType="Tile" ChartWidth="120"
      RangeColors="f4cccc,fff2cc,d9ead3" Caption="[fa-line-chart] {name}<br/><b>{actual}</b> of {reference}"
      Query="select actual, goal, red, yellow, maximum, name, tooltip as &quot;Tooltip&quot; from kpi order by name" />
    <div style="clear:both"></div>
    <h3>SQL Server: SELECT</h3>
    <lv:ZenviLia ID="ReturnsSql" runat="server" Title="Returns" GaugeType="KPI" StrConnection="[gauges]" Password="gauge"
      Query="select actual, goal, red, yellow from kpi where name = 'Returns'" />
    <h3>SQL Server: stored procedure</h3>
    <lv:ZenviLia ID="NorthProc" runat="server" Title="North sales" GaugeType="KPI" StrConnection="[gauges]" Password="gauge"
      KPILabels="Goal;North 2026" RangeValues="400,500,600" Query="sales_by_region;@region=North;@year=2026" />
  </form>
</body>
</html>
