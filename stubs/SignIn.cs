// Stand-in for SharePoint's sign-in (Windows or claims authentication): signs the request in as
// the user named in an "Authorization: Basic" header, with no password check; no header: anonymous.
using System;
using System.Security.Principal;
using System.Text;
using System.Web;

namespace Microsoft.SharePoint.ApplicationRuntime
{
    public class BasicSignInModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.AuthenticateRequest += delegate
            {
                string header = application.Request.Headers["Authorization"];
                if (header != null && header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                {
                    string credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
                    application.Context.User = new GenericPrincipal(new GenericIdentity(credentials.Split(':')[0], "Basic"), new string[0]);
                }
            };
        }

        public void Dispose()
        {
        }
    }
}
