// Stand-in for the SDK base (NormeTra.UaBase): clients of a discovery server and the transport profiles. This stand-in has no network transport, so a discovery server is never reached.
using System;

namespace NormeTra.UaBase
{
    /// <summary>
    /// A client that asks a discovery server for its endpoints.
    /// </summary>
    public class DiscoveryClient : IDisposable
    {
        private readonly Uri m_url;

        private DiscoveryClient(Uri url)
        {
            m_url = url;
        }

        public static DiscoveryClient Create(ApplicationInstance application, EndpointConfiguration configuration, Uri url, string transportProfileUri, ServerThreadPool threadPool)
        {
            if (url == null) throw new ArgumentNullException("url");
            return new DiscoveryClient(url);
        }

        /// <summary>
        /// Fails with BadCommunicationError: there is no transport to reach the discovery server.
        /// </summary>
        public ResponseHeader GetEndpoints(RequestHeader requestHeader, string endpointUrl, StringCollection localeIds, StringCollection profileUris, out EndpointDescriptionCollection endpoints)
        {
            endpoints = null;
            throw new StatusException(StatusCodes.BadCommunicationError, "No transport to reach " + m_url + ".");
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A client that registers a server with a discovery server.
    /// </summary>
    public class RegistrationClient : IDisposable
    {
        private readonly EndpointDescription m_endpoint;

        private RegistrationClient(EndpointDescription endpoint)
        {
            m_endpoint = endpoint;
        }

        public static RegistrationClient Create(ApplicationInstance application, EndpointDescription endpoint, EndpointConfiguration configuration, ServerThreadPool threadPool)
        {
            if (endpoint == null) throw new ArgumentNullException("endpoint");
            return new RegistrationClient(endpoint);
        }

        /// <summary>
        /// Fails with BadCommunicationError: there is no transport to reach the discovery server.
        /// </summary>
        public ResponseHeader RegisterServer(RequestHeader requestHeader, RegisteredServer server)
        {
            throw new StatusException(StatusCodes.BadCommunicationError, "No transport to reach " + m_endpoint.EndpointUrl + ".");
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The transport profiles of OPC UA (Part 7).
    /// </summary>
    public static class TransportProfiles
    {
        private const string UaTcp = "http://opcfoundation.org/UA-Profile/Transport/uatcp-uasc-uabinary";
        private const string HttpsBinary = "http://opcfoundation.org/UA-Profile/Transport/https-uabinary";
        private const string SoapHttp = "http://opcfoundation.org/UA-Profile/Transport/soaphttp-wssc-uaxml-uabinary";

        /// <summary>
        /// The profile of the URL's scheme: opc.tcp, https or http.
        /// </summary>
        public static string ChooseProfile(Uri url)
        {
            switch (url.Scheme)
            {
                case "opc.tcp": return UaTcp;
                case "https": return HttpsBinary;
                case "http": return SoapHttp;
                default: throw new ArgumentException("No transport profile for the URL scheme " + url.Scheme + ".");
            }
        }

        /// <summary>
        /// The short name of a profile: the last part of its URI.
        /// </summary>
        public static string GetDisplayName(string profileUri)
        {
            if (String.IsNullOrEmpty(profileUri))
            {
                return profileUri;
            }

            return profileUri.Substring(profileUri.LastIndexOf('/') + 1);
        }
    }
}
