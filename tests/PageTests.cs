/*
 * xUnit tests that share one Host through IClassFixture, so every test in the class talks to the
 * same server process and scratch folder. Each test first calls Reset with site data built by
 * Data. It may then add personalization or feature files, fetch or post pages as a named user, and
 * check fragments of the HTML and the saved site.xml. Titles pulls tile titles out of a page, so
 * only tiles that render an AETItitle div are counted.
 */
using System;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace AETilesWebpart.Tests
{
    public class PageTests : IClassFixture<Host>
    {
        private readonly Host host;

        public PageTests(Host host)
        {
            this.host = host;
        }

        private static string[] Titles(string page)
        {
            // Section, Image and Error tiles write no AETItitle div, so they are left out of the
            // result.
            return Regex.Matches(page, "<div class=AETItitle>(.*?)</div>").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        }

        [Fact]
        public void FirstLoadCreatesTheTilesList()
        {
            host.Reset(Data.Site(""));
            // The list is created on the first admin load, reported in the page, and stored in
            // site.xml.
            Assert.Contains("creating list AETiles", host.Get("Default.aspx", "admin"));
            var list = host.Site().Elements("list").Single(l => (string)l.Attribute("title") == "AETiles");
            Assert.Equal(new[] { "Title", "Description", "Tile Type", "Content", "Background", "URL", "Visibility", "Size", "Target", "Sort Order", "CSS", "Instance", "Clicks" },
                list.Elements("field").Select(f => (string)f.Attribute("name")));
            Assert.Contains("Clone", list.Elements("field").Single(f => (string)f.Attribute("name") == "Tile Type").Elements("choice").Select(c => c.Value));
            Assert.Equal("EditView", (string)list.Element("view").Attribute("name"));
            // A second load finds the list and creates nothing.
            Assert.DoesNotContain("creating list", host.Get("Default.aspx", "admin"));
        }

        [Fact]
        public void ShowsTheInstanceTilesInSortOrder()
        {
            // Sort orders put First (10) before Second (20) and the clone (30). Off is disabled,
            // Elsewhere belongs to g_other, and the clones of 99 and 'two' fail.
            host.Reset(Data.Site(Data.Tiles(
                Data.Tile(1, "Second", 20, "Size", "Wide", "Background", "accent"),
                Data.Tile(2, "First", 10, "Tile Type", "Text", "Size", "Round", "Background", "calm"),
                Data.Tile(3, "Off", 5, "Disabled", "True"),
                Data.Tile(4, "Elsewhere", 1, "Instance", "g_other"),
                Data.Tile(5, "Copy", 30, "Tile Type", "Clone", "Content", "2"),
                Data.Tile(6, "Lost", 40, "Tile Type", "Clone", "Content", "99"),
                Data.Tile(7, "Unnamed", 50, "Tile Type", "Clone", "Content", "two"))));
            host.Personalize("TilePalette", "accent=#ff8800;calm=#00aa88");
            string page = host.Get("Default.aspx", "reader");
            // Copy clones tile 2 and so shows the title First again, while the error tiles have no
            // title div.
            Assert.Equal(new[] { "First", "Second", "First" }, Titles(page));
            // Round keeps 150x150 and 'calm' resolves through the palette. Wide is 2*150+2*5 = 310
            // px.
            Assert.Contains("width:150px;height:150px;border-radius:50%;background:#00aa88;", page);
            Assert.Contains("width:310px;height:150px;background:#ff8800;", page);
            Assert.Contains("background:red;;'><div class=AETIcontent><b>Lost</b><br>The specified tile ID could not be found.", page);
            Assert.Contains("<b>Unnamed</b><br>Please enter the numeric tile ID into the 'Content' setting.", page);
            // tileID shows a single tile, and instance switches to another instance's tiles.
            Assert.Equal(new[] { "Second" }, Titles(host.Get("Default.aspx?tileID=1")));
            Assert.Equal(new[] { "Elsewhere" }, Titles(host.Get("Default.aspx?instance=g_other")));
            // With MyTiles on, reader sees none of these tiles, all authored by user 1, while
            // admin still sees the same three.
            host.Personalize("MyTiles", "True");
            Assert.Empty(Titles(host.Get("Default.aspx", "reader")));
            Assert.Equal(new[] { "First", "Second", "First" }, Titles(host.Get("Default.aspx", "admin")));
        }

        [Fact]
        public void ColourPaletteFromAFile()
        {
            host.Reset(Data.Site(Data.Tiles(Data.Tile(1, "Warm", 10, "Background", "accent"), Data.Tile(2, "Unknown", 20, "Background", "none"))));
            host.FeatureFile("corporate.txt", "accent=#aa0000\n#00bb00");
            host.Personalize("TilePalette", "corporate");
            string page = host.Get("Default.aspx");
            // 'accent' is read from the palette file in the feature folder.
            Assert.Contains("background:#aa0000;", page);
            // 'none' has no palette entry, so that tile falls back to the default #0072c6.
            Assert.Contains("background:#0072c6;", page);
            host.Personalize("TilePalette", "missing");
            // A missing palette file is reported in the page by its name.
            Assert.Contains("AETilesWebpart\\missing.txt' not found!", host.Get("Default.aspx"));
        }

        [Fact]
        public void AddTilePostsBackANewTileAfterTheTopOne()
        {
            host.Reset(Data.Site(Data.Tiles(Data.Tile(1, "Top", 40))));
            // The postback target is 'AddTile' plus the instance, with the argument AddNewTile, as
            // the add tile link sends.
            string page = host.Post("Default.aspx", "admin", "__EVENTTARGET", "AddTileg_aetiles", "__EVENTARGUMENT", "AddNewTile");
            Assert.Equal(new[] { "Top", "New Tile" }, Titles(page));
            var added = host.Site().Element("list").Elements("item").Single(i => (int)i.Attribute("id") == 2);
            Assert.Equal("1", (string)added.Attribute("author"));
            // The new item is id 2 by the admin, with sort order 50, ten above the top tile's 40,
            // so it sorts after it; it also gets a default title, instance, colour and size.
            Assert.Equal(new[] { "New Tile", "g_aetiles", "#0072c6", "Square", "50" }, added.Elements("v").Select(v => v.Value));
        }

        [Fact]
        public void AuthorsGetEditDotsAndLinksReadersDoNot()
        {
            host.Reset(Data.Site(Data.Tiles(Data.Tile(1, "Tile", 10))));
            string page = host.Get("Default.aspx", "admin");
            Assert.Contains("<div class=AETIeditbutton", page);
            Assert.Contains("url:'http://127.0.0.1:", page);
            // The edit dot opens the item's edit form with the page as Source.
            Assert.Contains("/Lists/AETiles/EditForm.aspx?ID=1&Source=/Default.aspx'", page);
            Assert.Contains("href=\"javascript:__doPostBack('AddTileg_aetiles','AddNewTile')\">add tile</a>", page);
            Assert.Contains("href='/Lists/AETiles/EditView.aspx?FilterField1=Instance&amp;FilterValue1=g_aetiles'>edit tiles</a>", page);
            Assert.Contains("window.__doPostBack", page);
            // subtile with src makes the form return to src, URL-encoded into Source.
            Assert.Contains("EditForm.aspx?ID=1&Source=%2fHome.aspx%3fview%3d1%26page%3d2', title:'Edit Tile'",
                host.Get("Default.aspx?subtile=1&src=" + Uri.EscapeDataString("/Home.aspx?view=1&page=2"), "admin"));
            // The instance reaches the link escaped for JavaScript, then for HTML, with '%'
            // written as '%25'.
            Assert.Contains("href=\"javascript:__doPostBack('AddTileQ1 \\&quot;Sales\\&quot; 100%25','AddNewTile')\">add tile</a>",
                host.Get("Default.aspx?instance=" + Uri.EscapeDataString("Q1 \"Sales\" 100%"), "admin"));
            // A reader, or admin with edit=no, gets the tiles but no edit controls.
            foreach (string other in new[] { host.Get("Default.aspx", "reader"), host.Get("Default.aspx?edit=no", "admin") })
            {
                Assert.Equal(new[] { "Tile" }, Titles(other));
                Assert.DoesNotContain("AETIeditbutton", other);
                Assert.DoesNotContain("add tile", other);
            }
        }

        [Fact]
        public void VisibilityShowsATileToItsUsersAndGroupMembersOnly()
        {
            // Visibility holds 'id;#name' pairs of users or groups.
            host.Reset(Data.Site(Data.Tiles(
                Data.Tile(1, "Everyone", 10),
                Data.Tile(2, "For Reader", 20, "Visibility", "2;#Reader"),
                Data.Tile(3, "For Tile Readers", 30, "Visibility", "3;#Tile Readers"),
                Data.Tile(4, "For Staff", 40, "Visibility", "1;#Admin;#5;#Staff"))));
            // An anonymous visitor sees only the unrestricted tile.
            Assert.Equal(new[] { "Everyone" }, Titles(host.Get("Default.aspx")));
            Assert.Equal(new[] { "Everyone", "For Reader" }, Titles(host.Get("Default.aspx", "reader")));
            // This user is a member of group 3.
            Assert.Equal(new[] { "Everyone", "For Tile Readers" }, Titles(host.Get("Default.aspx", "gina")));
            // User 7 is in DOMAIN\staff by a claims login, user 6 through the nested group
            // DOMAIN\sub, and admin is user 1 named in the field.
            Assert.Equal(new[] { "Everyone", "For Staff" }, Titles(host.Get("Default.aspx", "erin")));
            Assert.Equal(new[] { "Everyone", "For Staff" }, Titles(host.Get("Default.aspx", "dan")));
            Assert.Equal(new[] { "Everyone", "For Staff" }, Titles(host.Get("Default.aspx", "admin")));
        }

        [Fact]
        public void EvaluationCountsDownFromTheSavedInstallDateThenExpires()
        {
            host.Reset(Data.Site(Data.Tiles(Data.Tile(1, "Tile", 10))));
            // Without a saved install date, the count starts at 30 days and stays there on the
            // next load, with no Web Part Manager message.
            Assert.Contains("30 day Evaluation period: 30 days left", host.Get("Default.aspx"));
            string saved = host.Get("Default.aspx");
            Assert.Contains("30 day Evaluation period: 30 days left", saved);
            Assert.DoesNotContain("Web Part Manager:", saved);

            // Install dates are saved in invariant culture; 10 days back leaves 20 days.
            host.Personalize("InstallDate", DateTime.Now.AddDays(-10).ToString(CultureInfo.InvariantCulture));
            Assert.Contains("30 day Evaluation period: 20 days left", host.Get("Default.aspx"));

            // After 31 days the notice turns to expired, adds farm details and hides the tiles.
            // The single-server farm comes from Data.Site.
            host.Personalize("InstallDate", DateTime.Now.AddDays(-31).ToString(CultureInfo.InvariantCulture));
            string expired = host.Get("Default.aspx");
            Assert.Contains("30 day Evaluation period has expired!<br><b><a href='https://vendor.example/apps/page_Q-5790'><font color=#cc0000>Evaluation Version", expired);
            Assert.Contains("Farm ID: ", expired);
            Assert.Contains("Farm size: single server", expired);
            Assert.Empty(Titles(expired));
        }

        [Fact]
        public void BadLicenceKeysAreRefused()
        {
            host.Reset(Data.Site(Data.Tiles(Data.Tile(1, "Tile", 10))));
            // A malformed key shows Invalid License Key instead of the evaluation notice, and the
            // tiles are hidden.
            host.Personalize("LicenseKey", "not-a-key");
            string page = host.Get("Default.aspx");
            Assert.Contains("<div class=AETIlicense>Invalid License Key<br>", page);
            Assert.DoesNotContain("Evaluation period", page);
            Assert.Empty(Titles(page));

            // Clearing personalization drops the key, so the token below comes only from
            // License.txt in the feature folder.
            host.Personalize();
            // well formed, but not signed by the maker
            byte[] token = new byte[77];
            // r and s stay zero, which ECDSA verification refuses, so VerifyKeyV2 returns false.
            token[0] = (byte)'5';
            System.Text.Encoding.ASCII.GetBytes("AETI").CopyTo(token, 1);
            // The token is encoded as unpadded base64url, the form VerifyKeyV2 converts back.
            host.FeatureFile("License.txt", Convert.ToBase64String(token).TrimEnd('=').Replace('+', '-').Replace('/', '_'));
            Assert.Contains("<div class=AETIlicense>Invalid License Key<br>", host.Get("Default.aspx"));
        }

        [Fact]
        public void OptionsAndQueryOverrides()
        {
            host.Reset(Data.Site(Data.Tiles(Data.Tile(1, "Tile", 10))));
            // Options are '|'-separated key=value pairs. 'Open Sans/local' yields the quoted
            // family, and 2 columns of 150 px tiles with a 9 px gap give 2*(150+18) = 336 px.
            host.Personalize("Options", "gap=9|footer=Tiles footer|columns=2|font=Open Sans/local|rtl=1", "TileHeader", "My Tiles");
            string page = host.Get("Default.aspx");
            Assert.Contains("margin:9px;width:150px;height:150px;", page);
            Assert.Contains("<div class=AETIheader>My Tiles</div>", page);
            Assert.Contains("#AETIg_aetiles{font-family:\"Open Sans\"}#AETIg_aetiles{direction:rtl}", page);
            Assert.Contains("#AETIg_aetiles{width:336px}", page);
            Assert.Contains("<div class=AETIfooter>Tiles footer</div>", page);
            Assert.DoesNotContain("AETItrace", page);

            // Query values override settings: tilewidth sets the width, css is appended to each
            // tile's style, aetrace shows the trace, and options adds hideheader.
            page = host.Get("Default.aspx?tilewidth=100&css=border:1px&aetrace=1&options=hideheader=1");
            Assert.Contains("width:100px;height:150px;background:#0072c6;border:1px;", page);
            Assert.DoesNotContain("AETIheader", page);
            Assert.Contains("<ul class=AETItrace><li><b>OnLoad</b>", page);
            Assert.Contains("<li><b>CreateChildControls</b>", page);
            Assert.Contains("<li><b>OnPreRender</b>", page);

            // hide=1 drops the whole part markup.
            Assert.DoesNotContain("AETiles AEWebpart", host.Get("Default.aspx?options=hide=1"));
        }

        [Fact]
        public void ToolPaneEditsTheOptions()
        {
            host.Reset(Data.Site(Data.Tiles(Data.Tile(1, "Tile", 10))));
            host.Personalize("Options", "footer=Before");
            // ToolPaneView=2 shows MyEditor, with its textarea prefilled with the saved Options.
            string pane = host.Get("Default.aspx?ToolPaneView=2", "admin");
            Assert.Contains("<legend>Tile Options</legend>", pane);
            Assert.Matches("<textarea [^>]*name=\"g_aetiles_editorPart\\$Options\"[^>]*>\\s*footer=Before</textarea>", pane);
            // Posting the box with ToolPaneOK stores the new Options in place of the old footer
            // setting.
            host.Post("Default.aspx?ToolPaneView=2", "admin", "g_aetiles_editorPart$Options", "gap=9", "ToolPaneOK", "OK");
            string page = host.Get("Default.aspx");
            Assert.Contains("margin:9px;", page);
            Assert.DoesNotContain("Before", page);
            Assert.DoesNotContain("<textarea", page);
        }

        [Fact]
        public void ConnectedProviderFieldFiltersTheTiles()
        {
            host.Reset(Data.Site(Data.Tiles(
                Data.Tile(1, "Mine", 10),
                Data.Tile(2, "Theirs", 20, "Instance", "g_other"),
                Data.Tile(3, "Figures", 30, "Instance", "g_other", "Tile Type", "KPI", "Content", "42"))));
            // Builds a page whose provider hands the 'field' query value to the part through
            // SetConnectionInterface.
            File.WriteAllText(Path.Combine(host.App, "Connected.aspx"),
                "<%@ Page Language='C#' %><%@ Register Assembly='AETilesWebpart' Namespace='AETilesWebpart' TagPrefix='ae' %>"
                + "<%@ Register Assembly='AETilesWebpart' Namespace='Microsoft.SharePoint.WebPartPages' TagPrefix='sp' %><%@ Import Namespace='System.Web.UI.WebControls.WebParts' %>"
                + "<script runat='server'>class Provider : IWebPartField {"
                + " public System.ComponentModel.PropertyDescriptor Schema { get { return null; } }"
                + " public void GetFieldValue(FieldCallback callback) { callback(HttpContext.Current.Request.QueryString[\"field\"]); } }"
                + " void Page_Load(object sender, EventArgs e) { g_aetiles.SetConnectionInterface(new Provider()); }</script>"
                + "<html><head runat='server'></head><body><form runat='server'><ae:AETiles ID='g_aetiles' runat='server'/>"
                + "<sp:SPWebPartManager runat='server'/></form></body></html>");
            // g_other yields that instance's tiles, while KPI yields only the KPI tile.
            Assert.Equal(new[] { "Theirs", "Figures" }, Titles(host.Get("Connected.aspx?field=g_other")));
            Assert.Equal(new[] { "Figures" }, Titles(host.Get("Connected.aspx?field=KPI")));
        }

        [Fact]
        public void BrowserModeMetaTags()
        {
            host.Reset(Data.Site(Data.Tiles(Data.Tile(1, "Tile", 10))));
            // The browser=edge option emits IE=edge.
            host.Personalize("Options", "browser=edge");
            Assert.Contains("<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\"/>", host.Get("Default.aspx"));
            // A farm version beginning with 14 gets IE=10 and the stylesheet from
            // /_layouts/images.
            host.Reset(Data.Site(Data.Tiles(Data.Tile(1, "Tile", 10)), "14.0.7015.1000"));
            string page = host.Get("Default.aspx");
            Assert.Contains("<meta http-equiv=\"X-UA-Compatible\" content=\"IE=10\"/>", page);
            Assert.Contains("href=\"/_layouts/images/AETilesWebpart/AETiles.css\"", page);
        }

        [Fact]
        public void DisabledRendersNothing()
        {
            host.Reset(Data.Site(Data.Tiles(Data.Tile(1, "Tile", 10))));
            // AEdisabled=1 leaves the page itself intact, contentBox included, but without any
            // part markup.
            string page = host.Get("Default.aspx?AEdisabled=1", "admin");
            Assert.Contains("id=\"contentBox\"", page);
            Assert.DoesNotContain("AETiles", page);
        }

        [Fact]
        public void PageDesign()
        {
            host.Reset(Data.Site(Data.Tiles(Data.Tile(1, "Tile", 10))));
            // The colour backdrop and QuickLaunchHide together give both page rules.
            host.Personalize("PageBackdrop", "#abcdef", "QuickLaunchHide", "True");
            Assert.Contains("<style>body{background:#abcdef}#sideNavBox{display:none}#contentBox{margin-left:0}</style>", host.Get("Default.aspx"));
            // Personalize replaces all properties, so QuickLaunchHide is gone and only the image
            // backdrop rule is written.
            host.Personalize("PageBackdrop", "/images/back.jpg");
            string page = host.Get("Default.aspx");
            Assert.Contains("<style>body{background:url(\"/images/back.jpg\") center/cover fixed}</style>", page);
        }
    
    }
}
