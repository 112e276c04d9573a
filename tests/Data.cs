// Scratch site data in the format of App_Data/site.xml.
using System.Linq;

namespace AETilesWebpart.Tests
{
    public static class Data
    {
        /// <summary>
        /// Defines users 1, 2, 4, 6, 7 and the domain login 5, with group 3 holding user 4.
        /// DOMAIN\staff holds user 7 by a claims login and the nested security group DOMAIN\sub,
        /// which holds user 6. Only user 1 has add='true'.
        /// </summary>
        private const string Principals =
            "<user id='1' login='admin' name='Admin' add='true'/><user id='2' login='reader' name='Reader'/>"
            + "<user id='4' login='gina' name='Gina'/><user id='6' login='dan' name='Dan'/><user id='7' login='erin' name='Erin'/>"
            + "<user id='5' login='DOMAIN\\staff' name='Staff'/><group id='3' name='Tile Readers' members='4'/>"
            + "<domaingroup login='DOMAIN\\staff'><member login='i:erin' name='Erin'/><member login='DOMAIN\\sub' securitygroup='true'/></domaingroup>"
            + "<domaingroup login='DOMAIN\\sub'><member login='dan' name='Dan'/></domaingroup>";

        /// <summary>
        /// Each 'name:type' pair becomes one field element of the tiles list.
        /// </summary>
        private static readonly string[] Fields =
        {
            "Title:Text", "Tile Type:Choice", "Content:Note", "Background:Text", "URL:URL", "Visibility:User", "Size:Choice",
            "Target:Choice", "Sort Order:Number", "CSS:Text", "Instance:Text", "Disabled:Boolean", "Description:Text",
        };

        public static string Site(string tiles, string version = "16.0.4351.1000")
        {
            // The farm has one server, which the farm size text reads as single server. version
            // sets the farm version the page sees.
            return "<site id='6f1c3c52-3f4e-4a8e-9a4f-0d2b9c1e7a11'><farm id='a3d9e1f0-5b7c-4c2d-8e6f-1a2b3c4d5e6f' version='" + version
                + "'><server name='web1'/></farm>" + Principals + tiles + "</site>";
        }

        public static string Tiles(params string[] items)
        {
            return "<list title='AETiles' id='0b6c2f4e-0a55-4d3f-9c39-6a3f2b9d1e01'>"
                + string.Concat(Fields.Select(f => "<field name='" + f.Split(':')[0] + "' type='" + f.Split(':')[1] + "'/>"))
                + string.Concat(items) + "</list>";
        }

        // a tile of the example part's instance unless the values name another Instance
        public static string Tile(int id, string title, int sortOrder, params string[] values)
        {
            // The title goes in unescaped, while each later value is XML-escaped.
            string item = "<item id='" + id + "' author='1'><v n='Title'>" + title + "</v><v n='Sort Order'>" + sortOrder + "</v>";
            // values alternate field name and value, so an odd count throws on the missing value.
            for (int i = 0; i < values.Length; i += 2)
            {
                item += "<v n='" + values[i] + "'>" + System.Security.SecurityElement.Escape(values[i + 1]) + "</v>";
            }
            return item + "<v n='Instance'>g_aetiles</v></item>";
        }
    }
}
