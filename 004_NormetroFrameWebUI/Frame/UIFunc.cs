using System.Web;

namespace Normetro.Frame.WebUI
{
    public static class UIFunc
    {
        /// <summary>
        /// The site's virtual directory without slashes, for links written '/' + AppPath + '/...'; "." when the site
        /// is the server's root, so that such a link stays on this server ("/./WebOrder/..." is "/WebOrder/...").
        /// </summary>
        public static string AppPath
        {
            get
            {
                string path = HttpRuntime.AppDomainAppVirtualPath.Trim('/');
                return path.Length == 0 ? "." : path;
            }
        }
    }
}
