// Serves a scratch copy of the example page through example/start, as a user would start it,
// and reaches it over HTTP; each test writes its own site data first.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace AETilesWebpart.Tests
{
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// Each Host gets a fresh temp folder holding the page copy, site data and feature files,
        /// and Dispose deletes it.
        /// </summary>
        public readonly string App = Path.Combine(Path.GetTempPath(), "aetiles-" + Guid.NewGuid().ToString("N"));
        private readonly Process server;
        private readonly HttpClient client = new HttpClient();

        public Host()
        {
            string example = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up the parent folders from the test binaries until one holds example/start.
            while (!File.Exists(Path.Combine(example, "example", "start")))
            {
                example = Path.GetDirectoryName(example.TrimEnd('/'));
            }
            example = Path.Combine(example, "example");
            Directory.CreateDirectory(App);
            File.Copy(Path.Combine(example, "Default.aspx"), Path.Combine(App, "Default.aspx"));
            File.Copy(Path.Combine(example, "web.config"), Path.Combine(App, "web.config"));
            // Port 0 asks the OS for a free port, which is released again so the started server
            // can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            client.BaseAddress = new Uri("http://127.0.0.1:" + port + "/");
            // The start script gets the folder and port through APP_DIR and PORT.
            ProcessStartInfo start = new ProcessStartInfo("bash", "\"" + Path.Combine(example, "start") + "\"") { UseShellExecute = false };
            start.EnvironmentVariables["APP_DIR"] = App;
            start.EnvironmentVariables["PORT"] = port.ToString();
            server = Process.Start(start);
            // Polls the page every 500 ms until it answers with success. After 1200 tries (about
            // ten minutes), or once the server has exited, the filter stops catching and the last
            // error fails the fixture.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    Get("Default.aspx");
                    break;
                }
                catch (Exception) when (tries < 1200 && !server.HasExited)
                {
                    Thread.Sleep(500);
                }
            }
        }

        public string Get(string path, string user = null)
        {
            return Send(new HttpRequestMessage(HttpMethod.Get, path), user);
        }

        // submits the page's form as its own script would, after loading it
        public string Post(string path, string user, params string[] fields)
        {
            string page = Get(path, user);
            // Scrapes hidden inputs such as the view state, in the attribute order type, name, id,
            // value, and HTML-decodes them. The given name/value pairs then add or replace fields.
            Dictionary<string, string> form = Regex.Matches(page, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]*\" value=\"([^\"]*)\"").Cast<Match>()
                .ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
            for (int i = 0; i < fields.Length; i += 2)
            {
                form[fields[i]] = fields[i + 1];
            }
            return Send(new HttpRequestMessage(HttpMethod.Post, path) { Content = new FormUrlEncodedContent(form) }, user);
        }

        private string Send(HttpRequestMessage request, string user)
        {
            if (user != null)
            {
                // The user name is sent as Basic credentials with an empty password, e.g. 'admin:'
                // base64-encoded. A null user sends no header.
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":")));
            }
            HttpResponseMessage response = client.SendAsync(request).Result;
            string body = response.Content.ReadAsStringAsync().Result;
            // Any non-success status fails the test, with the response body as the message.
            Assert.True(response.IsSuccessStatusCode, body);
            return body;
        }

        public void Reset(string site)
        {
            // Clears the previous test's state: files whose names begin with a backslash, as
            // FeatureFile creates them, and every .xml file below App, such as site.xml and
            // personalization.xml.
            foreach (string file in Directory.GetFiles(App, "\\*").Concat(Directory.GetFiles(App, "*.xml", SearchOption.AllDirectories)))
            {
                File.Delete(file);
            }
            Directory.CreateDirectory(Path.Combine(App, "App_Data"));
            File.WriteAllText(Path.Combine(App, "App_Data", "site.xml"), site);
        }

        public XElement Site()
        {
            return XElement.Load(Path.Combine(App, "App_Data", "site.xml"));
        }

        // the example part's saved web part properties, as the page's editor would have left them
        public void Personalize(params string[] properties)
        {
            // Calling with no properties saves an empty part, which clears earlier
            // personalization.
            XElement part = new XElement("part", new XAttribute("page", "~/Default.aspx"), new XAttribute("id", "g_aetiles"));
            for (int i = 0; i < properties.Length; i += 2)
            {
                part.Add(new XElement("property", new XAttribute("name", properties[i]), properties[i + 1]));
            }
            new XElement("personalization", part).Save(Path.Combine(App, "App_Data", "personalization.xml"));
        }

        // a file of the feature folder (the web app's folder on Linux: see the README)
        public void FeatureFile(string name, string text)
        {
            // The backslashes stay inside the file name, so on Linux this is a single file
            // directly in App.
            File.WriteAllText(Path.Combine(App, "\\Features\\AETilesWebpart\\" + name), text);
        }

        public void Dispose()
        {
            // Sends SIGTERM through kill, waits up to 20 s for the server, then removes the temp
            // folder.
            Process.Start("kill", "-TERM " + server.Id).WaitForExit();
            server.WaitForExit(20000);
            Directory.Delete(App, true);
        }
    }
}
