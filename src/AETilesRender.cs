/*
 * Builds the HTML of a tile web part. ProcessTile turns one tile's settings into an opening tile
 * div appended to the shared lit string, choosing its size, content, background and click action.
 * Render then wraps lit with page and instance styles, the header, edit links, licence notes, the
 * footer and the trace, and writes it all at once. VerifyKeyV2 checks a signed licence token and
 * unpacks its fields, while the farm helpers describe the local farm for comparison and display.
 * MyEditor lets the tool pane read and write the part's Options text.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;

namespace AETilesWebpart
{
    public partial class AETiles : System.Web.UI.WebControls.WebParts.WebPart
    {
        // draws one tile into lit; the caller adds the edit dot and badges and closes it with </div></div>
        private void ProcessTile(SPSite site, SPWeb web, SPList list, SPListItem item, string title, string type, string target, string urlString, string size, string css, string message, string bgcolor, string descr, string tileErr)
        {
            // Base tile size and gap come from the web part, and the cases below derive the other
            // sizes from them. With 150 px tiles and a 5 px gap, a Wide tile is 2*150+2*5 = 310 px
            // wide: two tiles plus the margins between them.
            int w = wpTileWidth;
            int h = wpTileHeight;
            int g = tileGap;
            string dims = "width:" + w + "px;height:" + h + "px;";
            // An unknown or empty size keeps the single-tile dims set above. Round also keeps them
            // and only adds the radius.
            switch (size)
            {
                case "Wide":
                    dims = "width:" + (2 * w + 2 * g) + "px;height:" + h + "px;";
                    break;
                case "Big":
                    dims = "width:" + (2 * w + 2 * g) + "px;height:" + (2 * h + 2 * g) + "px;";
                    break;
                case "3x2":
                    // Three tiles across: 3*150+4*5 = 470 px with the example sizes.
                    dims = "width:" + (3 * w + 4 * g) + "px;height:" + (2 * h + 2 * g) + "px;";
                    break;
                case "Tiny":
                    // A quarter tile, half the width and height less one gap: 75-5 = 70 px square
                    // with the example sizes.
                    dims = "width:" + (w / 2 - g) + "px;height:" + (h / 2 - g) + "px;";
                    break;
                case "Round":
                    dims += "border-radius:50%;";
                    break;
                case "Fullwidth":
                    // Full width spans the container, and only the height comes from the tile
                    // setting.
                    dims = "width:100%;height:" + h + "px;";
                    break;
            }

            // the url of a URL field reads "url, description"
            string url = urlString;
            int comma = url.IndexOf(", ");
            if (comma >= 0)
            {
                url = url.Substring(0, comma);
            }
            string host = new Uri(web.Url).GetLeftPart(UriPartial.Authority);
            if (useRelativeUrl && url.StartsWith(host, StringComparison.OrdinalIgnoreCase))
            {
                url = url.Substring(host.Length);
            }

            // The title is HTML-encoded here and reused by several types. Error, Image and Section
            // build their own title markup instead.
            string titleDiv = "<div class=AETItitle>" + HttpUtility.HtmlEncode(title) + "</div>";
            string content = "";
            string click = "";
            // hSpacer is a shared field rewritten for every tile, and it is true only while the
            // current tile is a Section.
            hSpacer = type == "Section";
            // These three types read the list named by the tile's Content (message). A missing
            // list throws from the Lists indexer and is turned into an Error tile in the catch
            // below.
            if (type == "List" || type == "List Items" || type == "Add New Item")
            {
                try
                {
                    SPList tileList = web.Lists[message];
                    content = titleDiv;
                    if (type == "List")
                    {
                        // The item count is shown above the title at the KPI font size. With no
                        // url, the tile links to the list's default view.
                        content = "<div style='font-size:" + kpiFontSize + "px'>" + tileList.ItemCount + "</div>" + content;
                        if (url == "")
                        {
                            url = tileList.DefaultViewUrl;
                        }
                    }
                    else if (type == "List Items")
                    {
                        content += "<ul class=AETIitems>";
                        // n++ == rowLimit stops after exactly rowLimit items. With rowLimit 3,
                        // items 0, 1 and 2 are added and the fourth ends the loop. A limit of 0
                        // shows none, and a negative limit never matches, so every item is listed.
                        int n = 0;
                        foreach (SPListItem listItem in tileList.Items)
                        {
                            if (n++ == rowLimit)
                            {
                                break;
                            }
                            content += "<li>" + HttpUtility.HtmlEncode(listItem.Title) + "</li>";
                        }
                        content += "</ul>";
                    }
                    else
                    {
                        // Add New Item opens the list's new-item form in a dialog. Because click
                        // is now set, the url step further down leaves this tile alone.
                        click = DialogCall(web.Url + "/" + tileList.Forms[PAGETYPE.PAGE_NEWFORM].Url, title);
                    }
                }
                catch (Exception listErr)
                {
                    // Switching type to Error makes the switch below print the message, turns the
                    // background red, and makes the click step skip the tile.
                    type = "Error";
                    tileErr = "List '" + HttpUtility.HtmlEncode(message) + "' not found: " + HttpUtility.HtmlEncode(listErr.Message);
                }
            }

            // List types keep the content built above. Error shows the bold title followed by
            // tileErr, which is already escaped when set in the catch. Any type not named below
            // falls to default.
            switch (type)
            {
                case "Error":
                    content = "<b>" + HttpUtility.HtmlEncode(title) + "</b><br>" + tileErr;
                    break;
                case "List":
                case "List Items":
                case "Add New Item":
                    break;
                case "Icon":
                    // With no iconPrefix, the Content is an icon name, e.g. 'home' gives 'fa
                    // fa-home'. A prefix is prepended as it stands, with no space added.
                    string icon = string.IsNullOrEmpty(iconPrefix) ? "fa fa-" + message : iconPrefix + message;
                    content = "<i class='" + HttpUtility.HtmlAttributeEncode(icon) + "' style='font-size:" + faIconSize + "px'></i>" + titleDiv;
                    break;
                case "Image":
                    // The picture comes from Content, or from the tile url when Content is empty.
                    string src = message == "" ? url : message;
                    content = "<img src='" + HttpUtility.HtmlAttributeEncode(src) + "' alt='' style='width:100%;height:100%;object-fit:cover'><div class=AETIcaption>" + HttpUtility.HtmlEncode(title) + "</div>";
                    break;
                case "Current Date":
                    CultureInfo culture = CultureInfo.CurrentUICulture;
                    // Shows the weekday name above the month and day, both in the request thread's
                    // UI culture.
                    content = "<div class=AETIday>" + DateTime.Now.ToString("dddd", culture) + "</div>" + DateTime.Now.ToString(culture.DateTimeFormat.MonthDayPattern, culture);
                    break;
                case "Digital Clock":
                    // The id joins the part instance and the item ID, so several clocks on one
                    // page get distinct elements. The server fills in the first time, and the
                    // script refreshes it every second in the browser.
                    string clockID = "AETIclock" + wpInstance + "_" + item.ID;
                    content = "<div id='" + clockID + "' style='font-size:" + kpiFontSize + "px'>" + DateTime.Now.ToString("t", CultureInfo.CurrentUICulture) + "</div>"
                        + "<script>setInterval(function(){document.getElementById('" + clockID + "').innerHTML=new Date().toLocaleTimeString([],{hour:'2-digit',minute:'2-digit'})},1000)</script>";
                    break;
                case "KPI":
                    // For KPI, the Content is the large figure, placed above the title as markup.
                    content = "<div style='font-size:" + kpiFontSize + "px'>" + message + "</div>" + titleDiv;
                    break;
                case "Section":
                    content = "<div class=AETIsection>" + HttpUtility.HtmlEncode(title) + "</div>";
                    // A Section is a full-width heading row; clear:both starts it below the
                    // floated tiles before it.
                    dims = "width:100%;clear:both;";
                    break;
                default:
                    // Any other type shows the title followed by the Content as markup.
                    content = titleDiv + message;
                    break;
            }

            // background: a colour, an image url, or the default unless the web part's tile CSS sets one
            string back = "";
            // tileIsDark stays true unless a colour background recomputes it below.
            tileIsDark = true;
            if (type == "Error")
            {
                back = "background:red;";
            }
            else if (type == "Section")
            {
                // An empty sectionBackground leaves Sections with no background of their own.
                back = sectionBackground == "" ? "" : "background:" + sectionBackground + ";";
            }
            else if (IsImageUrl(bgcolor))
            {
                // IsImageUrl finds '.' or '/' in the value, so e.g. '/images/back.jpg' becomes a
                // covering background image.
                back = "background:url(\"" + bgcolor + "\") center/cover;";
            }
            else if (bgcolor != "" || !wpTileCSS.Contains("background"))
            {
                // Reached for any colour, or when the tile has none and the web part's tile CSS
                // sets no background. An empty bgcolor then takes defaultBgColor.
                string color = bgcolor == "" ? defaultBgColor : bgcolor;
                back = "background:" + color + ";";
                try
                {
                    // GetBrightness is the HSL lightness (max+min)/2 of the channels. For #0072c6
                    // that is (198/255+0)/2 ≈ 0.39, below 0.6, so the tile counts as dark.
                    tileIsDark = ColorTranslator.FromHtml(color).GetBrightness() < 0.6;
                }
                catch (Exception)
                {
                    // ColorTranslator throws on a value it can't read, and such a tile is treated
                    // as dark.
                    tileIsDark = true;
                }
            }

            // Only tiles that have a url and no click yet get one here, and Error tiles never do.
            if (url != "" && type != "Error" && click == "")
            {
                // With countClicks, the link goes through clickUrl with the item ID and the
                // encoded target appended, e.g. clickUrl + '7&url=%2fLists%2fX'.
                string go = countClicks ? clickUrl + item.ID + "&url=" + HttpUtility.UrlEncode(url) : url;
                // Empty or unrecognised targets navigate the current window, while None keeps the
                // tile unclickable.
                switch (target)
                {
                    case "New Tab":
                        click = "window.open('" + HttpUtility.JavaScriptStringEncode(go) + "')";
                        break;
                    case "Dialog":
                        click = DialogCall(go, title);
                        break;
                    case "Embedded":
                        // Embedded frames the plain url, not the counting link, and replaces the
                        // tile content. click stays empty.
                        content = "<iframe src='" + HttpUtility.HtmlAttributeEncode(url) + "' style='width:100%;height:100%;border:0'></iframe>";
                        break;
                    case "None":
                        break;
                    default:
                        click = "window.location.href='" + HttpUtility.JavaScriptStringEncode(go) + "'";
                        break;
                }
            }

            // Styles are appended in the order dims, background, web part tile CSS, tile CSS, so
            // later ones override earlier ones. The ';' keeps the two CSS strings apart even when
            // one is empty, which gives 'background:red;;' for an error tile with neither. click
            // is attribute-encoded into a double-quoted onclick.
            lit += "<div class=AETItile style='position:relative;float:left;margin:" + g + "px;" + dims + back + wpTileCSS + ";" + css + "'"
                + (descr == "" ? "" : " title='" + HttpUtility.HtmlAttributeEncode(descr) + "'")
                + (click == "" ? "" : " onclick=\"" + HttpUtility.HtmlAttributeEncode(click) + "\"")
                + "><div class=AETIcontent>" + content;
        }

        // a background that holds "." or "/" is an image url, else a colour
        private static bool IsImageUrl(string background)
        {
            // '#ff8800' and 'accent' count as colours; 'back.jpg' and '/img/x' count as images.
            return background.Contains(".") || background.Contains("/");
        }

        // opens the url in SharePoint's modal dialog
        private string DialogCall(string url, string title)
        {
            // Records in hasDialog that a modal dialog call was emitted. Both values are escaped
            // for single-quoted JavaScript strings.
            hasDialog = true;
            return "SP.UI.ModalDialog.showModalDialog({url:'" + HttpUtility.JavaScriptStringEncode(url) + "',title:'" + HttpUtility.JavaScriptStringEncode(title) + "'})";
        }

        /// <summary>
        /// Everything goes inside one div carrying CssClass: page-wide style, header, per-instance
        /// style, the container holding lit, edit links, licence notes, footer and trace.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            // A disabled or hidden part writes nothing at all, not even the outer div.
            if (isDisabled || hideWebpart)
            {
                return;
            }
            string html = "<div class='" + CssClass + "'>";

            // page design
            string design = "";
            if (!string.IsNullOrEmpty(_PageBackdrop))
            {
                // The backdrop is a fixed, covering image when IsImageUrl sees a path; otherwise
                // it is used as a colour value.
                design += "body{background:" + (IsImageUrl(_PageBackdrop) ? "url(\"" + _PageBackdrop + "\") center/cover fixed" : _PageBackdrop) + "}";
            }
            // The quick launch is hidden and the content moved left unless it is turned on and not
            // marked hidden.
            if (!_QuickLaunch || _QuickLaunchHide)
            {
                design += "#sideNavBox{display:none}#contentBox{margin-left:0}";
            }
            if (design != "")
            {
                html += "<style>" + design + "</style>";
            }
            // The header text goes in as markup, and hideHeader suppresses it.
            if (!string.IsNullOrEmpty(_TileHeader) && !hideHeader)
            {
                html += "<div class=AETIheader>" + _TileHeader + "</div>";
            }

            // this instance's style
            string containerID = "AETI" + ID;
            // Rules are scoped to '#AETI' plus the control ID, e.g. '#AETIg_aetiles', so several
            // parts on one page keep their own styles.
            string box = "#" + containerID;
            string style = "";
            if (fontFamily != "")
            {
                style += box + "{font-family:" + fontFamily + "}";
            }
            if (rtl)
            {
                // !important is needed to beat the float:left written inline on every tile.
                style += box + "{direction:rtl}" + box + " .AETItile{float:right !important}";
            }
            if (nbrColumns > 0)
            {
                // Each column is a tile plus a gap on both sides, so 2 columns of 150 px tiles
                // with 9 px gaps give 2*(150+18) = 336 px. A fixed column count wins over
                // maxColumns.
                style += box + "{width:" + nbrColumns * (wpTileWidth + 2 * tileGap) + "px}";
            }
            else if (maxColumns > 0)
            {
                style += box + "{max-width:" + maxColumns * (wpTileWidth + 2 * tileGap) + "px}";
            }
            if (mobileWidth > 0 || mobileHeight > 0)
            {
                // Only the overrides that are set get written, inside a rule for screens up to 640
                // px wide.
                style += "@media (max-width:640px){" + box + " .AETItile{" + (mobileWidth > 0 ? "width:" + mobileWidth + "px !important;" : "") + (mobileHeight > 0 ? "height:" + mobileHeight + "px !important" : "") + "}}";
            }
            // cssStyle comes after the generated rules, so it can override them.
            style += cssStyle;
            if (style != "")
            {
                html += "<style>" + style + "</style>";
            }

            // The clear:both div ends the floats, so the container's height includes the tiles.
            html += "<div id='" + containerID + "' class=AETIcontainer>" + lit + "<div style='clear:both'></div></div>";

            // Edit links need edit mode, a list author, an existing tiles list and its url.
            if (editTiles && isListAuthor && !tilesListNotFound && tilesListUrl != "")
            {
                // The postback target names the instance. It takes the first non-empty of the
                // connected field, instanceID, the 'instance' query value and the 'ifr' query
                // value, falling back to the control ID.
                string addTileClick = ID;
                foreach (string choice in new string[] { myConnField, instanceID, Page.Request.QueryString["instance"], Page.Request.QueryString["ifr"] })
                {
                    if (!string.IsNullOrEmpty(choice))
                    {
                        addTileClick = choice;
                        break;
                    }
                }
                // Encoding order matters. First JavaScript-escape for the quoted argument, then
                // change '%' to '%25' because a javascript: href is percent-decoded before it
                // runs, then attribute-encode. So 'Q1 "Sales" 100%' becomes 'Q1
                // \&quot;Sales\&quot; 100%25'.
                html += "<div class=AETIedit><a href=\"javascript:__doPostBack('AddTile" + HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(addTileClick).Replace("%", "%25")) + "','AddNewTile')\">add tile</a> | <a href='" + HttpUtility.HtmlAttributeEncode(tilesListUrl) + "'>edit tiles</a></div>";
            }
            if (!string.IsNullOrEmpty(lic))
            {
                html += "<div class=AETIlicense>" + lic + "</div>";
            }
            if (!string.IsNullOrEmpty(licenseInfo))
            {
                html += "<div class=AETIlicense>" + licenseInfo + "</div>";
            }
            if (!string.IsNullOrEmpty(wpFooter))
            {
                html += "<div class=AETIfooter>" + wpFooter + "</div>";
            }
            // The trace lines gathered in dmp are shown only when trace is on.
            if (trace)
            {
                html += "<ul class=AETItrace>" + dmp + "</ul>";
            }
            writer.Write(html + "</div>");
        }

        // LIC V2: base64url token of 77 bytes: version, scheme (4), type, tier, start day (2), end day (2), farm (2), then an ECDSA P-256 signature (r, s) of the SHA-256 of those 13 bytes
        private bool VerifyKeyV2(string key, out string scheme, out int availDays, out int startDay, out int endDay, out int verType, out string farm, out int tierNbr)
        {
            // Every out value is set first, so each false return leaves these defaults, with farm
            // '0'.
            scheme = "";
            availDays = 0;
            startDay = 0;
            endDay = 0;
            verType = 0;
            farm = "0";
            tierNbr = 0;
            try
            {
                // A null key is treated as empty, and the length check then rejects it before any
                // decoding.
                string token = (key ?? "").Trim();
                if (token.Length != LIC_V2_TOKEN_LEN)
                {
                    return false;
                }
                // Converts base64url to standard base64: '-' and '_' go back to '+' and '/', then
                // '=' padding fills up to a multiple of four, e.g. a 103-character token gets one.
                token = token.Replace('-', '+').Replace('_', '/');
                byte[] data = Convert.FromBase64String(token.PadRight(token.Length + (4 - token.Length % 4) % 4, '='));
                // Anything other than 77 bytes, or a different leading version byte, is refused.
                if (data.Length != 77 || data[0] != (byte)LIC_V2_VER[0])
                {
                    return false;
                }
                byte[] hash;
                using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                {
                    // Only the 13 payload bytes are hashed, so the signature covers nothing else.
                    hash = sha.ComputeHash(data, 0, 13);
                }
                // The public key is the P-256 point whose x and y are read as unsigned big-endian
                // numbers from LicV2PubX and LicV2PubY.
                X9ECParameters curve = ECNamedCurveTable.GetByName("P-256");
                ECPublicKeyParameters publicKey = new ECPublicKeyParameters(
                    curve.Curve.CreatePoint(new BigInteger(1, Convert.FromBase64String(LicV2PubX)), new BigInteger(1, Convert.FromBase64String(LicV2PubY))),
                    new ECDomainParameters(curve));
                ECDsaSigner signer = new ECDsaSigner();
                signer.Init(false, publicKey);
                // r is bytes 13-44 and s is bytes 45-76, each unsigned big-endian. A signature
                // that doesn't verify returns false before any field is unpacked.
                if (!signer.VerifySignature(hash, new BigInteger(1, data, 13, 32), new BigInteger(1, data, 45, 32)))
                {
                    return false;
                }
                scheme = Encoding.ASCII.GetString(data, 1, 4);
                verType = data[5];
                tierNbr = data[6];
                // These are 16-bit big-endian fields: bytes 0x01 0x2C give 300.
                startDay = (data[7] << 8) | data[8];
                endDay = (data[9] << 8) | data[10];
                // availDays is the span from start day to end day, and it is negative if the end
                // comes first.
                availDays = endDay - startDay;
                // The farm number becomes a decimal string in the same form FarmCode returns, e.g.
                // bytes 0xF0 0xE1 give '61665'.
                farm = ((data[11] << 8) | data[12]).ToString(CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                // Malformed base64 or any other failure counts as an invalid key.
                return false;
            }
        }

        /// <summary>
        /// Reads the first two bytes of the local farm Id's ToByteArray as one big-endian number,
        /// matching the licence farm field. Guid's first bytes are the low bytes of its first
        /// group, so an id starting a3d9e1f0 gives F0 E1, i.e. '61665'. Returns '' when the farm
        /// can't be read.
        /// </summary>
        private string FarmCode()
        {
            try
            {
                byte[] id = SPFarm.Local.Id.ToByteArray();
                return ((id[0] << 8) | id[1]).ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the number of servers in the local farm, or 0 if the farm can't be read.
        /// </summary>
        private int FarmServerCount()
        {
            try
            {
                return SPFarm.Local.Servers.Count;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private string FarmDesc()
        {
            int count = FarmServerCount();
            // One server reads 'single server'; any other count, including 0 on failure, reads
            // e.g. '3 servers'.
            return count == 1 ? "single server" : count + " servers";
        }

        /// <summary>
        /// Tier 0 is single server, 1 is small farm, and every other value is farm.
        /// </summary>
        private string TierName(int tier)
        {
            if (tier == 0)
            {
                return "single server license";
            }
            return tier == 1 ? "small farm license (up to 2 servers)" : "farm license";
        }
    }

    // the tool pane's editor for the web part's Options
    public class MyEditor : EditorPart
    {
        /// <summary>
        /// Created in CreateChildControls. SyncChanges and ApplyChanges call EnsureChildControls
        /// first so it exists before they use it.
        /// </summary>
        private TextBox options;

        public MyEditor()
        {
            Title = "Tile Options";
        }

        protected override void CreateChildControls()
        {
            options = new TextBox();
            // This ID makes the posted field name end in '$Options'.
            options.ID = "Options";
            options.TextMode = TextBoxMode.MultiLine;
            options.Rows = 5;
            Controls.Add(options);
        }

        public override void SyncChanges()
        {
            EnsureChildControls();
            // Loads the part's current Options into the box when the pane is shown.
            options.Text = ((AETiles)WebPartToEdit).Options;
        }

        public override bool ApplyChanges()
        {
            EnsureChildControls();
            ((AETiles)WebPartToEdit).Options = options.Text;
            // Writes the box back to the part's Options; returning true reports the change as
            // applied.
            return true;
        }
    }
}
