/*
 * Supplies a SharePoint web part editor pane that shows fixed product and version text plus
 * optional license text, and edits no web part properties.
 */
using System;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI;
using Microsoft.SharePoint;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using System.Xml.Serialization;
using System.Drawing.Drawing2D;
using System.Web;


namespace LanraVex
{
    public class MyEditor : EditorPart
    {
        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write("SQL Bullet Graph Web Part<br>&copy; 2020 <a href='http://www.vendor.example/sharepoint' title='Northwind Solutions Sharepoint Homepage'>NORTHWIND SOLUTIONS LTD</a>");
            writer.Write("<br><span style='color:gray'>&nbsp;&nbsp;Version 1.1.35</span>");
            // The green license line is written only when ZenviLia.licenseInfo differs from an
            // empty string.
            if (ZenviLia.licenseInfo != "")
            {
                writer.Write("<br/><font color=green>" + ZenviLia.licenseInfo + "</font>");
            }
        }


        public override void SyncChanges()
        {
        }

        /// <summary>
        /// Returns true without copying any value to the web part.
        /// </summary>
        public override bool ApplyChanges()
        {
            return true;
        }

    }
}
