using System;
using System.Net;

namespace VRC.PackageManagement.Core
{
    /// <summary>
    /// A WebClient whose requests give up after the given time.
    /// </summary>
    public class VRCWebClient : WebClient
    {
        readonly int _timeoutMs;

        public VRCWebClient(int timeoutMs)
        {
            _timeoutMs = timeoutMs;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);
            if (request != null) request.Timeout = _timeoutMs;
            return request;
        }
    }
}
