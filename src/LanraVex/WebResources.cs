using System.Web.UI;

[assembly: WebResource("LanraVex.justgage.js", "text/javascript")]
[assembly: WebResource("LanraVex.raphael.2.1.0.min.js", "text/javascript")]
[assembly: WebResource("LanraVex.KPIred.png", "image/png")]
[assembly: WebResource("LanraVex.KPIyellow.png", "image/png")]
[assembly: WebResource("LanraVex.KPIgreen.png", "image/png")]
