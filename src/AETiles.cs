/*
 * Holds the state and settings of a SharePoint tile web part and handles its early page events.
 * Editors set the personalizable properties, each backed by a protected field with a default, and
 * CreateEditorParts supplies one custom editor part for them. A field provider connected through
 * SetConnectionInterface hands its value back through the ReceiveField callback, which stores it
 * in myConnField. OnLoad does nothing when the part is disabled. Otherwise it reads the farm's
 * major version and the browser's user agent, and may insert an X-UA-Compatible meta tag at the
 * top of the page header. Trace text is appended to dmp as HTML list items along the way.
 */
using System;
using System.Data;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Collections;
using System.ComponentModel;
using System.Web.Security;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Drawing;

namespace AETilesWebpart
{
    public partial class AETiles : System.Web.UI.WebControls.WebParts.WebPart
    {
        public const string version = "1.0.193";

        private bool trace = false;
        private bool fulltrace = false;
        /// <summary>
        /// Set in OnLoad from the local farm's major build version; the value 14 selects the IE10
        /// fallback there.
        /// </summary>
        private int SPVersion;
        private bool isDisabled = false;

        private bool isListAuthor = false;
        private int wpInstance;
        private uint rowLimit = 10;
        private bool addingNewTile = false;
        private int tileNbr = 0;
        private SPWeb myWeb;

        private bool hasDialog = false;
        private int maxColumns = 0;

        private bool hasSlider = false;
        private bool officeWebApps = false;
        private bool tilesListNotFound = false;
        private bool military = false;
        private int nbrTiles = 0;
        private int nbrVisibleTiles = 0;
        private bool countClicks = false;
        private bool localList;
        private string[] paletteColor = null;
        private string[] paletteNames = null;
        private bool usesPalette = false;
        private bool useCustomDialog = false;
        private bool rtl = false;
        private int SPBuild;

        private bool useRelativeUrl;
        private int nbrColumns = 0;
        private bool hSpacer = false;
        private bool hasCalendar = false;
        private bool smallCalendar = false;
        private bool hasTicker = false;
        private bool showTileLikes = false;
        private bool tileIsDark = false;
        private int likeID = 0;
        private SPListItem detailViewItem;
        private bool darkTwitter = false;
        /// <summary>
        /// Set in OnLoad when the lowercased user agent contains "chrome/"; the Edge and IE10
        /// branches test the user agent string directly rather than reading this field.
        /// </summary>
        private bool isChromeBrowser = false;

        private bool hasPdfSlider = false;
        private bool editTiles = false;
        private bool isSubTile;
        private bool showTileComments;
        private SPList commentsList;
        private int cacheDuration = 500;
        private bool useDetailViewWebpart = false;

        private bool isDlg;
        private bool isSPFx;

        private bool fullScreen;
        private int mobileWidth;
        private int mobileHeight;
        private int Licensed;

        private int totalNbrTiles;

        /// <summary>
        /// Static, so one counter is shared by every instance of the web part in the application
        /// domain, not kept per page or per part.
        /// </summary>
        private static int TilesInstanceCounter = 0;
        private string lit = "";
        private string lic = "";
        private string licenseInfo = "";
        /// <summary>
        /// Trace text built up as HTML list items by ReceiveField, SetConnectionInterface and
        /// OnLoad; it starts empty for each instance.
        /// </summary>
        private string dmp = "";
        private string featurePath = "";
        private string imagePath = "/_layouts/images/AETilesWebpart/";
        private string imgPath = "/_layouts/images/";
        private string layoutPath = "/_layouts/";
        private string layoutsPath = "";
        private string bodyColumn = "Content";
        private string instanceID = "";
        /// <summary>
        /// Value received from a connected field provider; stays empty when no provider is
        /// connected or when the provider sends null or DBNull.
        /// </summary>
        private string myConnField = "";
        private string session = "";
        private string referrer = "";
        private string clickUrl = "";
        private string commentsUrl = "";
        private string newItemURL = "";
        private string tilesListUrl = "";
        private string likeList = "";
        private string likeWeb = "";
        private string defaultBgColor = "#0072c6";
        private string defaultTransColor = "";
        private string dotColor = "red";
        private int editBottomOffset = 3;
        private int tileGap;
        private int wpTileWidth;
        private int wpTileHeight;
        private string wpTileCSS = "";
        private string wpFooter = "";
        private string cssStyle = "";
        private string fontFamily = "";
        private string iconPrefix = "";
        private string faIconSize = "48";
        private string maIconSize = "48";
        private string msIconSize = "48";
        private string gmIconSize = "48";
        private bool materialSymbols = false;
        private int kpiFontSize = 48;
        private string sectionBackground = "";
        private string backDropArea = "";
        private string overlayColor = "";
        private string tipBgColor = "";
        private string allDayText = "All Day";
        private string readMore = "Read more";
        private string mediaWidth = "";
        private string thumbnailSize = "";
        private string googleMapKey = "";
        private bool xslt = false;
        private bool vanillaSlider = false;
        private int sliderSpeed = 5000;
        private string sliderNavigation = "false";
        private string sliderAutoplay = "true";
        private string sliderStatus = "false";
        private uint pdfPopW = 800;
        private uint pdfPopH = 600;

        // LIC V2 signed - public key to validate the signature

        private const string LicV2PubX = "2s3o0I/vD4i8S0cBJRR3r5oBU71XZV7mYbF4OOcBSAU=";
        private const string LicV2PubY = "uYAaQc6AvhnpjnloEuyXYdLevihgnHxkHl5LNir6KoE=";
        private const string LIC_V2_VER = "5";
        private const int LIC_V2_TOKEN_LEN = 103;

        private bool hideWebpart = false;
        private bool videoSlider = false;

        private bool hideIframe;
        private bool hideHeader;

        /// <summary>
        /// Backing fields for the personalizable properties; these initial values are the defaults
        /// until saved personalization replaces them.
        /// </summary>
        protected int _TileWidth = 150;
        protected int _TileHeight = 150;
        protected int _TileGap = 5;
        protected string _TileHeader = "";
        protected string _TileCSS = "";
        protected string _TilePalette = "";
        protected bool _EditTiles = true;
        protected string _PageBackdrop = "";
        protected bool _QuickLaunch = true;
        protected string _Options = "";
        protected string _LicenseKey = "";
        /// <summary>
        /// Left at 0 by default, which the MaxColumns description treats as using the full
        /// available web part width.
        /// </summary>
        protected int _MaxColumns;
        protected bool _MyTiles;

        protected bool _QuickLaunchHide;
        protected DateTime _InstallDate;


        // Web part properties
        [Personalizable(), WebBrowsable(true)]
        [WebDisplayName("Tile Width")]
        [WebDescription("Enter the width of the Tile in pixels")]
        public int TileWidth
        {
            // No range check: any integer, including zero or a negative number, is stored exactly
            // as given.
            get { return _TileWidth; }
            set { _TileWidth = value; }
        }

        [Personalizable(), WebBrowsable(true)]
        [WebDisplayName("Tile Height")]
        [WebDescription("Enter the height of the Tile in pixels")]
        public int TileHeight
        {
            get { return _TileHeight; }
            set { _TileHeight = value; }
        }

        [Personalizable(), WebBrowsable(true)]
        [WebDisplayName("Tile Gap")]
        [WebDescription("Enter the gutter between tiles in pixels")]
        public int TileGap
        {
            get { return _TileGap; }
            set { _TileGap = value; }
        }

        [Personalizable(), WebBrowsable(true)]
        [WebDisplayName("Max. Nbr. of Columns")]
        [WebDescription("optionally enter the maximum number of columns, eg. the number of tiles displayed per row (enter '0' to use the full available web part width)")]
        public int MaxColumns
        {
            get { return _MaxColumns; }
            set { _MaxColumns = value; }
        }

        [Personalizable(), WebBrowsable(true)]
        [WebDisplayName("Tile Header")]
        [WebDescription("Enter the optional web part header")]
        public string TileHeader
        {
            get { return _TileHeader; }
            set { _TileHeader = value; }
        }

        [Personalizable(), WebBrowsable(true)]
        [WebDisplayName("Tile CSS Style")]
        [WebDescription("Enter the optional CSS style for each tile")]
        public string TileCSS
        {
            get { return _TileCSS; }
            set { _TileCSS = value; }
        }

        [Personalizable(), WebBrowsable(true)]
        [WebDisplayName("Tile Color Palette")]
        [WebDescription("Enter the optional color palette to be used by the tiles")]
        public string TilePalette
        {
            get { return _TilePalette; }
            set { _TilePalette = value; }
        }

        [Personalizable(), WebBrowsable(true)]
        [WebDisplayName("Enable Tile editing")]
        [WebDescription("enable or disable tile editing for authors")]
        public bool EditTiles
        {
            get { return _EditTiles; }
            set { _EditTiles = value; }
        }

        [Personalizable(), WebBrowsable(true)]
        [WebDisplayName("Show My Tiles only")]
        [WebDescription("only displays the tiles created by the current user")]
        public bool MyTiles
        {
            get { return _MyTiles; }
            set { _MyTiles = value; }
        }

        [Personalizable(), WebBrowsable(true)]
        [WebDisplayName("Page Backdrop")]
        [WebDescription("Enter the color or the image URL for the page background")]
        [Category("Page Design")]
        public string PageBackdrop
        {
            get { return _PageBackdrop; }
            set { _PageBackdrop = value; }
        }

        [Personalizable(), WebBrowsable(true)]
        [WebDisplayName("Quick Launch Area")]
        [WebDescription("Show or remove the Quick Launch Area")]
        [Category("Page Design")]
        public bool QuickLaunch
        {
            get { return _QuickLaunch; }
            set { _QuickLaunch = value; }
        }

        [Personalizable(), WebBrowsable(true)]
        [WebDisplayName("Hide Quick Launch Area")]
        [WebDescription("Hide or remove the Quick Launch Area")]
        [Category("Page Design")]
        public bool QuickLaunchHide
        {
            get { return _QuickLaunchHide; }
            set { _QuickLaunchHide = value; }
        }

        [Personalizable(), WebBrowsable(true)]
        [WebDisplayName("Options")]
        [WebDescription("Enter additional web part options as needed")]
        public string Options
        {
            // Free-text option string; OnLoad searches it with case-sensitive Contains for the
            // substrings browser=edge and IE10=0.
            get { return _Options; }
            set { _Options = value; }
        }

        [Personalizable(), WebBrowsable(true)]
        [WebDisplayName("License Key")]
        [WebDescription("Enter your Product License Key")]
        public string LicenseKey
        {
            get { return _LicenseKey; }
            set { _LicenseKey = value; }
        }

        /// <summary>
        /// Personalizable but hidden from the browser editor through WebBrowsable(false); until set
        /// it holds DateTime.MinValue, the default for the field.
        /// </summary>
        [Personalizable(), WebBrowsable(false)]
        [WebDisplayName("Install Date")]
        public DateTime InstallDate
        {
            get { return _InstallDate; }
            set { _InstallDate = value; }
        }
        // Connection interface

        private void ReceiveField(object objField)
        {
            // Callback passed to the provider's GetFieldValue; the call is recorded in the trace
            // before the value is examined.
            dmp += "<li>ReceiveField";
            // A null value is ignored, leaving myConnField unchanged and adding nothing more to
            // the trace.
            if (null != objField)
            {
                if (objField is System.DBNull)
                {
                    return; //idle case
                }
                else
                {
                    // Direct cast, so a provider value of another type, for example an int, throws
                    // InvalidCastException here instead of being converted.
                    myConnField = (string)objField;
                    dmp += ": Value=" + myConnField + "<br>";
                }

            }
        }

        /// <summary>
        /// Set only when a provider connects through SetConnectionInterface; remains null on pages
        /// with no connection.
        /// </summary>
        private IWebPartField myProvider;

        /// <summary>
        /// Consumer endpoint named Field; the web part framework calls it with the provider once a
        /// connection to this part is made.
        /// </summary>
        [ConnectionConsumer("Field")]
        public void SetConnectionInterface(IWebPartField provider)
        {
            // The field provider is calling, store the interface for later use
            myProvider = provider;
            dmp += "<li>SetConsumerFieldConnection";

            // Asks for the current value right away, passing ReceiveField as the callback that
            // receives it.
            provider.GetFieldValue(ReceiveField);
        }

        /// <summary>
        /// Returns a collection holding exactly one editor part, a MyEditor.
        /// </summary>
        public override System.Web.UI.WebControls.WebParts.EditorPartCollection CreateEditorParts()

        {

            ArrayList editorParts = new ArrayList();



            MyEditor part = new MyEditor();

            // Deriving the ID from this web part's ID keeps the editor part's ID distinct when
            // several tile web parts share a page.
            part.ID = this.ID + "_editorPart";

            editorParts.Add(part);



            return new System.Web.UI.WebControls.WebParts.EditorPartCollection(editorParts);

        }



        protected override void OnLoad(EventArgs e)
        {
            // The base call comes first, so the standard load handling still runs when the checks
            // below return early.
            base.OnLoad(e);


            // check if web part is removed

            if (Page.Request.QueryString["AEdisabled"] == "1" || this.Title.EndsWith("/disabled")) return;

            // Reached only when neither the AEdisabled=1 query string nor a title ending in
            // /disabled has switched the part off.
            dmp += "<li><b>OnLoad</b>";
            // Major build number of the local farm; 14 is the value tested below for the IE10
            // fallback.
            SPVersion = SPFarm.Local.BuildVersion.Major;

            // A missing user agent becomes an empty string, so the Contains checks below never
            // receive null and simply return false.
            string ua = (System.Web.HttpContext.Current.Request.UserAgent ?? string.Empty).ToLower();
            dmp += "<br>UA=" + ua;


            isChromeBrowser = ua.Contains("chrome/");


            // Case-sensitive substring test, so browser=Edge or BROWSER=EDGE in Options would not
            // match.
            bool browserEdge = _Options.Contains("browser=edge");

            // With this option and a non-Chrome agent, the IE=edge tag is added and OnLoad
            // returns, so the IE10 fallback below never runs for the same request.
            if (browserEdge && !ua.Contains("chrome/")) // chrome not supported without compatibility mode
            {
                dmp += "<br>setting Edge Mode..";
                HtmlMeta meta = new HtmlMeta();
                meta.HttpEquiv = "X-UA-Compatible";
                meta.Content = "IE=edge";
                // AddAt(0) puts the tag first in the head, because browsers honor X-UA-Compatible
                // only when it comes before most other head content.
                Page.Header.Controls.AddAt(0, meta);
                return;
            }

            // fall-back - set browser mode to IE10 on SP 2010

            if (SPVersion == 14 && !ua.Contains("chrome/") && !_Options.Contains("IE10=0"))
            {
                // Example: SPVersion 14, a user agent without chrome/ and Options without IE10=0
                // reach this point; putting IE10=0 anywhere in Options opts out of the fallback.
                dmp += "<br>setting IE10 Mode..";
                HtmlMeta meta = new HtmlMeta();
                meta.HttpEquiv = "X-UA-Compatible";
                meta.Content = "IE=10";
                // Same header insertion as the Edge branch, but the content forces IE10 document
                // mode, and the method simply ends afterward.
                Page.Header.Controls.AddAt(0, meta);

            }
        }
    }
}
