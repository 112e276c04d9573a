// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll), which cannot be had
// outside a SharePoint farm: only the members that src/ calls. One site collection with one web,
// kept in memory and, inside a web app, read from App_Data/site.xml at the start of each request
// and written back on every Update()/Add.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public enum SPListTemplateType { GenericList = 100 }
    public enum SPFieldType { Text = 2, Note = 3, Choice = 6, Number = 9, URL = 11, User = 20 }
    public enum SPChoiceFormatType { Dropdown }
    public enum SPBasePermissions { AddListItems = 2 }
    public enum SPPrincipalType { User = 1, SecurityGroup = 4 }
    public enum PAGETYPE { PAGE_EDITFORM = 6, PAGE_NEWFORM = 8 }

    public class SPContext
    {
        private static SPContext memory;
        private readonly string fileName;
        internal readonly XElement Data;

        private SPContext(string fileName)
        {
            this.fileName = fileName;
            if (fileName != null && File.Exists(fileName))
            {
                Data = XElement.Load(fileName);
            }
            else
            {
                Data = new XElement("site", new XAttribute("id", Guid.NewGuid()),
                    new XElement("farm", new XAttribute("id", Guid.NewGuid()), new XAttribute("version", "16.0.0.0"),
                        new XElement("server", new XAttribute("name", Environment.MachineName))));
            }
            Site = new SPSite(this);
        }

        /// <summary>
        /// Outside a web request this gives one in-memory context kept for the life of the process,
        /// unlike SharePoint, whose SPContext.Current is null when there is no HTTP context.
        /// </summary>
        public static SPContext Current
        {
            get
            {
                HttpContext http = HttpContext.Current;
                if (http == null)
                {
                    return memory ?? (memory = new SPContext(null));
                }
                SPContext context = (SPContext)http.Items[typeof(SPContext)];
                if (context == null)
                {
                    context = new SPContext(http.Server.MapPath("~/App_Data/site.xml"));
                    http.Items[typeof(SPContext)] = context;
                }
                return context;
            }
        }

        public SPSite Site { get; private set; }
        public SPWeb Web { get { return Site.RootWeb; } }

        internal void Save()
        {
            if (fileName != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                Data.Save(fileName);
            }
        }

        internal XElement Principal(string kind, string attribute, string value)
        {
            return Data.Elements(kind).FirstOrDefault(e => string.Equals((string)e.Attribute(attribute), value, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class SPSite
    {
        internal SPSite(SPContext context)
        {
            RootWeb = new SPWeb(context);
        }

        public SPWeb RootWeb { get; private set; }
    }

    public class SPWeb
    {
        internal readonly SPContext Context;

        internal SPWeb(SPContext context)
        {
            Context = context;
            Lists = new SPListCollection(this);
            SiteGroups = new SPGroupCollection(context);
        }

        public SPListCollection Lists { get; private set; }
        public SPGroupCollection SiteGroups { get; private set; }
        /// <summary>
        /// The flag is stored but never read, so updates go through whatever its value; SharePoint
        /// refuses updates made during a GET request unless it is true.
        /// </summary>
        public bool AllowUnsafeUpdates { get; set; }
        public Guid ID { get { return (Guid)Context.Data.Attribute("id"); } }

        public string Url
        {
            get
            {
                HttpContext http = HttpContext.Current;
                if (http == null)
                {
                    return "http://localhost";
                }
                return http.Request.Url.GetLeftPart(UriPartial.Authority) + http.Request.ApplicationPath.TrimEnd('/');
            }
        }

        public SPUser CurrentUser
        {
            get
            {
                HttpContext http = HttpContext.Current;
                if (http == null || http.User == null)
                {
                    return null;
                }
                XElement user = Context.Principal("user", "login", http.User.Identity.Name);
                return user == null ? null : new SPUser(Context, user);
            }
        }

        public void Update()
        {
            Context.Save();
        }

        public bool IsCurrentUserMemberOfGroup(int groupId)
        {
            SPUser user = CurrentUser;
            return user != null && SiteGroups.GetByID(groupId).Members.Contains(user.ID);
        }
    }

    public class SPUser
    {
        private readonly SPContext context;
        private readonly XElement element;

        internal SPUser(SPContext context, XElement element)
        {
            this.context = context;
            this.element = element;
        }

        public int ID { get { return (int)element.Attribute("id"); } }
        public string Name { get { return (string)element.Attribute("name"); } }
        public string LoginName { get { return (string)element.Attribute("login"); } }
        public bool IsDomainGroup { get { return context.Principal("domaingroup", "login", LoginName) != null; } }
        internal bool MayAddItems { get { return (bool?)element.Attribute("add") ?? false; } }
    }

    public class SPGroupCollection
    {
        private readonly SPContext context;

        internal SPGroupCollection(SPContext context)
        {
            this.context = context;
        }

        public SPGroup GetByID(int id)
        {
            XElement group = context.Principal("group", "id", id.ToString(CultureInfo.InvariantCulture));
            if (group == null)
            {
                throw new SPException("Group cannot be found.");
            }
            return new SPGroup(group);
        }
    }

    public class SPGroup
    {
        private readonly XElement element;

        internal SPGroup(XElement element)
        {
            this.element = element;
        }

        public int ID { get { return (int)element.Attribute("id"); } }
        internal IEnumerable<int> Members
        {
            get { return ((string)element.Attribute("members") ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse); }
        }
    }

    public class SPException : Exception
    {
        public SPException(string message) : base(message) { }
    }

    public class SPListCollection
    {
        private readonly SPWeb web;

        internal SPListCollection(SPWeb web)
        {
            this.web = web;
        }

        public SPList this[string title]
        {
            get
            {
                XElement list = web.Context.Principal("list", "title", title);
                if (list == null)
                {
                    throw new ArgumentException("List '" + title + "' does not exist at site with URL '" + web.Url + "'.");
                }
                return new SPList(web, list);
            }
        }

        public Guid Add(string title, string description, SPListTemplateType templateType)
        {
            Guid id = Guid.NewGuid();
            web.Context.Data.Add(new XElement("list", new XAttribute("title", title), new XAttribute("id", id),
                new XAttribute("description", description), new XAttribute("template", templateType),
                new XElement("field", new XAttribute("name", "Title"), new XAttribute("type", SPFieldType.Text), new XAttribute("required", true))));
            web.Context.Save();
            return id;
        }
    }

    public class SPForm
    {
        public string Url { get; internal set; }
    }

    public class SPList
    {
        internal readonly SPWeb Web;
        internal readonly XElement Element;

        internal SPList(SPWeb web, XElement element)
        {
            Web = web;
            Element = element;
        }

        public Guid ID { get { return (Guid)Element.Attribute("id"); } }
        internal string Title { get { return (string)Element.Attribute("title"); } }
        public SPFieldCollection Fields { get { return new SPFieldCollection(this); } }
        public SPViewCollection Views { get { return new SPViewCollection(this); } }
        public SPListItemCollection Items { get { return new SPListItemCollection(this, Element.Elements("item")); } }
        public int ItemCount { get { return Element.Elements("item").Count(); } }

        public bool ContentTypesEnabled
        {
            get { return (bool?)Element.Attribute("contenttypes") ?? true; }
            set { Element.SetAttributeValue("contenttypes", value); }
        }

        public string DefaultViewUrl
        {
            get { return new Uri(Web.Url).AbsolutePath.TrimEnd('/') + "/Lists/" + Title + "/AllItems.aspx"; }
        }

        public Dictionary<PAGETYPE, SPForm> Forms
        {
            get
            {
                return new Dictionary<PAGETYPE, SPForm>
                {
                    { PAGETYPE.PAGE_NEWFORM, new SPForm { Url = "Lists/" + Title + "/NewForm.aspx" } },
                    { PAGETYPE.PAGE_EDITFORM, new SPForm { Url = "Lists/" + Title + "/EditForm.aspx" } },
                };
            }
        }

        public void Update()
        {
            Web.Context.Save();
        }

        /// <summary>
        /// Only AddListItems is ever granted here, and only to a user whose entry carries
        /// add="true"; every other permission gives false, unlike SharePoint, which evaluates any
        /// requested permission against the user's effective rights.
        /// </summary>
        public bool DoesUserHavePermissions(SPBasePermissions permissions)
        {
            SPUser user = Web.CurrentUser;
            return permissions == SPBasePermissions.AddListItems && user != null && user.MayAddItems;
        }

        public SPListItem GetItemById(int id)
        {
            XElement item = Element.Elements("item").FirstOrDefault(i => (int)i.Attribute("id") == id);
            if (item == null)
            {
                throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            }
            return new SPListItem(this, item);
        }

        /// <summary>
        /// A small subset of CAML is understood: under Where only Eq and nested And are read,
        /// anything else throws SPException, and only the first child of Where counts; OrderBy is
        /// applied, while other query parts such as row limits or view fields are ignored, which
        /// SharePoint would honour.
        /// </summary>
        public SPListItemCollection GetItems(SPQuery query)
        {
            XElement q = XElement.Parse("<Query>" + query.Query + "</Query>");
            IEnumerable<XElement> items = Element.Elements("item");
            XElement where = q.Element("Where");
            if (where != null)
            {
                SPUser user = Web.CurrentUser;
                string userId = user == null ? null : user.ID.ToString(CultureInfo.InvariantCulture);
                items = items.Where(i => Matches(i, where.Elements().First(), userId));
            }
            XElement order = q.Element("OrderBy");
            if (order != null)
            {
                foreach (XElement by in order.Elements("FieldRef").Reverse())
                {
                    string name = (string)by.Attribute("Name");
                    Func<XElement, IComparable> key = i => Sortable(RawValue(i, name));
                    items = ((bool?)by.Attribute("Ascending") ?? true) ? items.OrderBy(key) : items.OrderByDescending(key);
                }
            }
            return new SPListItemCollection(this, items);
        }

        // a value in the query's FieldRef internal name: "_x0020_" is a space; ID and Author are the item's own
        internal static string RawValue(XElement item, string internalName)
        {
            string name = XmlConvert.DecodeName(internalName);
            if (name == "ID" || name == "Author")
            {
                return (string)item.Attribute(name.ToLowerInvariant());
            }
            return item.Elements("v").Where(v => (string)v.Attribute("n") == name).Select(v => v.Value).FirstOrDefault();
        }

        private static IComparable Sortable(string value)
        {
            double number;
            if (value == null)
            {
                return Tuple.Create(0, 0.0, "");
            }
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return Tuple.Create(1, number, "");
            }
            return Tuple.Create(2, 0.0, value);
        }

        // userId: the current user's id, for <UserID/>
        private static bool Matches(XElement item, XElement condition, string userId)
        {
            if (condition.Name == "And")
            {
                return condition.Elements().All(c => Matches(item, c, userId));
            }
            if (condition.Name != "Eq")
            {
                throw new SPException("Unsupported query element: " + condition.Name);
            }
            string actual = RawValue(item, (string)condition.Element("FieldRef").Attribute("Name"));
            XElement value = condition.Element("Value");
            string expected = value.Element("UserID") != null ? userId : value.Value;
            if (actual == null || expected == null)
            {
                return false;
            }
            string type = (string)value.Attribute("Type");
            if (type == "Number" || type == "Integer")
            {
                double a, e;
                return double.TryParse(actual, NumberStyles.Float, CultureInfo.InvariantCulture, out a)
                    && double.TryParse(expected, NumberStyles.Float, CultureInfo.InvariantCulture, out e) && a == e;
            }
            return actual == expected;
        }
    }

    public class SPQuery
    {
        public string Query { get; set; }
    }

    public class SPListItemCollection : IEnumerable
    {
        private readonly SPList list;
        private readonly List<SPListItem> items;

        internal SPListItemCollection(SPList list, IEnumerable<XElement> items)
        {
            this.list = list;
            this.items = items.Select(i => new SPListItem(list, i)).ToList();
        }

        public int Count { get { return items.Count; } }

        public SPListItem Add()
        {
            return new SPListItem(list, null);
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    public class SPListItem
    {
        private readonly SPList list;
        private XElement element;
        private readonly XElement values = new XElement("item");

        internal SPListItem(SPList list, XElement element)
        {
            this.list = list;
            this.element = element;
        }

        public int ID { get { return element == null ? 0 : (int)element.Attribute("id"); } }
        public string Title { get { return (string)this["Title"]; } }

        /// <summary>
        /// A name that no column declares does not throw here as it does in SharePoint: reading
        /// gives the stored text or null, and writing stores the value anyway.
        /// </summary>
        public object this[string field]
        {
            get
            {
                string raw = SPList.RawValue(element ?? values, XmlConvert.EncodeName(field));
                string type = list.Fields.TypeOf(field);
                if (raw == null || type == null)
                {
                    return raw;
                }
                if (type == SPFieldType.Number.ToString())
                {
                    return double.Parse(raw, CultureInfo.InvariantCulture);
                }
                if (type == "Boolean")
                {
                    return bool.Parse(raw);
                }
                return raw;
            }
            set
            {
                // For an item already in the list the value is written straight into the shared
                // XML, so other readers in the same request see it before Update is called, unlike
                // SharePoint, where changes stay on the item object until Update.
                XElement target = element ?? values;
                target.Elements("v").Where(v => (string)v.Attribute("n") == field).Remove();
                if (value != null)
                {
                    target.Add(new XElement("v", new XAttribute("n", field), Convert.ToString(value, CultureInfo.InvariantCulture)));
                }
            }
        }

        public void Update()
        {
            if (element == null)
            {
                int id = list.Element.Elements("item").Select(i => (int)i.Attribute("id")).DefaultIfEmpty(0).Max() + 1;
                SPUser author = list.Web.CurrentUser;
                element = new XElement("item", new XAttribute("id", id), values.Elements());
                if (author != null)
                {
                    element.SetAttributeValue("author", author.ID);
                }
                list.Element.Add(element);
            }
            list.Web.Context.Save();
        }
    }

    public class SPFieldCollection
    {
        private readonly SPList list;

        internal SPFieldCollection(SPList list)
        {
            this.list = list;
        }

        public SPField this[string name]
        {
            get
            {
                XElement field = Find(name);
                if (field == null)
                {
                    throw new ArgumentException("Column '" + name + "' does not exist.");
                }
                return (string)field.Attribute("type") == SPFieldType.Choice.ToString() ? new SPFieldChoice(list, field) : new SPField(list, field);
            }
        }

        public string Add(string name, SPFieldType type, bool required)
        {
            list.Element.Add(new XElement("field", new XAttribute("name", name), new XAttribute("type", type), new XAttribute("required", required)));
            list.Update();
            return XmlConvert.EncodeName(name);
        }

        public bool ContainsField(string name)
        {
            return Find(name) != null;
        }

        internal string TypeOf(string name)
        {
            XElement field = Find(name);
            return field == null ? null : (string)field.Attribute("type");
        }

        private XElement Find(string name)
        {
            return list.Element.Elements("field").FirstOrDefault(f => (string)f.Attribute("name") == name);
        }
    }

    public class SPField
    {
        protected readonly SPList List;
        protected readonly XElement Element;

        internal SPField(SPList list, XElement element)
        {
            List = list;
            Element = element;
        }

        public string Description
        {
            get { return (string)Element.Attribute("description") ?? ""; }
            set { Element.SetAttributeValue("description", value); }
        }

        public bool ShowInEditForm
        {
            get { return (bool?)Element.Attribute("showineditform") ?? true; }
            set { Element.SetAttributeValue("showineditform", value); }
        }

        public bool Hidden
        {
            get { return (bool?)Element.Attribute("hidden") ?? false; }
            set { Element.SetAttributeValue("hidden", value); }
        }

        public virtual void Update()
        {
            List.Update();
        }
    }

    public class SPFieldChoice : SPField
    {
        internal SPFieldChoice(SPList list, XElement element) : base(list, element)
        {
            Choices = new StringCollection();
            Choices.AddRange(element.Elements("choice").Select(c => c.Value).ToArray());
        }

        public StringCollection Choices { get; private set; }

        public string DefaultValue
        {
            get { return (string)Element.Attribute("default"); }
            set { Element.SetAttributeValue("default", value); }
        }

        public SPChoiceFormatType EditFormat
        {
            get { return (SPChoiceFormatType)Enum.Parse(typeof(SPChoiceFormatType), (string)Element.Attribute("format") ?? "Dropdown"); }
            set { Element.SetAttributeValue("format", value); }
        }

        public bool FillInChoice
        {
            get { return (bool?)Element.Attribute("fillin") ?? false; }
            set { Element.SetAttributeValue("fillin", value); }
        }

        public override void Update()
        {
            Element.Elements("choice").Remove();
            foreach (string choice in Choices)
            {
                Element.Add(new XElement("choice", choice));
            }
            base.Update();
        }
    }

    public class SPViewCollection
    {
        public enum SPViewType { Html }

        private readonly SPList list;

        internal SPViewCollection(SPList list)
        {
            this.list = list;
        }

        /// <summary>
        /// Unlike SharePoint, this returns nothing rather than the new SPView, and the stored view
        /// element is read by no other code in this stub, so DefaultViewUrl stays the fixed
        /// AllItems.aspx path.
        /// </summary>
        public void Add(string name, StringCollection fields, string query, uint rowLimit, bool paged, bool makeDefault, SPViewType viewType, bool personal)
        {
            list.Element.Add(new XElement("view", new XAttribute("name", name), new XAttribute("fields", string.Join(",", fields.Cast<string>())),
                new XAttribute("query", query), new XAttribute("rowlimit", rowLimit), new XAttribute("paged", paged), new XAttribute("default", makeDefault)));
            list.Update();
        }
    }

    // a user field's value: "id;#name" pairs joined by ";#"; an id that is no user is a SharePoint group
    public class SPFieldUserValue
    {
        private readonly SPWeb web;
        private readonly string name;

        internal SPFieldUserValue(SPWeb web, int lookupId, string name)
        {
            this.web = web;
            LookupId = lookupId;
            this.name = name;
        }

        public int LookupId { get; private set; }

        public SPUser User
        {
            get
            {
                XElement user = web.Context.Principal("user", "id", LookupId.ToString(CultureInfo.InvariantCulture));
                return user == null ? null : new SPUser(web.Context, user);
            }
        }

        public override string ToString()
        {
            return LookupId + ";#" + name;
        }
    }

    public class SPFieldUserValueCollection : List<SPFieldUserValue>
    {
        public SPFieldUserValueCollection(SPWeb web, string fieldValue)
        {
            string[] parts = fieldValue.Split(new[] { ";#" }, StringSplitOptions.None);
            for (int i = 0; i + 1 < parts.Length; i += 2)
            {
                Add(new SPFieldUserValue(web, int.Parse(parts[i], CultureInfo.InvariantCulture), parts[i + 1]));
            }
        }
    }

    public class SPPrincipalInfo
    {
        public string DisplayName { get; internal set; }
        public string LoginName { get; internal set; }
        public SPPrincipalType PrincipalType { get; internal set; }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm
    {
        private readonly XElement element = SPContext.Current.Data.Element("farm");

        public static SPFarm Local { get { return new SPFarm(); } }

        public Guid Id { get { return (Guid)element.Attribute("id"); } }
        public Version BuildVersion { get { return new Version((string)element.Attribute("version")); } }
        public List<string> Servers { get { return element.Elements("server").Select(s => (string)s.Attribute("name")).ToList(); } }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        // the members of a domain group, as the directory lists them
        public static SPPrincipalInfo[] GetPrincipalsInGroup(SPWeb web, string input, int maxCount, out bool reachedMaxCount)
        {
            XElement group = web.Context.Principal("domaingroup", "login", input);
            List<SPPrincipalInfo> members = group == null ? new List<SPPrincipalInfo>() : group.Elements("member").Select(m => new SPPrincipalInfo
            {
                LoginName = (string)m.Attribute("login"),
                DisplayName = (string)m.Attribute("name") ?? (string)m.Attribute("login"),
                PrincipalType = (bool?)m.Attribute("securitygroup") ?? false ? SPPrincipalType.SecurityGroup : SPPrincipalType.User,
            }).ToList();
            reachedMaxCount = members.Count > maxCount;
            return members.Take(maxCount).ToArray();
        }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public static class CssRegistration
    {
        // adds one stylesheet link per url to the current page's head
        public static void Register(string url)
        {
            System.Web.UI.Page page = HttpContext.Current == null ? null : HttpContext.Current.Handler as System.Web.UI.Page;
            if (page == null || page.Header == null || page.Items.Contains("css:" + url))
            {
                return;
            }
            page.Items["css:" + url] = true;
            page.Header.Controls.Add(new System.Web.UI.LiteralControl("<link rel=\"stylesheet\" type=\"text/css\" href=\"" + HttpUtility.HtmlAttributeEncode(url) + "\"/>\n"));
        }
    }
}

namespace Microsoft.SharePoint.Security
{
    // the namespace that src/ names; SharePoint's code-access permission for its object model
    public sealed class SharePointPermissionAttribute : Attribute { }
}

namespace Microsoft.SharePoint.WebPartPages
{
    // SharePoint's web part manager, as its pages declare it
    public class SPWebPartManager : System.Web.UI.WebControls.WebParts.WebPartManager { }
}
