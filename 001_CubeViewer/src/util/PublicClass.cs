using System;
using System.Net;

namespace CubeViewer.util
{
    public static class PublicClass
    {
        /// <summary>
        /// Asks the picture server whether pictures may be viewed for the report named cxtabName.
        /// The server answers "Y" or "N"; no answer counts as no permission.
        /// </summary>
        public static bool Getimagelookkey(string serverAddr, string cxtabName)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = System.Text.Encoding.UTF8;
                    string answer = client.DownloadString("http://" + serverAddr + "/servlets/binserv/Getimagelookkey?cxtab=" + Uri.EscapeDataString(cxtabName ?? ""));
                    return answer.Trim().Equals("Y", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (WebException)
            {
                return false;
            }
        }
    }
}
