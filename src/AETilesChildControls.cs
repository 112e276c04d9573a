/*
 * Reads this web part's settings for one request and stores them in fields of the AETiles class
 * for other code to read. The settings come from query-string parameters, web.config app settings
 * and a pipe-delimited options string. CreateChildControls first checks for a disabled state and
 * then reads sizes from the query. Options parsed afterwards overwrite matching query values. It
 * then builds version-specific layout and feature paths, loads a tile colour palette either inline
 * or from a text file, and registers stylesheets and client scripts. It ends by tracking postbacks
 * through a ViewState counter and deciding whether this postback asks to add a tile. Diagnostic
 * HTML collects in dmp, and messages for the user collect in lit.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.IO;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebControls;

namespace AETilesWebpart
{
    public partial class AETiles : WebPart
    {
        /// <summary>
        /// Fills this instance's configuration fields during the control lifecycle. Order matters,
        /// because the options loop below overwrites several values taken from the query string
        /// above it.
        /// </summary>
        protected override void CreateChildControls() // load code in webpart
        {
            // A query of AEdisabled=1, or a title ending in /disabled, returns at once. In that
            // case no stylesheets, scripts, paths or palette are set up, and addingNewTile is left
            // as it was.
            isDisabled = Page.Request.QueryString["AEdisabled"] == "1" || Title.EndsWith("/disabled");
            if (isDisabled) return;
            dmp += "<li><b>CreateChildControls</b>";
            // -----------------------------------
            trace = Page.Request.QueryString["aetrace"] == "1";
            fulltrace = Page.Request.QueryString["aetrace"] == "2"; // for Office365 when doing multiple page refresh

            tileGap = _TileGap;

            string wpClass ="";
            //
            localList = (System.Configuration.ConfigurationSettings.AppSettings["AETI_Local"] == "1");

            // Local fonts are chosen either for the whole server through the AE_Fonts app setting
            // or per request with officefabric=local. The choice seeds the local flags for Font
            // Awesome, Fabric and Material Icons, which the options may still change.
            bool localFonts = System.Configuration.ConfigurationSettings.AppSettings["AE_Fonts"] == "local" ||
                Page.Request.QueryString["officefabric"] == "local";

            // Defaults before the options are read: Font Awesome and Fabric on, Material Icons
            // off. An empty link means no custom stylesheet URL was given.
            bool useFA = true;
            bool localFA = localFonts;
            string linkFA ="";

            bool useFabric = true;
            bool localFabric = localFonts || Page.Request.QueryString["officefabric"] == "local";
            string linkFabric ="";

            bool useMI = false;
            bool localMI = localFonts;
            string linkMI = "";

            bool useSession = false;

            googleMapKey = System.Configuration.ConfigurationSettings.AppSettings["AE_GoogleMapsKey"];

            // Width, height, columns and mobile sizes from the query go through Int32.Parse, so a
            // non-numeric value throws a FormatException out of this method. The matching options
            // further down overwrite these values.
            wpTileWidth = _TileWidth;
            if (!string.IsNullOrEmpty(Page.Request.QueryString["tilewidth"]))
                wpTileWidth = Int32.Parse(Page.Request.QueryString["tilewidth"]);
            // Narrow tiles get a smaller icon size. A tile width of 100 sets msIconSize to 28,
            // while 111 or more leaves it unchanged. An msiconsize option can still override it.
            if (wpTileWidth < 111)
                msIconSize = "28";
            wpTileHeight = _TileHeight;
            if (!string.IsNullOrEmpty(Page.Request.QueryString["tileheight"]))
                wpTileHeight = Int32.Parse(Page.Request.QueryString["tileheight"]);
            if (!string.IsNullOrEmpty(Page.Request.QueryString["columns"]))
                nbrColumns = Int32.Parse(Page.Request.QueryString["columns"]);
            maxColumns = _MaxColumns;
            if (!string.IsNullOrEmpty(Page.Request.QueryString["maxcolumns"]))
                maxColumns = Int32.Parse(Page.Request.QueryString["maxcolumns"]);
            if (!string.IsNullOrEmpty(Page.Request.QueryString["mobilewidth"]))
                mobileWidth = Int32.Parse(Page.Request.QueryString["mobilewidth"]);
            if (!string.IsNullOrEmpty(Page.Request.QueryString["mobileheight"]))
                mobileHeight = Int32.Parse(Page.Request.QueryString["mobileheight"]);

            // Sub-tile requests and SPFx requests (any non-empty ifr parameter) get a default CSS
            // class, which a wpclass option can still replace.
            isSubTile = Page.Request.QueryString["subtile"] == "1";
            isSPFx = !string.IsNullOrEmpty(Page.Request.QueryString["ifr"]);
            if (isSubTile || isSPFx)
            {
                wpClass = "AETiles ms-rtestate-field";
            }

            // An options query parameter replaces the configured options string as a whole rather
            // than merging with it.
            string opts = _Options;
            if (!string.IsNullOrEmpty(Page.Request.QueryString["options"]))  // was used for sub-tiles
                opts = Page.Request.QueryString["options"];
            // Each pipe-separated entry is split at its first '=' into a name and a value. For
            // example, gap=10|fontawesome=local sets tileGap to 10 and makes both localFA and
            // useFA true. An entry with no '=', or one that starts with '=', keeps its full text
            // as the name and gets an empty value.
            foreach (string sOption in opts.Split(new char[] { '|' }))
            {
                string opt = sOption;
                string val = "";
                int ix = opt.IndexOf("=");
                if (ix > 0)
                {
                    val = opt.Substring(ix + 1);
                    opt = opt.Substring(0, ix);
                }
                // Names are matched without regard to case, and unknown names change nothing but
                // the trace line. An empty value makes every flag compared against "1" false, so a
                // bare "rtl" turns rtl off.
                switch (opt.ToLower())
                {
                    // fontawesome=local picks the local stylesheet and 1 picks the CDN one. A
                    // value starting with http becomes the stylesheet link. Any other value turns
                    // Font Awesome off.
                    case "fontawesome":
                        localFA = val == "local";
                        useFA = val == "1" || localFA;
                        if (val.StartsWith("http")) {
                            linkFA = val;
                            useFA = true;
                        }
                        break;
                    // An http value here only stores linkMI and leaves useMI false. The
                    // registration below still uses linkMI whenever it is non-empty.
                    case "materialicons":
                        localMI = val == "local";
                        useMI = val == "1" || localMI;
                        if (val.StartsWith("http")) {
                            linkMI = val;
                        }
                        break;
                    case "materialsymbols":
                        materialSymbols = val == "1";
                        break;
                    // A value of 0 turns Fabric off and also clears any localFabric set earlier
                    // from the app setting or the query.
                    case "officefabric":
                        localFabric = val == "local";
                        useFabric = val == "1" || localFabric;
                        if (val.StartsWith("http")) {
                            useFabric = true;
                            linkFabric = val;
                        }
                        break;
                    case "faiconsize":
                        faIconSize = val;
                        break;
                    case "maiconsize":
                        maIconSize = val;
                        break;
                    case "msiconsize":
                        msIconSize = val;
                        break;
                    case "gmiconsize":
                        gmIconSize = val;
                        break;
                    // Numeric options are parsed with Int32.Parse or UInt32.Parse. A missing or
                    // non-numeric value throws and stops the rest of this method, and UInt32.Parse
                    // also rejects a negative rowlimit, popwidth or popheight.
                    case "gap":
                        tileGap = Int32.Parse(val);
                        break;
                    case "rowlimit":
                        rowLimit = UInt32.Parse(val);
                        break;
                    case "maxcolumns":
                        maxColumns = Int32.Parse(val);
                        break;
                    case "transparency":
                        defaultTransColor = val;
                        break;
                    case "backdroparea":
                        backDropArea = val;
                        break;
                    case "wpclass":
                        wpClass = val;
                        break;
                    case "sliderspeed":
                        sliderSpeed = Int32.Parse(val);
                        break;
                    // The slider fields hold the strings true and false for later script output.
                    // Each case changes its field for one value only, so slidernavigation=0 leaves
                    // sliderNavigation as it was.
                    case "slidernavigation":
                        if (val == "1")
                            sliderNavigation = "true";
                        break;
                    case "autoplay":
                        if (val == "0")
                            sliderAutoplay = "false";
                        break;
                    case "sliderbullets":
                        if (val == "1")
                            sliderStatus = "true";
                        break;
                    case "https":
                        break;
                    case "css":
                        cssStyle = val;
                        break;
                    case "body":
                        bodyColumn = val;
                        break;
                    case "iconprefix":
                        iconPrefix = val;
                        break;
                    case "officewebapps":
                        officeWebApps = val == "1";
                        break;
                    case "clicks":
                        countClicks = val == "1";
                        break;
                    case "locallist":
                        localList = val == "1";
                        break;
                    case "googlekey":
                        googleMapKey = val;
                        break;
                    case "bgcolor":
                        defaultBgColor = val;
                        break;
                    case "customdialog":
                        useCustomDialog = val == "1";
                        break;
                    case "readmore":
                        readMore = val;
                        break;
                    case "mediawidth":
                        mediaWidth = val;
                        break;
                    case "thumbnail":
                        thumbnailSize = val;
                        break;
                    case "session":
                        useSession = val == "1";
                        break;
                    // A font such as Open Sans registers the Google Fonts stylesheet with the raw
                    // value. It is then stored as "Open Sans" in quotes because it contains a
                    // space. Roboto/local skips the registration and is stored as Roboto.
                    case "font":
                        fontFamily = val;
                        bool local = fontFamily.EndsWith("/local");
                        if (local)
                            fontFamily = fontFamily.Replace("/local", "");
                        else
                            CssRegistration.Register("https://fonts.googleapis.com/css?family=" + val);
                        if (fontFamily.Contains(" "))
                            fontFamily = "\"" + fontFamily + "\"";
                        break;
                    case "rtl":
                        rtl = val == "1";
                        break;
                    case "footer":
                        wpFooter = val;
                        break;
                    case "allday":
                        allDayText = val;
                        break;
                    case "overlay":
                        overlayColor = val;
                        break;
                    case "relativeurls":
                        useRelativeUrl = val == "1";
                        break;
                    case "xslt":
                        xslt = val == "1";
                        break;
                    case "columns":
                        nbrColumns = Int32.Parse(val);
                        break;
                    case "background":
                        sectionBackground = val;
                        break;
                    case "instance":
                        instanceID = val;
                        break;
                    case "popwidth":
                        pdfPopW = uint.Parse(val);
                        break;
                    case "popheight":
                        pdfPopH = uint.Parse(val);
                        break;
                    case "cache":
                        cacheDuration = Int32.Parse(val);
                        break;
                    case "kpifontsize":
                        kpiFontSize = Int32.Parse(val);
                        break;
                    case "mobilewidth":
                        mobileWidth = Int32.Parse(val);
                        break;
                    case "mobileheight":
                        mobileHeight = Int32.Parse(val);
                        break;
                    case "hide":
                        // hidewebpart for sub tiles
                        this.hideWebpart = val == "1";
                        break;
                    case "hideheader":
                        this.hideHeader = val == "1";
                        break;
                    case "tipbgcolor":
                        tipBgColor = val;
                        break;
                    // Because this is parsed after the aetrace query, this option decides the
                    // final trace state. Trace lines written before this point follow the query
                    // alone.
                    case "trace":
                        trace = val == "1";
                        fulltrace = val == "2";
                        if (fulltrace)
                            trace = true;
                        break;
                }
                // Written whether or not tracing is on, so dmp gets a line for every parsed
                // option, unknown ones included.
                dmp += "<li>Option " + opt + "=" + val;
            }

            // The farm's major build version picks the paths. Version 15 and above use the
            // /_layouts/15/ folders. Older builds use /_layouts/ and leave imgPath and imagePath
            // as they already were.
            SPVersion = SPFarm.Local.BuildVersion.Major;
            SPBuild = SPFarm.Local.BuildVersion.Build;
            if (trace) dmp += "<li>Version=" + version + "<li>SP Version=" + SPVersion + "|Build=" + SPBuild;

            if (SPVersion >= 15)
            {
                imgPath = "/_layouts/15/images/";
                imagePath = "/_layouts/15/images/AETilesWebpart/";
                layoutPath = "/_layouts/15/";
                layoutsPath = SPContext.Current.Web.Url + "/_layouts/15/AETilesWebpart/";
            }
            else
            {
                layoutPath = "/_layouts/";
                layoutsPath = SPContext.Current.Web.Url+ "/_layouts/AETilesWebpart/";
            }

            // A non-empty wpClass, whether from the sub-tile default or the option, replaces the
            // standard pair of classes.
            if (!string.IsNullOrEmpty(wpClass))
            {
                CssClass = wpClass;
            }
            else
                CssClass = "AETiles AEWebpart";

            if (trace)
                dmp += "<li>PageURL=" + System.Web.HttpContext.Current.Request.Url.AbsoluteUri;

            // MapPath gives the physical layouts folder. On version 15 or 16 a \14 segment in it
            // is swapped for the matching version.
            featurePath = System.Web.HttpContext.Current.Server.MapPath ("~\\_layouts");
            if (SPVersion == 15)
                featurePath = featurePath.Replace("\\14", "\\15");
            else if (SPVersion == 16)
                featurePath = featurePath.Replace("\\14", "\\16");
            
            // Cutting at the last backslash drops the final folder. A path ending
            // \TEMPLATE\LAYOUTS therefore becomes \TEMPLATE\Features\AETilesWebpart\, where
            // palette files are read.
            int ix2= featurePath.LastIndexOf("\\");
            featurePath = featurePath.Substring(0, ix2) + "\\Features\\AETilesWebpart\\";
            if (trace)
                dmp += "<li>Feature Folder=" + featurePath;

            if (!string.IsNullOrEmpty(_TilePalette))
            {
                usesPalette = true;
                // The value is read as a file name when it ends in .txt or lacks either a ';' or
                // an '='. A single entry such as Blue=#00f is therefore treated as a file name, so
                // an inline palette needs at least two entries.
                if (_TilePalette.EndsWith(".txt") || (!_TilePalette.Contains(";") || !_TilePalette.Contains("=")))
                {
                    //  filename
                    string fn = featurePath + _TilePalette;
                    // A name with no dot gets .txt appended, so Corporate reads Corporate.txt from
                    // the feature folder.
                    if (!fn.Contains("."))
                        fn += ".txt";
                    if (trace)
                        dmp += "<li>Palette Filename=" + fn;
                    if (File.Exists(fn))
                    {
                        try
                        {
                            StreamReader sr = new StreamReader(fn);
                            int ix = -1;
                            // The arrays hold 19 slots, one per line. A line without '=' is named
                            // by its 1-based line number, so a third line of #f00 gets name 3 and
                            // colour #f00. A file with more than 19 lines throws inside the loop,
                            // and the catch below turns that into a message in lit.
                            paletteNames = new string[19];
                            paletteColor = new string[19];
                            while (sr.Peek() >= 0)
                            {
                                ix++;
                                string line = sr.ReadLine();
                                if (trace)
                                    dmp += "<br>" + line;
                                int i = line.IndexOf("=");
                                if (i > 0)
                                {
                                    paletteNames[ix] = line.Substring(0, i);
                                    paletteColor[ix] = line.Substring(i + 1);
                                }
                                else
                                {
                                    paletteNames[ix] = (ix + 1).ToString();
                                    paletteColor[ix] = line;
                                }
                            }
                            sr.Close();
                        }
                        catch (System.Exception e)
                        {
                            lit += "<br>"+fn+" Error:" + e.Message;
                        }
                    }
                    else
                    {
                        // A missing file turns the palette off and shows a not-found message
                        // instead of stopping the web part.
                        usesPalette = false;
                        lit += "<p style='clear:both'>Palette File: '" + fn + "' not found!</p>";
                    }
                }
                else
                {
                    // The same string is split twice so that names and colours line up by index.
                    // Red=#f00;#0f0 gives the names Red and 2 with the colours #f00 and #0f0.
                    // Entries without '=' keep their text as the colour.
                    paletteNames = _TilePalette.Split(new char[] { ';' });
                    paletteColor = _TilePalette.Split(new char[] { ';' });
                    for (int ix = 0; ix < paletteNames.Length; ix++)
                    {
                        int i = paletteNames[ix].IndexOf("=");
                        if (i > 0)
                        {
                            paletteNames[ix] = paletteNames[ix].Substring(0, i);
                            paletteColor[ix] = paletteColor[ix].Substring(i + 1);
                        }
                        else
                        {
                            paletteNames[ix] = (ix + 1).ToString();
                        }
                    }
                }
            }

            if (trace) dmp += "<li>WP ID=" + ID + "<br>Client ID=" + ClientID;

            // The locale is only written to the trace. sp.res.js below is always loaded from the
            // 1033 folder.
            int LCID = System.Globalization.CultureInfo.CurrentUICulture.LCID;

            if (trace) dmp += "<li>Current Locale=" + LCID + "|" + System.Globalization.CultureInfo.CurrentUICulture.Name;

            isDlg = Page.Request.QueryString["IsDlg"] == "1";
            fullScreen = System.Web.HttpContext.Current.Request.QueryString["fullscreen"] == "1";

            // AETiles.css is registered for every instance that is not disabled. Each icon
            // stylesheet after it is picked in this order: the local file, then a custom link,
            // then the public CDN.
            CssRegistration.Register(imagePath + "AETiles.css");

            if (trace) dmp += "<li>LocalFonts=" + localFonts + "|" + localFA + "|" + localFabric;
            if (localFA)
                CssRegistration.Register(imagePath + "font-awesome.css");
            else if (!string.IsNullOrEmpty(linkFA))
                CssRegistration.Register(linkFA);
            else if (useFA)
                CssRegistration.Register("//maxcdn.bootstrapcdn.com/font-awesome/4.7.0/css/font-awesome.min.css");
            if (localMI) {
                CssRegistration.Register(imagePath + "material-icons.css");
            } else if (!string.IsNullOrEmpty(linkMI)) {
                CssRegistration.Register(linkMI);
            } else if(useMI)
                CssRegistration.Register("https://fonts.googleapis.com/icon?family=Material+Icons");
            if (materialSymbols && !localMI)
            {
                CssRegistration.Register("https://fonts.googleapis.com/css2?family=Material+Symbols+Outlined:opsz,wght,FILL,GRAD@20..48,100..700,0..1,-50..200");
            }

            // For Fabric a custom link wins over the local file. Without a link, the Fabric
            // stylesheet is only added on versions above 14.
            if (!string.IsNullOrEmpty(linkFabric)) {
                CssRegistration.Register(linkFabric);
            } else if (useFabric) {
                if (SPVersion > 14) { // SP 2013/2016
                    if (localFabric) {
                        CssRegistration.Register(imagePath + "fabric-icons.css");
                    } else {
                        CssRegistration.Register("https://static2.sharepointonline.com/files/fabric/office-ui-fabric-core/11.0.0/css/fabric.min.css");
                    }
                }
            }

            // vanillaSlider is not set in this method, so the slider files depend on that field's
            // earlier state.
            if (vanillaSlider)
            {
                CssRegistration.Register(imagePath + "vanillaslider.css");
                string slscript = imagePath + "vanillaslider.js";
                // Script blocks are keyed by their URL, so several tiles web parts on one page
                // include each script only once.
                if (!Page.ClientScript.IsClientScriptBlockRegistered(slscript))
                {
                    string strScriptInclude = string.Format("<script language='javascript' src='{0}'></script>", slscript);
                    Page.ClientScript.RegisterClientScriptBlock(this.GetType(), slscript, strScriptInclude);
                }
            }

            // script to render pie chart (old and SPFX)
            string pcScript = imagePath + "easypiechart.js";
            if (!Page.ClientScript.IsClientScriptBlockRegistered(pcScript))
            {
                string strScriptInclude = string.Format("<script language='javascript' src='{0}'></script>", pcScript);
                Page.ClientScript.RegisterClientScriptBlock(this.GetType(), pcScript, strScriptInclude);
            }

            // script to refresh Like Count (v15 and above)
            if (SPVersion >= 15)
            {
                string likeScript = imagePath + "AELikes.js";
                if (!Page.ClientScript.IsClientScriptBlockRegistered(likeScript))
                {
                    string strScriptInclude = string.Format("<script language='javascript' src='{0}'></script>", likeScript);
                    Page.ClientScript.RegisterClientScriptBlock(this.GetType(), likeScript, strScriptInclude);
                }
            }

            // load sp.res library
            if (SPVersion >= 15)
            {
                string sprScript = layoutPath + "1033/sp.res.js";
                if (!Page.ClientScript.IsClientScriptBlockRegistered(sprScript))
                {
                    if (trace) dmp += "<li>loading SP.Res";
                    string strScriptInclude = string.Format("<script language='javascript' src='{0}'></script>", sprScript);
                    Page.ClientScript.RegisterClientScriptBlock(this.GetType(), sprScript, strScriptInclude);
                }
            }
            // script for mango ticker
            string MangoScript = imagePath + "mangoticker.js";
            if (!Page.ClientScript.IsClientScriptBlockRegistered(MangoScript))
            {
                string strScriptInclude = string.Format("<script language='javascript' src='{0}'></script>", MangoScript);
                Page.ClientScript.RegisterClientScriptBlock(this.GetType(), MangoScript, strScriptInclude);
            }

            // script for tooltips
            string tooltipScript = imagePath + "wz_tooltip.js";
            if (!Page.ClientScript.IsClientScriptBlockRegistered(tooltipScript))
            {
                string strScriptInclude = string.Format("<script language='javascript' src='{0}'></script>", tooltipScript);
                Page.ClientScript.RegisterClientScriptBlock(this.GetType(), tooltipScript, strScriptInclude);
            }

            if (trace) dmp += "<li>Session=" + session;

            bool refreshed = false;
            try {
                // ViewState PostID tracks postbacks. A first load stores 1001. On postback, a
                // stored value equal to session is advanced by one (1001 becomes 1002), and any
                // other value marks the request as a refresh. A missing ViewState entry, or a
                // number above the Int16 range, throws and is only traced.
                if (!Page.IsPostBack)
                {
                    session = "1001";
                    if (trace) dmp += "<li>First Load..";
                    ViewState["PostID"] = session;
                }
                else
                {
                    if (ViewState["PostID"].ToString() == session)
                    {
                        int iSession = System.Convert.ToInt16(session) + 1;
                        session = iSession.ToString();
                        ViewState["PostID"] = session;
                        if(trace) dmp += "<li>Postback=" + session;
                    }
                    else
                    {
                        ViewState["PostID"] = session;
                        if (trace) dmp += "<li>refreshed=" + session;
                        refreshed = true;
                    }
                }
            }
            catch(Exception e) {
                if (trace) dmp += "<li>Session Error:" + e.StackTrace;
            }

            TilesInstanceCounter++;
            // wpInstance wraps the counter to 0 through 99, so the 101st increment gives 1.
            wpInstance = TilesInstanceCounter%100;
            if (trace)
                dmp += "<li>Instance=" + wpInstance;
            if (trace)
                 dmp += "<li>WPID=AETI"+ID;

            // Postback handling here only decides addingNewTile.
            if (Page.IsPostBack)
            {
                String eventTarget = System.Web.HttpContext.Current.Request["__EVENTTARGET"];
                String eventArg = System.Web.HttpContext.Current.Request["__EVENTARGUMENT"];
                if (trace)
                     dmp += "<li>EventTar=" + eventTarget + "<li>EventArg=" + eventArg.Replace("<","&lt;").Replace(">","&gt;");
               
                // A detected refresh blocks adding a tile only when the session option is on.
                if (!useSession) refreshed = false;

                // The key is chosen in this order: the connection field, the instance option, the
                // instance query, the ifr query, then the control ID. With only ifr=abc present,
                // the event target must be AddTileabc.
                String addTileClick = this.ID; // based on webpart Name
                if(!string.IsNullOrEmpty(myConnField))
                    addTileClick = myConnField;
                else if (!string.IsNullOrEmpty(instanceID)) // SPFX
                    addTileClick = instanceID;
                else if (!string.IsNullOrEmpty(Page.Request.QueryString["instance"]))
                    addTileClick = Page.Request.QueryString["instance"];
                else if (!string.IsNullOrEmpty(Page.Request.QueryString["ifr"]))
                    addTileClick = Page.Request.QueryString["ifr"];
                // True only for a postback that is not a blocked refresh, whose event target is
                // AddTile plus the key and whose argument is exactly AddNewTile.
                addingNewTile = (!refreshed && eventTarget == "AddTile" + addTileClick && eventArg == "AddNewTile");
            }
        }
    }
}
