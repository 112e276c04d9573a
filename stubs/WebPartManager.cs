// Stand-ins for the ASP.NET web part types that Mono's System.Web lacks. The manager is a control
// on the host page: it keeps the [Personalizable] properties of the page's web parts in
// App_Data/personalization.xml (restored before the parts load, saved after they pre-render), and
// with ToolPaneView=2 in the query it shows each part's editor parts, as SharePoint's tool pane does.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.UI;
using System.Xml.Linq;

namespace System.Web.UI.WebControls.WebParts
{
    public class WebPartManager : Control
    {
        private readonly List<WebPart> parts = new List<WebPart>();
        private readonly List<EditorPart> editors = new List<EditorPart>();

        public static WebPartManager GetCurrentWebPartManager(Page page)
        {
            return (WebPartManager)page.Items[typeof(WebPartManager)];
        }

        private string FileName
        {
            get { return Page.Server.MapPath("~/App_Data/personalization.xml"); }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Page.Items[typeof(WebPartManager)] = this;
            Page.InitComplete += delegate
            {
                FindParts(Page);
                Restore();
                if (Page.Request.QueryString["ToolPaneView"] == "2")
                {
                    ShowEditors();
                }
            };
            Page.PreRenderComplete += delegate { Save(); };
        }

        private void FindParts(Control control)
        {
            foreach (Control child in control.Controls)
            {
                if (child is WebPart)
                {
                    parts.Add((WebPart)child);
                }
                FindParts(child);
            }
        }

        private static IEnumerable<PropertyInfo> Personalizable(WebPart part)
        {
            return part.GetType().GetProperties().Where(p => p.CanWrite && p.IsDefined(typeof(PersonalizableAttribute), true));
        }

        private XElement Entry(XElement data, WebPart part)
        {
            return data.Elements("part").FirstOrDefault(p => (string)p.Attribute("page") == Page.AppRelativeVirtualPath && (string)p.Attribute("id") == part.ID);
        }

        private void Restore()
        {
            if (!File.Exists(FileName))
            {
                return;
            }
            XElement data = XElement.Load(FileName);
            foreach (WebPart part in parts)
            {
                XElement entry = Entry(data, part);
                if (entry == null)
                {
                    continue;
                }
                foreach (PropertyInfo property in Personalizable(part))
                {
                    XElement value = entry.Elements("property").FirstOrDefault(v => (string)v.Attribute("name") == property.Name);
                    if (value != null)
                    {
                        property.SetValue(part, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(value.Value), null);
                    }
                }
            }
        }

        private void Save()
        {
            // Every request rewrites one entry per page and part ID, shared by all users, while
            // ASP.NET's WebPartManager saves through a personalization provider with separate user
            // and shared scopes, and only when something has changed.
            XElement data = File.Exists(FileName) ? XElement.Load(FileName) : new XElement("personalization");
            foreach (WebPart part in parts)
            {
                XElement entry = Entry(data, part);
                if (entry != null)
                {
                    entry.Remove();
                }
                data.Add(new XElement("part", new XAttribute("page", Page.AppRelativeVirtualPath), new XAttribute("id", part.ID),
                    Personalizable(part).Where(p => p.GetValue(part, null) != null).Select(p => new XElement("property", new XAttribute("name", p.Name),
                        TypeDescriptor.GetConverter(p.PropertyType).ConvertToInvariantString(p.GetValue(part, null))))));
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FileName));
            data.Save(FileName);
        }

        // the tool pane: the host asks each part for its editor parts and hands each the part to edit,
        // its zone and its display through Mono's private fields (Mono hides an editor part without them)
        private void ShowEditors()
        {
            foreach (WebPart part in parts)
            {
                MethodInfo create = part.GetType().GetMethod("CreateEditorParts");
                if (create == null)
                {
                    continue;
                }
                foreach (EditorPart editor in (EditorPartCollection)create.Invoke(part, null))
                {
                    foreach (KeyValuePair<string, object> field in new Dictionary<string, object> { { "webPartToEdit", part }, { "zone", this }, { "display", true } })
                    {
                        typeof(EditorPart).GetField(field.Key, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(editor, field.Value);
                    }
                    Controls.Add(new LiteralControl("<fieldset class='ms-ToolPaneBody'><legend>" + HttpUtility.HtmlEncode(editor.Title) + "</legend>"));
                    Controls.Add(editor);
                    Controls.Add(new LiteralControl("</fieldset>"));
                    editors.Add(editor);
                }
            }
            Button ok = new Button();
            ok.ID = "ToolPaneOK";
            ok.Text = "OK";
            ok.Click += delegate
            {
                foreach (EditorPart editor in editors)
                {
                    editor.ApplyChanges();
                }
                Save();
                Page.Response.Redirect(Page.Request.Path);
            };
            Controls.Add(ok);
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            if (!Page.IsPostBack)
            {
                foreach (EditorPart editor in editors)
                {
                    editor.SyncChanges();
                }
            }
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ConnectionConsumerAttribute : Attribute
    {
        public ConnectionConsumerAttribute(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; private set; }
    }
}
