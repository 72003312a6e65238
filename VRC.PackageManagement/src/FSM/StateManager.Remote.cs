using System;
using System.Net;

namespace VRC.PackageManagement.FSM
{
    public partial class StateManager
    {
        /// <summary>
        /// A short HEAD request; false when the address can't be reached or does not answer OK.
        /// </summary>
        static bool RemoteFileExists(string url)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "HEAD";
                request.Timeout = 3000;
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
