/*
 * Builds the tile web part's output during pre-render. It first collects candidate license keys
 * from the part property, app settings, a License.txt file and, under SPFx hosting, the query
 * string. Each key is checked against this farm's code and server count; when nothing licenses the
 * part, it writes an evaluation notice and stops. Otherwise it opens the "AETiles" list on the
 * current or root web, creating it with its full schema if it is missing, and can add a new tile.
 * It then queries the tiles for the resolved instance by sort order, filters each by Disabled and
 * Visibility, and hands it to ProcessTile before appending edit, comment and like markup to the
 * shared lit string. Trace text goes to dmp, and the highest sort order seen is kept in ViewState
 * for the next add-tile request.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using System.IO;
using System.Web;
using System.Web.Configuration;
using System.Configuration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.Win32;

namespace AETilesWebpart
{
    public partial class AETiles : System.Web.UI.WebControls.WebParts.WebPart
    {
        /// <summary>
        /// Runs on every render before output. All markup it produces is accumulated in the lit
        /// field and all diagnostics in dmp, both fields of the partial class, so the order of the
        /// appends below is the order of the output.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            // A disabled part returns before anything else, without even changing its chrome.
            if(isDisabled)
            {
                return;
            }
            // A hidden part drops its chrome and returns before any license or list work, so no
            // tile markup is built.
            if (hideWebpart)
            {
                this.ChromeType = PartChromeType.None;
                return;
            }
            // Diagnostic text is only collected when trace is on; the same guard pattern is used
            // throughout the method.
            if(trace) { dmp += "<li><b>OnPreRender</b>"; }
            string appAETI = ConfigurationSettings.AppSettings["AETI"];
            // The install date is stamped only for classic hosting, only while no date has been
            // stored yet (MinValue) and only when no AETI app setting exists. It is the start
            // point of the 30-day evaluation window checked further down.
            if ((!isSPFx) && (InstallDate == System.DateTime.MinValue) && string.IsNullOrEmpty(appAETI))
            {
                try
                {
                    //need to get the webpart manager to save the webpart in case they are using a trial copy
                    bool isWebpart = false;
                    // GetCurrentWebPartManager yields null when the control is not on a web part
                    // page. In that case the date is set in memory but personalization is not
                    // marked dirty, so it is not saved.
                    WebPartManager m = System.Web.UI.WebControls.WebParts.WebPartManager.GetCurrentWebPartManager(this.Page);
                    isWebpart = (m != null);
                    //set the initial installation date
                    InstallDate = System.DateTime.Now;
                    //if instance of webpart, mark it as dirty so that it is saved
                    if (isWebpart) { this.SetPersonalizationDirty(); }
                }
                catch (Exception ee)
                {
                    // A failure here is reported in the visible output, not only in the trace.
                    lit += "Web Part Manager:" + ee.Message;
                }
            }
            // Keys are gathered in a fixed order: the part property, then the AETI and AEWB app
            // settings, then the license file, then the lk query value. The verification loop
            // stops at the first key that passes, so earlier sources take precedence.
            List<string> keyList = new List<string>();
            if (!string.IsNullOrEmpty(_LicenseKey))
            {
                keyList.Add(_LicenseKey);
            }
            string appKey = ConfigurationSettings.AppSettings["AETI"];
            if (!string.IsNullOrEmpty(appKey))
            {
                keyList.Add(appKey);
            }
            string appKeyV2 = ConfigurationSettings.AppSettings["AEWB"];
            if (!string.IsNullOrEmpty(appKeyV2))
            {
                keyList.Add(appKeyV2);
            }

            //also check license.txt or license.dat file
            try
            {
                // The file name is appended directly to featurePath, so featurePath must already
                // end with a path separator for the file to be found.
                string licFile = featurePath + "License.txt";
                if(trace) { dmp = dmp + "<br>LicFile=" + licFile; }
                // A missing or unreadable file throws here; the catch below only traces it, so
                // having no license file is a normal case.
                StreamReader sr = new StreamReader(licFile);
                string lkey = sr.ReadToEnd();
                sr.Close();
                if (trace) { dmp = dmp + "<br>LicKey=[" + lkey + "]"; }
                // The whole file content is added as one key, without trimming, so any trailing
                // newline is part of the key text passed to VerifyKeyV2.
                if (!string.IsNullOrEmpty(lkey))
                {
                    keyList.Add(lkey);
                }
            }
            catch (Exception keyerr)
            {
                if (trace) { dmp = dmp + "<li>License File Read Error:" + keyerr.Message; }
            }

            // Under SPFx hosting the key arrives in the lk query parameter.
            if (isSPFx)
            {
                string lickey = HttpContext.Current.Request.QueryString["lk"];
                if (!string.IsNullOrEmpty(lickey))
                {
                    keyList.Add(lickey);
                }
            }

            //validate key
            string scheme= "";
            // These receive VerifyKeyV2's out values. After the loop they hold the values of the
            // last key verified, which is the accepted key whenever the loop ends through its
            // break.
            int availDays = 0;
            int startDay = 0;
            int endDay = 0;
            int verType = 0;
            // The farm code and server count are computed once, before the loop, and every key is
            // compared against the same values.
            string farmCode = FarmCode();
            int serverCount = FarmServerCount();
            bool isValidLicense = false;
            bool isWrongFarm = false;
            bool isWrongTier = false;
            int badTier = -1;

            // Each key is verified in turn. A key that verifies but fails the farm or server check
            // sets a flag and the loop moves on; the first key that passes both checks ends the
            // loop.
            for (int i = 0; i < keyList.Count; i++)
            {
                if (VerifyKeyV2(keyList[i], out scheme, out availDays, out startDay, out endDay, out verType, out string farm, out int tierNbr))
                {
                    // check for farm code
                    if((farm != "0") && (farm != farmCode))
                    {
                        // A farm value of "0" means the key is not bound to a farm; any other
                        // value must equal this farm's code, or the key is skipped as wrong farm.
                        isWrongFarm = true;
                        continue;
                    }

                    // check for servers
                    if(((tierNbr == 0) && (serverCount != 1)) || ((tierNbr == 1) && ((serverCount < 1) || (serverCount > 2))))
                    {
                        // Tier 0 requires exactly one server and tier 1 allows one or two; other
                        // tier numbers skip this check. Example: a tier-1 key on a 3-server farm
                        // sets isWrongTier with badTier = 1 and the next key is tried.
                        isWrongTier = true;
                        badTier = tierNbr;
                        continue;
                    }

                    // Reached only for a key that verified and passed both the farm and server
                    // checks.
                    isValidLicense = true;
                    break;
                }
            }
            // licenseInfo is cleared on each render so an earlier evaluation message does not
            // linger.
            licenseInfo = "";

            if (!isValidLicense)
            {
                // With no keys at all, classic hosting falls back to the evaluation period
                // measured from the install date. SPFx hosting with no keys leaves both lic and
                // Licensed unchanged here.
                if(keyList.Count == 0)
                {
                    if(!isSPFx)
                    {
                        // Whole days since install, taken from the _InstallDate backing field.
                        // Example: 12 days gives "18 days left", while 31 days gives the expired
                        // message.
                        TimeSpan span = System.DateTime.Now - _InstallDate;
                        if (span.Days > 30)
                        {
                            lic = "30 day Evaluation period has expired!";
                        }
                        else
                        {
                            // Licensed is set to 4; the check further down only tests whether
                            // Licensed is still 0.
                            Licensed = 4;
                            licenseInfo = "30 day Evaluation period: " + (30 - span.Days) + " days left";
                        }
                    }
                }
                else
                {
                    // When several keys failed for different reasons, the wrong-tier message wins
                    // over wrong-farm, which wins over the generic message. This holds no matter
                    // which key caused which failure.
                    if (isWrongTier)
                    {
                        // Shows the tier the rejected key was issued for next to this farm's
                        // description, so the admin can see why it did not match.
                        lic = "License Key is for a " + TierName(badTier) + "; this farm: " + FarmDesc();
                    }
                    else if (isWrongFarm)
                    {
                        lic = "License Key is not valid on this farm";
                    }
                    else
                    {
                        lic = "Invalid License Key";
                    }
                }
            }
            else if((scheme != "AETI") && (scheme != "AEWB")){
                // A key can verify and still be rejected when its scheme is neither AETI nor AEWB.
                lic = "Invalid License Key";
            }
            else
            {
                // startDay and endDay are day counts from this fixed reference date. currentDay is
                // measured from the same date, so the comparisons below are in whole days.
                DateTime manDate = new DateTime(1951, 10, 17);
                TimeSpan daySpan = DateTime.Now - manDate;
                int currentDay = daySpan.Days;

                // Example: with startDay 100 and endDay 465, a currentDay of 50 is "not active
                // yet", 300 is licensed and 500 is expired. The endDay itself still counts as
                // licensed.
                if (currentDay < startDay)
                {
                    lic = "License is not active yet!";
                }
                else if (currentDay <= endDay)
                {
                    lic = "";
                    Licensed = 4;

                    //Trial License display
                    if (verType == 11)
                    {
                        // verType 11 stays licensed but also shows the remaining days. Example:
                        // endDay 465 and currentDay 460 give "Evaluation copy:5 days left".
                        lic = "Evaluation copy:" + (endDay - currentDay) + " days left";
                    }
                }
                else
                {
                    lic = "Trial License has expired!";
                }
            }

            // When Licensed is still 0 under classic hosting, the evaluation banner is appended
            // after any license message and the method ends without reading the tiles list.
            if (Licensed == 0 && !isSPFx)
            {
                lic += "<br><b><a href='https://vendor.example/apps/page_Q-5790'><font color=#cc0000>Evaluation Version</font></a></b> (&copy; 2026 <a href='http://www.vendor.example'>EXAMPLE VENDOR</a>)";
                // The farm ID and size line is added only when FarmCode returns a non-empty value.
                string fex = FarmCode();
                if(fex != "")
                {
                    lic += "<br><font size=1>Farm ID: " + fex + " | Farm size: " + FarmDesc() + "</font>";
                }
                return;
            }

            // The list name is fixed; both list lookup and list creation use it.
            string tilesListName = "AETiles";
            try
            {
                // site stays null when localList is set and is passed as-is to ProcessTile.
                SPSite site = null;
                // localList reads tiles from the current web. Otherwise they come from the root
                // web of the site collection, so subsites share one tiles list.
                if (localList)
                {
                    myWeb = SPContext.Current.Web;
                }
                else
                {
                    site = SPContext.Current.Site;
                    myWeb = SPContext.Current.Site.RootWeb;
                }
                try
                {
                    SPList myList = null;
                    try
                    {
                        // The Lists indexer throws when no list has this title; the catch treats
                        // that as "list missing" and creates it.
                        myList = myWeb.Lists[tilesListName];
                    }
                    catch
                    {
                        if(trace) { dmp = dmp + "<li>AETiles List not present: " + myWeb.Url; }
                        lit += "<br>creating list " + tilesListName;
                        SPListCollection myCollection = myWeb.Lists;
                        // AllowUnsafeUpdates permits writes during a GET request. The web update
                        // must run before the new list can be fetched by title.
                        myWeb.AllowUnsafeUpdates = true;
                        myCollection.Add(tilesListName, "AE Tiles Master List", SPListTemplateType.GenericList);
                        myWeb.Update();
                        // The list is fetched again after the web update so that fields can be
                        // added to the stored list.
                        SPList newList = myWeb.Lists[tilesListName];
                        newList.ContentTypesEnabled = false;
                        newList.Fields.Add("Description", SPFieldType.Text, false);
                        newList.Fields.Add("Tile Type", SPFieldType.Choice, true);
                        // Fields must be cast to SPFieldChoice to edit their choices. The order of
                        // the Add calls is the order shown in the dropdown.
                        SPFieldChoice choiceField = (SPFieldChoice)newList.Fields["Tile Type"];
                        choiceField.Choices.Add("Text");
                        choiceField.Choices.Add("Icon");
                        choiceField.Choices.Add("Image");
                        choiceField.Choices.Add("List");
                        choiceField.Choices.Add("List Items");
                        choiceField.Choices.Add("Single List Item");
                        choiceField.Choices.Add("Add New Item");
                        choiceField.Choices.Add("Calendar");
                        choiceField.Choices.Add("Carousel");
                        choiceField.Choices.Add("Current Date");
                        choiceField.Choices.Add("Digital Clock");
                        choiceField.Choices.Add("Dilbert");
                        choiceField.Choices.Add("Random Image");
                        choiceField.Choices.Add("Random List Item");
                        choiceField.Choices.Add("Button");
                        choiceField.Choices.Add("Facebook");
                        choiceField.Choices.Add("Form");
                        choiceField.Choices.Add("Google Map");
                        choiceField.Choices.Add("KPI");
                        choiceField.Choices.Add("News");
                        choiceField.Choices.Add("RSS Feed");
                        choiceField.Choices.Add("Stock Quote");
                        choiceField.Choices.Add("Ticker");
                        choiceField.Choices.Add("Tiles");
                        choiceField.Choices.Add("Twitter");
                        choiceField.Choices.Add("User");
                        choiceField.Choices.Add("Weather");
                        choiceField.Choices.Add("Webpart");
                        choiceField.Choices.Add("Video");
                        choiceField.Choices.Add("Section");
                        choiceField.Choices.Add("Clone");
                        // "Text" is the default type, and FillInChoice off means only the listed
                        // types can be picked.
                        choiceField.DefaultValue = "Text";
                        choiceField.EditFormat = SPChoiceFormatType.Dropdown;
                        choiceField.FillInChoice = false;
                        choiceField.Update();
                        newList.Fields.Add("Content", SPFieldType.Note, false);
                        newList.Fields.Add("Background", SPFieldType.Text, false);
                        newList.Fields.Add("URL", SPFieldType.URL, false);
                        newList.Fields.Add("Visibility", SPFieldType.User, false);
                        newList.Fields.Add("Size", SPFieldType.Choice, true);
                        SPFieldChoice sizeChoice = (SPFieldChoice)newList.Fields["Size"];
                        sizeChoice.Choices.Add("Square");
                        sizeChoice.Choices.Add("Wide");
                        sizeChoice.Choices.Add("Big");
                        sizeChoice.Choices.Add("3x2");
                        sizeChoice.Choices.Add("Tiny");
                        sizeChoice.Choices.Add("Round");
                        sizeChoice.Choices.Add("Fullwidth");
                        sizeChoice.DefaultValue = "Square";
                        sizeChoice.EditFormat = SPChoiceFormatType.Dropdown;
                        // Unlike Tile Type and Target, Size accepts typed values outside the
                        // listed choices.
                        sizeChoice.FillInChoice = true;
                        sizeChoice.Update();
                        newList.Fields.Add("Target", SPFieldType.Choice, false);
                        SPFieldChoice tgt = (SPFieldChoice)newList.Fields["Target"];
                        tgt.Choices.Add("In Place");
                        tgt.Choices.Add("New Tab");
                        tgt.Choices.Add("Dialog");
                        tgt.Choices.Add("Embedded");
                        // Target gets no default value, so new items leave it empty; reading it
                        // further down then yields an empty target.
                        tgt.Choices.Add("None");
                        tgt.EditFormat = SPChoiceFormatType.Dropdown;
                        tgt.FillInChoice = false;
                        tgt.Update();
                        newList.Fields.Add("Sort Order", SPFieldType.Number, false);
                        newList.Fields.Add("CSS", SPFieldType.Text, false);
                        SPField css = newList.Fields["CSS"];
                        css.Description = "enter optional additional CSS styles";
                        css.Update();
                        newList.Fields.Add("Instance", SPFieldType.Text, false);
                        SPField instance = newList.Fields["Instance"];
                        // Instance is kept out of the edit form because the code sets it when
                        // adding a tile, and the tile query filters on it.
                        instance.ShowInEditForm = false;
                        instance.Update();
                        newList.Fields.Add("Clicks", SPFieldType.Number, false);
                        SPField clicks = newList.Fields["Clicks"];
                        // Clicks is kept out of the edit form but stays a visible column.
                        clicks.ShowInEditForm = false;
                        clicks.Hidden = false;
                        clicks.Update();
                        newList.Update();
                        // The column set for EditView, a 100-row HTML view. The tilesListUrl built
                        // further down points at this view by name.
                        System.Collections.Specialized.StringCollection ecol = new System.Collections.Specialized.StringCollection();
                        ecol.Add("Title");
                        ecol.Add("Tile Type");
                        ecol.Add("URL");
                        ecol.Add("Size");
                        ecol.Add("Sort Order");
                        ecol.Add("Edit");
                        ecol.Add("Clicks");
                        ecol.Add("Visibility");
                        ecol.Add("Attachments");
                        ecol.Add("ID");
                        newList.Views.Add("EditView", ecol, string.Empty, 100, false, false, SPViewCollection.SPViewType.Html, false);
                        newList.Update();
                        // After creating the list the method returns, so nothing is rendered on
                        // this request and lit holds only the creation note.
                        return;
                    }

                    SPListItemCollection items = null;
                    // Instance precedence: the connected field value, then the instanceID
                    // property, then the instance query parameter, then ifr, and finally the
                    // control's own ID.
                    string instanceID = this.ID;
                    bool doMyTiles = !string.IsNullOrEmpty(myConnField);
                    if (doMyTiles)
                    {
                        instanceID = myConnField;
                    }
                    else if (!string.IsNullOrEmpty(this.instanceID))
                    {
                        instanceID = this.instanceID;
                    }
                    else if (!string.IsNullOrEmpty(this.Page.Request.QueryString["instance"]))
                    {
                        instanceID = this.Page.Request.QueryString["instance"];
                    }
                    else if (!string.IsNullOrEmpty(this.Page.Request.QueryString["ifr"]))
                    {
                        instanceID = this.Page.Request.QueryString["ifr"];
                    }
                    if(trace) { dmp += "<li>Instance=" + instanceID + "<li>TopTile=" + this.ViewState["TopTile"]; }

                    // query string css override
                    wpTileCSS = _TileCSS;
                    // A css query parameter overrides the stored tile CSS for this request only.
                    if (!string.IsNullOrEmpty(this.Page.Request.QueryString["css"]))
                    {
                        wpTileCSS = this.Page.Request.QueryString["css"];
                    }

                    // query string edit override
                    editTiles = _EditTiles;
                    // Only the exact value "no" turns editing off; any other value keeps the
                    // stored setting.
                    if (this.Page.Request.QueryString["edit"] == "no")
                    {
                        editTiles = false;
                    }

                    // ItemCount covers the whole list, not only this instance's tiles.
                    totalNbrTiles = myList.ItemCount;

                    // add a tile
                    if (addingNewTile)
                    {
                        //get background from instance CSS
                        string back = this.defaultBgColor;
                        // With a palette, the first palette name is stored as the background. It
                        // is resolved to a colour when tiles are read, like any other palette
                        // name.
                        if(usesPalette)
                        {
                            back = this.paletteNames[0];
                        }
                        else if (!string.IsNullOrEmpty(wpTileCSS))
                        {
                            // Takes the first background declaration. Example: "color:#fff;
                            // background-color:#0072c6" yields "#0072c6". Text after the colon is
                            // not trimmed, so "background: red" yields " red".
                            foreach (string cstring in _TileCSS.Split(';'))
                            {
                                string substring = cstring.Trim();
                                if (substring.StartsWith("background:") || substring.StartsWith("background-color:"))
                                {
                                    int n = substring.IndexOf(":");
                                    back = substring.Substring(n + 1);
                                    break;
                                }
                            }
                        }

                        // look for last sort Order
                        int newSortOrder = 0;
                        // The new tile goes after the highest sort order seen on the previous
                        // render. Example: TopTile 40 gives 50; with no stored value it gets 0.
                        if (this.ViewState["TopTile"] != null)
                        {
                            newSortOrder = int.Parse(this.ViewState["TopTile"].ToString()) + 10;
                        }

                        myWeb.AllowUnsafeUpdates = true;
                        // The new item carries this instance ID, so the query that follows returns
                        // it along with the existing tiles.
                        SPListItem myItem = myList.Items.Add();
                        myItem["Title"] = "New Tile";
                        myItem["Instance"] = instanceID;
                        myItem["Background"] = back;
                        myItem["Size"] = "Square";
                        myItem["Sort Order"] = newSortOrder;
                        myItem.Update();
                    }

                    // The instance value is XML-escaped so it cannot break the CAML markup.
                    SPQuery query = new SPQuery();
                    string q = "<Where><Eq><FieldRef Name='Instance' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(instanceID) + "</Value></Eq></Where>";
                    // A tileID query value shows that single tile by ID and ignores the instance
                    // filter.
                    if (!string.IsNullOrEmpty(this.Page.Request.QueryString["tileID"]))
                    {
                        q = "<Where><Eq><FieldRef Name='ID' /><Value Type='Number'>" + System.Security.SecurityElement.Escape(this.Page.Request.QueryString["tileID"]) + "</Value></Eq></Where>";
                    }
                    else if (_MyTiles)
                    {
                        // The _MyTiles setting narrows the instance's tiles to items created by
                        // the current user.
                        q = "<Where><And><Eq><FieldRef Name='Instance' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(instanceID) + "</Value></Eq><Eq><FieldRef Name='Author' /><Value Type='Integer'><UserID Type='Integer'/></Value></Eq></And></Where>";
                    }
                    else if(doMyTiles)
                    {
                        // For a connected value that does not start with "g_", tiles are selected
                        // by Tile Type equal to that value. Example: "Weather" selects every
                        // Weather tile in the list. Otherwise the instance filter stays.
                        if(!instanceID.StartsWith("g_"))
                        q = "<Where><Eq><FieldRef Name='Tile_x0020_Type' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(instanceID) + "</Value></Eq></Where>";
                    }
                    // The ordering is appended to whichever Where clause was chosen.
                    q += "<OrderBy><FieldRef Name='Sort_x0020_Order' Ascending='True' /></OrderBy>";
                    query.Query = q;
                    items = myList.GetItems(query);
                    tilesListUrl = myList.DefaultViewUrl;
                    if(trace) { dmp += "<li>AETiles=" + tilesListUrl; }
                    // The default view page name is replaced by EditView.aspx with an instance
                    // filter. Example: ".../AETiles/AllItems.aspx" becomes
                    // ".../AETiles/EditView.aspx?FilterField1=Instance&FilterValue1=" followed by
                    // the instance.
                    int n1 = tilesListUrl.LastIndexOf("/");
                    tilesListUrl = tilesListUrl.Substring(0, n1 + 1) + "EditView.aspx?FilterField1=Instance&FilterValue1=" + instanceID;
                    string visCol = "Visibility";
                    // These checks let the loop work on lists that lack some columns. Disabled is
                    // not part of the schema created above, so it is honoured only when the list
                    // has such a column.
                    bool isVis = myList.Fields.ContainsField(visCol);
                    bool bodyExists = myList.Fields.ContainsField(bodyColumn);
                    bool bgExists = myList.Fields.ContainsField("Background");
                    bool sizeField = myList.Fields.ContainsField("Size");
                    bool targetField = myList.Fields.ContainsField("Target");
                    bool urlField = myList.Fields.ContainsField("URL");
                    bool cssField = myList.Fields.ContainsField("CSS");
                    bool tiletypeField = myList.Fields.ContainsField("Tile Type");
                    bool disabledField = myList.Fields.ContainsField("Disabled");
                    bool descriptionField = myList.Fields.ContainsField("Description");
                    if(!myList.Fields.ContainsField("Clicks"))
                    {
                        // Click counting is turned off when the list has no Clicks column.
                        countClicks = false;
                    }

                    newItemURL = myWeb.Url + "/" + myList.Forms[PAGETYPE.PAGE_NEWFORM].Url;
                    string fullUri = System.Web.HttpContext.Current.Request.Url.PathAndQuery;
                    // Each "&" in the current path and query is encoded as %26, so the whole
                    // address travels as one Source value.
                    referrer = "&Source=" + fullUri.Replace("&", "%26");
                    if (isSubTile)
                    {
                        // A sub-tile returns to the page named by its src parameter, URL-encoded.
                        referrer = "&Source=" + HttpUtility.UrlEncode(this.Page.Request.QueryString["src"]);
                    }
                    else if(!isSPFx)
                    {
                        // Under classic hosting the query string is dropped from Source. Example:
                        // "&Source=/a/p.aspx?x=1" becomes "&Source=/a/p.aspx".
                        if (referrer.Contains("?"))
                        {
                            int n = referrer.IndexOf("?");
                            referrer = referrer.Remove(n);
                        }
                    }
                    // Edit buttons are shown only to users who can add items to the tiles list.
                    isListAuthor = myList.DoesUserHavePermissions(SPBasePermissions.AddListItems);
                    string editUrl = myWeb.Url + "/" + myList.Forms[PAGETYPE.PAGE_EDITFORM].Url;
                    // clickUrl ends with "&item=" so that a tile ID can be appended to it.
                    clickUrl = layoutsPath + "AEClicks.aspx?site=" + myWeb.ID.ToString() + "&list=" + myList.ID.ToString() + "&item=";
                    if(trace) { dmp += "<li>ClickUrl=" + clickUrl; }
                    int topTile = 0;
                    // Like element IDs start at wpInstance*100 and rise by one per liked tile.
                    // Example: wpInstance 2 gives 201, 202, and so on, keeping IDs distinct
                    // between part instances on one page.
                    int likeRef = wpInstance * 100;

                    commentsUrl = myWeb.Url + layoutPath + "AECommentsWebpart/AEComments.aspx";
                    try
                    {
                        // Comments live in the root web's AEComments list. A failure here is only
                        // traced; commentsList is not assigned by this call.
                        commentsList = SPContext.Current.Site.RootWeb.Lists["AEComments"];
                    }
                    catch (Exception lerr)
                    { dmp += "<li>AEComments List not found:" + lerr.Message; }

                    // Each tile has its own try, so a failing tile shows an error box and the
                    // remaining tiles still render.
                    foreach (SPListItem item in items)
                    {
                        try
                        {
                            // item2 may be swapped for a clone's target, while item remains the
                            // queried row.
                            SPListItem item2 = item;
                            int TileID = item2.ID;
                            if(trace) { dmp += "<li><b>ID=" + TileID + " - " + item2.Title + "</b>"; }
                            // nbrTiles counts every queried item, including disabled and hidden
                            // ones; nbrVisibleTiles counts only rendered tiles.
                            nbrTiles++;
                            string type = "";
                            if (tiletypeField && (item2["Tile Type"] != null))
                            {
                                type = item2["Tile Type"].ToString();
                            }
                            // The edit-dot colour is reset per tile because a red or error tile
                            // changes it.
                            dotColor = "red";
                            string tileErr = "";
                            // A Clone tile names another tile's numeric ID in its content column.
                            // The target's fields and type are used instead. Example: content "17"
                            // renders item 17 with item 17's settings. A target that is itself a
                            // Clone is not followed further.
                            if (type == "Clone")
                            {
                                if (item[bodyColumn] != null)
                                {
                                    string iid = item[bodyColumn].ToString();
                                    if(trace) { dmp += "<br>CloneID=" + iid; }
                                    int iid2;
                                    if (int.TryParse(iid, out iid2))
                                    {
                                        if (trace) { dmp += "|" + iid2; }
                                        try
                                        {
                                            item2 = myList.GetItemById(iid2);
                                            type = item2["Tile Type"].ToString();
                                        }
                                        catch (Exception cloneErr)
                                        {
                                            if (trace) { dmp += "<br>Clone Tile error: " + cloneErr.Message + "<br>" + cloneErr.StackTrace; }
                                            type = "Error";
                                            // A missing target or a failed lookup turns the tile
                                            // into an Error tile with a message instead of
                                            // aborting the loop.
                                            tileErr = "The specified tile ID could not be found.";
                                        }
                                    }
                                    else
                                    {
                                        type = "Error";
                                        tileErr = "Please enter the numeric tile ID into the 'Content' setting.";
                                    }
                                }
                                else
                                {
                                    type = "Error";
                                    tileErr = "Please enter the tile ID into the 'Content' setting.";
                                }
                            }

                            // capture value used to add new Tile
                            int sortOrder = 0;
                            if(item2["Sort Order"] != null)
                            {
                                // The sort order is read from the resolved tile, so a clone
                                // reports its target's order. A value that is not a whole number
                                // fails here and lands in the per-tile catch.
                                sortOrder = int.Parse(item2["Sort Order"].ToString());
                                // topTile is updated before the disabled and visibility filters,
                                // so hidden tiles still count. Example: orders 10, 30, 20 leave
                                // topTile at 30.
                                if(topTile < sortOrder)
                                {
                                    topTile = sortOrder;
                                    if(trace) { dmp += "<br>Top Tile=" + topTile; }
                                }
                            }

                            // check for tile disabled
                            if (disabledField && (item2["Disabled"] != null) && (bool)item2["Disabled"])
                            {
                                // A disabled tile produces no markup and is not counted as
                                // visible.
                                continue;
                            }

                            // check for tile visibility
                            if (isVis)
                            {
                                // An empty Visibility value means everyone sees the tile.
                                if (item2[visCol] != null)
                                {
                                    string visValue = item2[visCol].ToString();
                                    try
                                    {
                                        bool showIt = false;
                                        if(trace) { dmp += "<li>Group=" + visValue; }
                                        string user = "";
                                        SPUser currentUser = null;
                                        try
                                        {
                                            // The HTTP identity name is compared with principal
                                            // login names after any "i:" prefix is removed from
                                            // them.
                                            user = System.Web.HttpContext.Current.User.Identity.Name.ToString();
                                            currentUser = myWeb.CurrentUser;
                                            if (!string.IsNullOrEmpty(user))
                                            {
                                                if(trace) { dmp += "<li>Login name=" + user; }
                                                if (currentUser != null)
                                                {
                                                    if(trace) { dmp += "<li>CurrentUser=" + currentUser.Name; }
                                                }
                                            }
                                        }
                                        catch (Exception myUserError)
                                        {
                                            dmp += "<li>UserName error:" + myUserError.Message + "<br>" + myUserError.StackTrace;
                                        }
                                        try
                                        {
                                            // resolve AD group
                                            SPFieldUserValueCollection uCol = new SPFieldUserValueCollection(myWeb, visValue);
                                            // Entries are checked in order, and the first one that
                                            // matches the user stops the loop.
                                            for (int i = 0; i < uCol.Count; i++)
                                            {
                                                SPFieldUserValue val = uCol[i];
                                                if(trace) { dmp += "<li>checking " + val.ToString(); }
                                                // An entry with no user is a SharePoint group.
                                                // Membership is decided by
                                                // IsCurrentUserMemberOfGroup, and a miss moves on to
                                                // the next entry.
                                                if (val.User == null)
                                                {
                                                    // this is an SP group
                                                    if(trace) { dmp += " ..is SP group with ID=" + val.LookupId; }
                                                    SPGroup g = myWeb.SiteGroups.GetByID(val.LookupId);
                                                    showIt = myWeb.IsCurrentUserMemberOfGroup(g.ID);
                                                    if(trace) { dmp += " .. " + showIt; }
                                                    if (showIt)
                                                    {
                                                        break;
                                                    }
                                                    continue;
                                                }

                                                // A domain group is expanded into at most 999
                                                // principals. Nested security groups are expanded
                                                // one more level, but no deeper.
                                                if (val.User.IsDomainGroup)
                                                {
                                                    // this is an AD group or SP group - resolve it

                                                    if(trace) { dmp += "..is domain group:"; }
                                                    bool isMoreData = false;
                                                    foreach (SPPrincipalInfo member in SPUtility.GetPrincipalsInGroup(myWeb, val.User.LoginName, 999, out isMoreData))
                                                    {
                                                        if (member.PrincipalType == SPPrincipalType.SecurityGroup)
                                                        {
                                                            try
                                                            {
                                                                if(trace) { dmp += "<br>- " + member.DisplayName + "; " + member.LoginName + " ..resolving AD group"; }
                                                                foreach (SPPrincipalInfo nestedMember in SPUtility.GetPrincipalsInGroup(myWeb, member.LoginName, 999, out isMoreData))
                                                                {
                                                                    string nu = nestedMember.LoginName;
                                                                    if(trace) { dmp += "<br>&nbsp;&nbsp;- " + nestedMember.DisplayName + "; " + nu; }
                                                                    // Example: "i:abc" becomes "abc" before the
                                                                    // comparison. Nested members are compared
                                                                    // case-sensitively, unlike direct members.
                                                                    if (nu.StartsWith("i:"))
                                                                    {
                                                                        nu = nu.Substring(2);
                                                                    }
                                                                    if (user == nu)
                                                                    {
                                                                        if(trace) { dmp += " ..<b>AD group passed</b>"; }
                                                                        showIt = true;
                                                                        break;
                                                                    }
                                                                }
                                                                // A match inside a nested group ends the scan of the
                                                                // outer group as well.
                                                                if (showIt)
                                                                {
                                                                    break;
                                                                }
                                                                // A nested group is fully handled above, so it is
                                                                // not also compared as a login name.
                                                                continue;
                                                            }
                                                            catch (Exception rErr)
                                                            {
                                                                // An expansion error is shown and the scan moves to
                                                                // the next member.
                                                                lit += "<br>Resolve Error:" + rErr.Message;
                                                                continue;
                                                            }
                                                        }
                                                        string nad = member.LoginName;
                                                        if(trace) { dmp += "<br>- " + member.DisplayName + "; " + nad; }
                                                        if (nad.StartsWith("i:"))
                                                        {
                                                            nad = nad.Substring(2);
                                                        }
                                                        // Direct group members and single users are compared
                                                        // case-insensitively.
                                                        if (user.ToLower() == nad.ToLower())
                                                        {
                                                            if(trace) { dmp += " ..<b>AD group passed</b>"; }
                                                            showIt = true;
                                                            break;
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // this is a user
                                                    string su = val.User.LoginName;
                                                    if(trace) { dmp += "..is user:" + su; }
                                                    if (su.StartsWith("i:"))
                                                    {
                                                        su = su.Substring(2);
                                                    }
                                                    if (user.ToLower() == su.ToLower())
                                                    {
                                                        if(trace) { dmp += " ..<b>user passed</b>"; }
                                                        showIt = true;
                                                        break;
                                                    }
                                                }
                                            }
                                            if (!showIt)
                                            {
                                                // With no matching entry, the tile is skipped before
                                                // any markup is produced for it.
                                                continue;
                                            }
                                        }
                                        catch (Exception inErr)
                                        {
                                            // An exception while resolving the entries is
                                            // reported. The skip step above is then bypassed, so
                                            // the tile goes on to render.
                                            lit += "<br>Group column error:" + inErr.Message;
                                            dmp += "<li>" + inErr.StackTrace;
                                        }
                                    }
                                    catch (Exception oErr)
                                    {
                                        lit += "<br>'Group' Column error: " + oErr.Message;
                                    }
                                }
                            }

                            // process all the columns
                            string title = item2["Title"].ToString();
                            // Optional columns default to empty strings when absent or null. Title
                            // is read without a null check, so a missing title throws into the
                            // per-tile catch.
                            string descr = "";
                            if (descriptionField && (item2["Description"] != null))
                            {
                                descr = item2["Description"].ToString();
                            }
                            string target = "";
                            if (targetField && (item2["Target"] != null))
                            {
                                target = item2["Target"].ToString();
                            }
                            string urlString = "";
                            if (urlField && (item2["URL"] != null))
                            {
                                urlString = item2["URL"].ToString();
                            }
                            // Size falls back to "Square" when the column is missing or empty.
                            string size = "Square";
                            if (sizeField && (item2["Size"] != null))
                            {
                                size = item2["Size"].ToString();
                            }
                            string css = "";
                            if (cssField && (item2["CSS"] != null))
                            {
                                css = item2["CSS"].ToString();
                            }
                            string message = "";
                            if (bodyExists && (item2[bodyColumn] != null))
                            {
                                message = item2[bodyColumn].ToString();
                            }
                            string bgcolor = "";
                            if (bgExists && (item2["Background"] != null))
                            {
                                // Palette names are mapped to palette colours by position. Values
                                // containing "." are left as they are, and names not in the
                                // palette fall back to the default colour. Example: names
                                // ["Blue","Red"] with colours ["#00f","#f00"] map "Red" to "#f00"
                                // and "Teal" to defaultBgColor.
                                bgcolor = item2["Background"].ToString();
                                if(usesPalette && (!bgcolor.Contains(".")))
                                {
                                    bool br = false;
                                    for (int p = 0; p < this.paletteNames.Length; p++)
                                    {
                                        if (bgcolor == paletteNames[p])
                                        {
                                            bgcolor = this.paletteColor[p];
                                            br = true;
                                            break;
                                        }
                                    }
                                    if (!br)
                                    {
                                        bgcolor = this.defaultBgColor;
                                    }
                                }
                            }

                            // The edit, comment and like markup below is appended after
                            // ProcessTile's output and before the two closing div tags at the end
                            // of this iteration.
                            ProcessTile(site, myWeb, myList, item2, title, type, target, urlString, size, css, message, bgcolor, descr, tileErr);

                            /////////// edit button

                            if (editTiles && isListAuthor)
                            {
                                // Opens the edit form in a modal dialog and refreshes the page on
                                // close; stopPropagation keeps the tile's own click from firing.
                                // The trailing quote closes the onclick attribute opened in the
                                // markup below.
                                string editCall = "javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + editUrl + "?ID=" + TileID + referrer + "', title:'Edit Tile', dialogReturnValueCallback: function(dialogResult){SP.UI.ModalDialog.RefreshPage(dialogResult)}})}tdql1();event.stopPropagation();\"";
                                if(isSubTile)
                                {
                                    // Sub-tiles refresh through AETIRefreshCallback instead of
                                    // reloading the page.
                                    editCall = "javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + editUrl + "?ID=" + TileID + referrer + "', title:'Edit Tile', dialogReturnValueCallback:AETIRefreshCallback})}tdql1();event.stopPropagation();\"";
                                }
                                else if(isSPFx)
                                {
                                    // Under SPFx the edit form is opened through SPFxLink instead
                                    // of a SharePoint dialog.
                                    editCall = "SPFxLink('" + editUrl + "?ID=" + TileID + referrer + "');event.stopPropagation();\"";
                                }
                                string sdh = "";
                                // A non-zero sort order is shown in the tooltip. Example: 20 gives
                                // "edit tile #20..".
                                if (sortOrder != 0)
                                {
                                    sdh = " #" + sortOrder;
                                }
                                if(bgcolor == "red" || type == "Error")
                                {
                                    // A white dot stays visible on red or error tiles.
                                    dotColor = "white";
                                }
                                string showHide = "hidden";
                                // The dot is visible only when neither the tile nor the part CSS
                                // sets a background and the tile is not a KPI. Otherwise the dot
                                // is hidden but the button div can still be clicked.
                                if ((bgcolor == "") && (!_TileCSS.Contains("background")) && (type != "KPI"))
                                {
                                    showHide = "visible";
                                }

                                string eCss = "bottom:" + editBottomOffset + "px;left:3px";
                                if(hSpacer)
                                {
                                    // hSpacer moves the edit button to a fixed corner position
                                    // instead of the configured bottom offset.
                                    eCss = "bottom:-9px;left:-5px";
                                }
                                lit += "<div class=AETIeditbutton style='position:absolute;" + eCss + ";z-index:999' onclick=\"" + editCall + " title='edit tile" + sdh + "..'><span style='visibility:" + showHide + ";font-size:13pt;color:" + dotColor + "'>&#9679;</span></div>";
                            }

                            /////////// comments badge

                            if(showTileComments)
                            {
                                string comColor = "#444";
                                if (tileIsDark)
                                {
                                    // A light badge colour is used on dark tiles.
                                    comColor = "white";
                                }
                                int comOffset = 6;
                                if(showTileLikes)
                                {
                                    // The comment badge moves left to leave room for the like
                                    // counter.
                                    comOffset = 70;
                                }

                                SPQuery cQuery = new SPQuery();
                                // Counts this tile's comments, marked with the "httpAETiles"
                                // title. This is one query per visible tile, and a clone shares
                                // its target's comments through item2.ID.
                                cQuery.Query = "<Where><And><Eq><FieldRef Name='ItemID' /><Value Type='Number'>" + item2.ID + "</Value></Eq><Eq><FieldRef Name='Title' /><Value Type='Text'>httpAETiles</Value></Eq></And></Where><OrderBy><FieldRef Name='ID' Ascending='False' /></OrderBy>";
                                int ccount = commentsList.GetItems(cQuery).Count;
                                string comCall = " onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + commentsUrl + "?List=httpAETiles&itemID=" + item2.ID + "', title:'Comments', width:450, dialogReturnValueCallback:function(dialogResult){SP.UI.ModalDialog.RefreshPage(dialogResult)}})}tdql1();event.stopPropagation();\"";
                                lit += "<div style='position:absolute;bottom:3px;right:" + comOffset + "px;z-index:999;cursor:pointer;color:" + comColor + "'" + comCall + " title='see comments..'><i style='font-size:15px;vertical-align:bottom' class='material-icons'>mode_comment</i>&nbsp;" + ccount + "</div>";
                            }

                            /////////// likes
                            
                            if (showTileLikes)
                            {
                                // likeRef is incremented before use, so the LikeCount and
                                // LikeButton IDs differ for each tile on the page.
                                likeRef++;
                                string tColor = "#444";
                                int likeOffset = 3;
                                if(type== "Random Image")
                                {
                                    // Random Image tiles get gold like text with a slightly higher
                                    // offset.
                                    tColor = "gold";
                                    likeOffset = 5;
                                }
                                else if(tileIsDark)
                                {
                                    tColor = "white";
                                }
                                string likeData = "<span ID='LikeCount" + likeRef + "' class='likecount'></span><span onclick='event.stopPropagation();'><a title='like/unlike' style='color:inherit' href='#' onclick='AELikePage(" + likeRef + ",\"" + likeWeb + "\",\"" + likeList + "\"," + likeID + ")' ID='LikeButton" + likeRef + "' class='LikeButton'></a></span>";
                                lit += "<div class=AETIlikes style='position:absolute;bottom:" + likeOffset + "px;right:4px;z-index:999;font-size:12px;color:" + tColor + "'>" + likeData + "</div>";
                            }

                            /////////// count visible tiles

                            nbrVisibleTiles++;
                            // Closes the two div tags left open for this tile.
                            lit += "</div></div>";
                        }
                        catch (Exception myae)
                        {
                            // The error box replaces this tile only; the loop continues with the
                            // next item.
                            lit += "<div style='color:red;padding:5px;xfloat:left'>Tile List error: " + myae.Message + "</div>";
                            if(trace) { dmp += "<li>Tile List error: " + myae.StackTrace; }
                        }
                    }

                    // Stores the highest sort order for the next add-tile request; it is 0 when no
                    // tile had one.
                    this.ViewState["TopTile"] = topTile;
                }
                catch (Exception merr)
                {
                    // A list-level failure flags tilesListNotFound and replaces lit, discarding
                    // any tile markup built so far.
                    tilesListNotFound = true;
                    lit = "<br>'Tiles' List Error:<b> " + tilesListName + "</b><br>" + merr.Message;
                    dmp += "<li>" + merr.StackTrace;
                }
            }
            catch (Exception oErr)
            {
                // A failure outside the list block, such as reading the SharePoint context, also
                // replaces lit with a not-found message.
                lit = "<br>Tiles List not found:" + tilesListName;
                dmp += "<li>List not found:" + oErr.Message;
            }
        }
    }
}
