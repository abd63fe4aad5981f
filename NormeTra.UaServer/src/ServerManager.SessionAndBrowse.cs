using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using NormeTra.UaBase;
using NormeTra.UaSchema;
using NormeTra.UaServer.Model;

namespace NormeTra.UaServer
{ 
	/// <summary>
	/// Manages the requests sent to the server.
	/// </summary>
	public partial class ServerManager : SessionServerBase, IServerMethods, IServerConfigurationMethods, ITraceObjectMethods
	{

        #region Service Methods	
        /// <summary>
        /// <para>Returns the endpoints supported by the server and all of the configuration information required 
        /// to establish a SecureChannel and a Session.</para>
        /// </summary>
        /// <param name="requestHeader">The request header.
        /// <br/>Type: RequestHeader.</param>
        /// <param name="endpointUrl">If specified the server will return endpoint descriptions that it recognizes with a matching Url.
        /// <br/>Type: String.</param>
        /// <param name="localeIds">List of locales to use.
        /// <br/>Type: String[].</param>
        /// <param name="profileUris">The profile uris that the returned endpoint must support.
        /// <br/>Type: String[].</param>        
        /// <param name="endpoints">A list of endpoints that the server supports.
        /// <br/>Type: EndpointDescription[]</param>
        /// <returns>
        /// <para>The ResponseHeader is returned if successful.</para>
        /// </returns>
        public override ResponseHeader GetEndpoints(
            RequestHeader requestHeader,
            string endpointUrl,
            StringCollection localeIds,
            StringCollection profileUris,
            out EndpointDescriptionCollection endpoints)
        {
            if (TraceServerModuleInfo.IncludeInterfaceCall)
            {
                TraceServerModuleInfo.InterfaceCall("=> ServerManager.GetEndpoints");    
            }

            if (TraceServerModuleInfo.IncludeInterfaceCall)
            {
                if (TraceServerModuleInfo.IncludeInterfaceCall)
                {
                    TraceServerModuleInfo.InterfaceCall("EndpointUrl={0}", endpointUrl);
                }

                if (TraceServerModuleInfo.IncludeInterfaceCall)
                {
                    TraceServerModuleInfo.InterfaceCall("LocaleIds={0}", new Variant(localeIds));
                }

                if (TraceServerModuleInfo.IncludeInterfaceCall)
                {
                    TraceServerModuleInfo.InterfaceCall("ProfileUris={0}", new Variant(profileUris));
                }
            }

            try
            {
                // Assigned before validation, so a normal return always carries a collection. It
                // is empty when no endpoint matches.
                endpoints = new EndpointDescriptionCollection();

                ValidateRequest(requestHeader);

                Uri endpointUri = null;

                // A null, empty or relative endpointUrl leaves endpointUri null. That is then
                // passed on as "no URL".
                if (Uri.IsWellFormedUriString(endpointUrl, UriKind.Absolute))
                {
                    endpointUri = new Uri(endpointUrl);
                }

                ApplicationDescription discoveryServerDescription = null;

                foreach (EndpointDescription endpoint in Application.Endpoints)
                {
                    // A null or empty profile list matches every endpoint.
                    bool match = profileUris == null || profileUris.Count == 0;

                    if (!match)
                    {
                        for (int ii = 0; ii < profileUris.Count; ii++)
                        {
                            if (profileUris[ii] == endpoint.TransportProfileUri)
                            {
                                match = true;
                                break;
                            }

                            // A request for the SOAP/HTTP XML profile also matches endpoints
                            // offering the combined XML and binary variant of that transport.
                            if(profileUris[ii] == "http://opcfoundation.org/UA-Profile/Transport/soaphttp-wssc-uaxml" &&
                                endpoint.TransportProfileUri == "http://opcfoundation.org/UA-Profile/Transport/soaphttp-wssc-uaxml-uabinary")
                            {
                                match = true;
                            }

                            if (match)
                            {
                                break;
                            }
                        }
                    }

                    if (match)
                    {
                        if (discoveryServerDescription == null)
                        {
                            discoveryServerDescription = GetApplicationDescription(
                                endpointUri,
                                endpoint.Server,
                                ResourceManager.Translate(localeIds, endpoint.Server.ApplicationName));
                        }

                        // The configured endpoint object is added itself, not a copy.
                        endpoints.Add(endpoint);
                    }
                }

                // return complete response.
                return CreateResponse(requestHeader, StatusCodes.Good);
            }
            finally
            {
                if (TraceServerModuleInfo.IncludeInterfaceCall)
                {
                    TraceServerModuleInfo.InterfaceCall("<= ServerManager.GetEndpoints");
                }
            }
        }

        /// <summary>
        /// <para>
        /// Creates a new session and returns information the client needs to validate the server.
        /// </para>
        /// </summary>
        /// <remarks>            
        /// When a session is created the SecureChannel is assigned to the session and cannot be changed.
        /// <br/><br/>
        /// Once created, a client must call ActivateSession to complete the second handshake. 
        /// </remarks>
        /// <param name="requestHeader">The request header.
        /// <br/>Type: RequestHeader.</param>
        /// <param name="clientDescription">Information about the client used for diagnostics.
        /// <br/>Type: ApplicationDescription.</param>
        /// <param name="serverUri">The ServerUri specified in the ApplicationDescription for the Server.
        /// <br/>Type: String.</param>
        /// <param name="endpointUrl">The networks address that the Client used to access the Discovery Endpoint.
        /// <br/>The HostName portion of the URL should be one of the HostNames for the application that are specified in the server's Certificate.
        /// <br/>The Server shall raise an AuditUrlMismatchEventType event if the URL does not match the 
        /// HostNames in the Certificate (See Part 4) but the Server accepts the Session.
        /// <br/>Type: String.</param>
        /// <param name="sessionName">A user-friendly name that identifies the new session.
        /// <br/>Type: String</param>
        /// <param name="clientNonce">A random number that should never be used in any other request.
        /// <br/>This number shall have a minimum length of 32 bytes.
        /// <br/>Profiles may increase the required length.
        /// <br/>Type: byte[], minLength: 32.</param>
        /// <param name="clientCertificate">The application instance Certificate issued to the client.
        /// <br/>Type: byte[], maxByteLength (server): MaxByteStringLength.</param>
        /// <param name="requestedSessionTimeout">The maximum session timeout for the session expressed in milliseconds.
        /// <br/>Type: Double.</param>
        /// <param name="maxResponseMessageSize">The maximum size of any response message.
        ///  <br/>This limit would not include the Matching WriteResponse.
        ///  <br/>Servers should return Bad_ResponseTooLarge for this case.
        /// <br/>Type: uint.</param>
        /// <param name="sessionId">The sessionId assigned by the Server used to identify the Session in audit logs and used in the X-Session-Id HTTP header.
        ///It also used in the RequestHeader.AuthenticationToken to associate the RequestHeader to the Session.
        /// <br/>Type: NodeId.</param>
        /// <param name="authenticationToken">In the RequestHeader of a Request, a SessionId shall be passed with every Request.
        /// <br/>This establishes that the Client has access rights to the Session.
        /// <br/>It is recommended that clients include an authenticationToken in every Request header even after it closes the Session.
        /// <br/>This allows Servers to reject invalid requests from misbehaving Clients.
        /// <br/>If a Client does not supply a RequestHeader, the authentication is set to zero and the Server shall handle this situation appropriately.
        /// <br/>An authenticationToken can be an identifier that is unique for the entire Server or it can have embedded communication channel specific information.
        /// <br/>Type: NodeId.</param>
        /// <param name="revisedSessionTimeout">The actual timeout for the session.
        /// <br/>If the server limits the session timeout the value returned to the client will differ from the requested on.
        /// <br/>Type: Double.</param>
        /// <param name="serverNonce">A random number that should never be used in any other request. This number shall have a minimum length of 32 bytes.
        /// <br/>Profiles may increase the required length.
        /// <br/>The Server uses this value to prove possession of its Application Instance Certificate in the response.
        /// <br/>Type: byte[], minLength=32, valueRank=scalar.</param>
        /// <param name="serverCertificate">The application instance Certificate issued to the server.
        /// <br/>A Server shall prove possession of its Application Instance Certificate by using it to create a digital signature using the clientNonce.
        /// <br/>If the securityPolicyUri is None and no security is configured for the endpoint then the Server returns a null value.
        /// <br/>Type: bye[], maxLength=maxByteStringLength(Server).</param>
		/// <param name="serverEndpoints">The Endpoints supported by the Server.
		///  <br/>All of the Endpoints returned shall belong to the same Server.
		///  <br/>The serverCertificate returned shall be allowed to be used with all of the Endpoints.
        /// <br/>Type: EndpointDescription[], valueRank=OneDimension.</param>
		/// <param name="serverSoftwareCertificates">A list of Certificates for SoftwareCertificates that are required to communicate with the Server.
		///  <br/>Each SoftwareCertificate contains one or more securityPolicyUris that indicate which Endpoints require the SoftwareCertificate.
		///  <br/>Only SoftwareCertificates required by the endpoints listed in the serverEndpoints are included,
		///  <br/>If there are none an empty list is returned.
        /// <br/>Type: SignedSoftwareCertificate[], valueRank=OneDimension.</param>
        /// <param name="serverSignature">A signature created with the server private key
        ///over the clientCertificate plus clientNonce and any SecureChannel specific data.
        ///This signature is created with the algorithm specified by the securityPolicyUri of the endpoint.
        ///This parameter is calculated as shown below:
        ///Signature = Sign(ClientCertificate | ClientNonce, ServerPrivateKey);
        ///The ClientCertificate and ClientNonce are the exact byte strings passed to the server in
        ///the CreateSession request.
        ///The ClientCertificate is only included if an endpoint specific certificate was used.
        ///If different SecurityPolicies are required to access the Server then separate Endpoints should be configured for each
        ///SecurityPolicy. If a SecureChannel specific security check is required - then it must be added to the aforementioned formula.
        ///Profiles specify if any other parameters are part of the formula.
        ///Part 4 describes the Server's signing algorithm for each SecurityPolicy.
        ///If the SecurityPolicy is None, and no security is configured for the endpoint, then the server returns a null value.
        ///<br/>Type: SignatureData.</param>
        /// <param name="maxRequestMessageSize">The maximum request message size accepted by the Server in bytes.
        ///<br/>Type: uint.</param>
        /// <returns>
        /// The ResponseHeader is returned if successful.
        /// <br/><br/>
        /// The following StatusCodes are returned in addition to the common codes: 
        ///  <list type="bullet">
        ///  <listheader>
        ///  <term>Symbolic Identifier</term>
        ///  <description>Description</description>
        ///  </listheader>
        ///  <item>
        ///  <term>Bad_NotConnected</term>
        ///  <description>
        ///   <para>The secure channel is not assigned to a session.</para>
        ///  </description>
        ///  </item>
        ///  <item>
        ///  <term>Bad_SecureChannelIdInvalid</term>
        ///  <description>
        ///   <para>The session is not associated with a secure channel.</para>
        ///  </description>
        ///  </item>
        ///  <item>
        ///  <term>Bad_TooManySessions</term>
        ///  <description>
        ///   <para>The server has reached its maximum number of sessions.</para>
        ///  </description>
        ///  </item>
        ///  <item>
        ///  <term>Bad_SecurityChecksFailed</term>
        ///  <description>
        ///   <para>The server was unable to construct the response due to security related issues.</para>
        ///  </description>
        ///  </item>
        ///  </list>
        /// </returns>
        public override ResponseHeader CreateSession(
			RequestHeader requestHeader,
			ApplicationDescription clientDescription,
			string serverUri,
			string endpointUrl,
			string sessionName,
			byte[] clientNonce,
			byte[] clientCertificate,
			double requestedSessionTimeout,
			uint maxResponseMessageSize,
			out NodeId sessionId,
			out NodeId authenticationToken,
			out double revisedSessionTimeout,
			out byte[] serverNonce,
			out byte[] serverCertificate,
			out EndpointDescriptionCollection serverEndpoints,
			out SignedSoftwareCertificateCollection serverSoftwareCertificates,
			out SignatureData serverSignature,
			out uint maxRequestMessageSize) 
		{
            if (TraceServerModuleInfo.IncludeInterfaceCall)
            {
                TraceServerModuleInfo.InterfaceCall("=> ServerManager.CreateSession");    
            }

            if (TraceServerModuleInfo.IncludeInterfaceCall)
            {
                if (TraceServerModuleInfo.IncludeInterfaceCall)
                {
                    TraceServerModuleInfo.InterfaceCall("ClientDescription={0}", (clientDescription != null) ? clientDescription.ApplicationName : null);
                }

                if (TraceServerModuleInfo.IncludeInterfaceCall)
                {
                    TraceServerModuleInfo.InterfaceCall("SessionName={0}", sessionName);
                }
            }

			// All outputs get defaults before validation, so an error response carries null
			// values. maxRequestMessageSize still reports the message context limit.
			sessionId = NodeId.Null;
			authenticationToken = null;
			revisedSessionTimeout = 0;
			serverNonce = null;
			serverCertificate = null;
			serverEndpoints = null;
			serverSoftwareCertificates = null;
			serverSignature = null;
			maxRequestMessageSize = (uint)MessageContext.MaxMessageSize;

			// validate the request.
			RequestContext context = ValidateRequest(requestHeader, null, ServiceType.CreateSession);

			Uri endpointUri = null;

			if (Uri.IsWellFormedUriString(endpointUrl, UriKind.Absolute))
			{
				endpointUri = new Uri(endpointUrl);
			}
			
			try
			{
				// check for a valid server uri.
				if (!String.IsNullOrEmpty(serverUri) && serverUri != Application.ApplicationUri)
				{
					throw new StatusException(StatusCodes.BadServerUriInvalid);
				}

				// get the endpoint used to access the server.
				EndpointConfiguration configuration = null;
				
				if (context.ChannelContext.EndpointDescription != null)
				{
					// The 'as' cast yields null when UserData is not an EndpointConfiguration. The
					// application-wide certificate and validator are then used.
					configuration = context.ChannelContext.EndpointDescription.UserData as EndpointConfiguration; 
				}

				// select the application certificate used with the endpoint.
				ICertificate instanceCertificate = Application.ApplicationCertificate;

				if (configuration != null)
				{
					instanceCertificate = configuration.Certificate;
				}

				// validate the client certificate.
				ICertificate receivedClientCertificate = null;
				
				// A missing or empty client certificate leaves receivedClientCertificate null.
				// That later suppresses the server signature.
				if (clientCertificate != null && clientCertificate.Length > 0)
				{
					receivedClientCertificate = SecurityUtils.LoadCertificate(clientCertificate);
					// The received bytes may hold a chain. The first certificate becomes the
					// client certificate and the whole chain is passed to validation.
					ICertificate[] chain = SecurityUtils.LoadCertificateChain(clientCertificate);

					// With the None policy the certificate is still loaded and handed to the
					// session, but it is not validated.
					if (context.SecurityPolicyUri != "http://opcfoundation.org/UA/SecurityPolicy#None")
					{
						CertificateValidator validator = Application.CertificateValidator;

						if (configuration != null)
						{
							// The validator follows the same per-endpoint rule as the instance
							// certificate above.
							validator = configuration.CertificateValidator;
						}

						validator.Validate(receivedClientCertificate, chain, clientDescription.ApplicationUri, null);
					}
				}


				// validate the nonce.
				if  (clientNonce != null && !m_sessionLimits.DisableNonceLengthCheck && clientNonce.Length < m_sessionLimits.MinNonceLength)
				{
					throw new StatusException(StatusCodes.BadNonceInvalid);
				}

				// create the session.
				Session session = SessionManager.CreateSession(
					context,
					instanceCertificate,
					sessionName,
					clientNonce,
					clientDescription,
					endpointUrl,
					receivedClientCertificate,
					requestedSessionTimeout,
					maxResponseMessageSize,
					out sessionId,
					out authenticationToken,
					out serverNonce,
					out revisedSessionTimeout);

				lock (m_lock)
				{
					// set the server certificate.
					if (instanceCertificate != null)
					{
						if (context.ChannelContext.EndpointDescription != null)
						{
							// The raw bytes from the endpoint description are preferred. Instance
							// certificate bytes are used only when the channel has no endpoint
							// description.
							serverCertificate = context.ChannelContext.EndpointDescription.ServerCertificate;
						}
						else
						{
							serverCertificate = instanceCertificate.GetRawData();
						}
					}
					
					// return the endpoints supported by the server.
					serverEndpoints = GetEndpointDescriptions(endpointUri, null);

					serverSoftwareCertificates = new SignedSoftwareCertificateCollection();

					// signature is null if none of the endpoints require it.
					serverSignature = null;

					// A signature is produced only when a client certificate and a client nonce
					// were both received. Otherwise the response carries a null signature.
					if (Application.ApplicationCertificate != null && receivedClientCertificate != null && clientNonce != null)
					{
						byte[] dataToSign;
						// By default only the leaf certificate's raw data is concatenated with the
						// nonce. When the setting is enabled, the exact bytes received are signed,
						// including any chain they carry.
						if (!m_settings.DisableUseLeafCertificateOnlyForSignature)
						{
							dataToSign = SecurityUtils.Concat(receivedClientCertificate.GetRawData(), clientNonce);
						}
						else
						{
							dataToSign = SecurityUtils.Concat(clientCertificate, clientNonce);

						}


						// The signature uses the key of the certificate chosen for this endpoint
						// and the channel's security policy.
						serverSignature = SecurityUtils.Sign(instanceCertificate.InternalCertificate, context.SecurityPolicyUri, dataToSign); 
					}
				}
				
				// report session opened.
				SessionOpened(session);
				
				// allow setting the diagnostics configuration nodes to read only state for anonymous user
				session.SetDiagnosticNodesPermissions();

				// return complete response.
				return OnRequestComplete(context);
			}
			catch (Exception e)
			{
				lock (m_diagnostics)
				{
					// Every failure counts as a rejected session. Only errors that IsSecurityError
					// recognises are also counted as security rejections.
					m_diagnostics.ServerDiagnosticsSummary.RejectedSessionCount++;

					if (IsSecurityError(e))
					{
						m_diagnostics.ServerDiagnosticsSummary.SecurityRejectedSessionCount++;
					}
				}

				// The exception becomes an error response and is not rethrown to the stack.
				ResponseHeader responseHeader = OnRequestError(context, e);
				TraceServerModuleInfo.Warning("CREATE SESSION: {0}", responseHeader.ServiceResult.ToString(true));

				return responseHeader;
			}
			finally
			{
                if (TraceServerModuleInfo.IncludeInterfaceCall)
                {
                    TraceServerModuleInfo.InterfaceCall("<= ServerManager.CreateSession");
                }
			}
		}
		
		/// <summary>
		/// <para>
		/// Activates a session with the server.
		/// </para>
		/// </summary>
		/// <remarks>            
		/// When a session is created the SecureChannel is assigned to the session.
		/// <br/><br/>
		/// This method is used to specify the SecureChannel that should be associated with the session and also to associate
		/// a user identity with the session.
		/// <br/><br/>
		/// The server uses the userIdentityToken and the userTokenSignature to verify that the client has access to the user token that it wishes to use.
		/// <br/><br/>
		/// The server also uses the client signature to verify that the client possesses the client certificate.
		/// <br/><br/>
		/// The first time Session is activated the sessionId is bound to the SecureChannel that was used to create the session and it cannot be bound to another SecureChannel until the Session is closed.
		/// <br/><br/>
		/// After binding a Session to a SecureChannel the client must use the same SecureChannel when making Service requests.
		/// <br/><br/>
		/// When reconnecting a Session to a new SecureChannel the client must specify the existing authenticationToken returned from CreateSession and also Server shall verify that the client supplies the same ClientCertficate as it provided when the Session was created (see Part 5 for more information on how a Server verifies the Client Certificates provided)capabilities.
		/// </remarks>
		/// <param name="requestHeader">The request header.
		/// <br/>Type: RequestHeader.</param>
		/// <param name="clientSignature">A signature created with the client private key over the last serverCertificate plus serverNonce.
		/// Part 4 describes the Client's signing algorithm for each SecurityPolicy.
		/// <br/>Type: SignatureData.</param>
		/// <param name="clientSoftwareCertificates">A list of Certificates for SoftwareCertificates held by the Client.
		/// Each SoftwareCertificate contains one or more Profile listed in the ClientProfiles.
		/// Only SoftwareCertificates issued for Profiles required by the Server are included, If the Client does not have software certificates then an empty list is returned.
		/// <br/>Type: SignedSoftwareCertificate[], valueRank=OneDimension.</param>
		/// <param name="localeIds">List of locale ids in priority order for localized content (see Part 3).
		/// <br/>Type: String.</param>
		/// <param name="userIdentityToken">Identity credentials supplied by the Client.
		/// <br/>This additional credential is verified by the Server to authorize the Client to activate a new SecureChannel for an existing Session (see Part 2 for more details).
		/// <br/>Type: ExtensionObject.</param>
		/// <param name="userTokenSignature">If userIdentityToken specifies an Application Instance Certificate, the client shall prove possession of the Certificate by using it to create a digital signature with the clientNonce.
		/// <br/>Type: SignatureData.</param>
		/// <param name="serverNonce">A random number that should never be used in any other request.
		/// <br/>This number shall have a minimum length of 32 bytes. Profiles may increase the required length.
		/// Servers use this value to prove possession of the Application Instance Certificate.
		/// <br/>Type: byte[], minLength: 32.</param>
		/// <param name="results">List of StatusCodes for SoftwareCertificates provided.
		/// </param>
		/// <param name="diagnosticInfos">List of diagnostics information for SoftwareCertificates provided.
		/// </param>
		/// <returns>
		/// The ResponseHeader is returned if successful.
		/// <br/><br/>
		/// The following StatusCodes are returned in addition to the common codes: 
		///  <list type="bullet">
		///  <listheader>
		///  <term>Symbolic Identifier</term>
		///  <description>Description</description>
		///  </listheader>
		///  <item>
		///  <term>Bad_CertificateInvalid</term>
		///  <description>
		///  <para>The user identity token could not be parsed.</para>
		///  </description>
		///  </item>
		/// </list>
		/// </returns>
		public override ResponseHeader ActivateSession(
			RequestHeader requestHeader,
			SignatureData clientSignature,
			SignedSoftwareCertificateCollection clientSoftwareCertificates,
			StringCollection localeIds,
			ExtensionObject userIdentityToken,
			SignatureData userTokenSignature,
			out byte[] serverNonce,
			out StatusCodeCollection results,
			out DiagnosticInfoCollection diagnosticInfos) 
		{
            if (TraceServerModuleInfo.IncludeInterfaceCall)
            {
                TraceServerModuleInfo.InterfaceCall("=> ServerManager.ActivateSession");     
            }

            if (TraceServerModuleInfo.IncludeInterfaceCall)
            {
                if (TraceServerModuleInfo.IncludeInterfaceCall)
                {
                    TraceServerModuleInfo.InterfaceCall("UserIdentityToken={0}", new Variant(userIdentityToken));
                }
            }

			serverNonce = null;
			results = null;
			diagnosticInfos = null;

			// validate the request.
			RequestContext context = ValidateRequest(requestHeader, null, ServiceType.ActivateSession);
			
			try
			{
				List<SoftwareCertificate> softwareCertificates = new List<SoftwareCertificate>();

				if (context.SecurityPolicyUri != "http://opcfoundation.org/UA/SecurityPolicy#None")
				{
					// accept each software certificate.
					results = new StatusCodeCollection();

					// Results get one Good per software certificate, but only on secured channels.
					// With the None policy, results stays null.
					foreach (SignedSoftwareCertificate signedCertificate in clientSoftwareCertificates)
					{
						results.Add(StatusCodes.Good);
					}
				}

				// The list passed on is always the empty one created above. The received software
				// certificates only affect the count of results.
				bool identityChanged = SessionManager.ActivateSession(
					context,
					requestHeader.AuthenticationToken,
					clientSignature,
					softwareCertificates,
					userIdentityToken,
					userTokenSignature,
					localeIds,
					out serverNonce);

				// report to the application.
				SessionActivated(context.Session, identityChanged);

				// return complete response.
				return OnRequestComplete(context);
			}
			catch (Exception e)
			{
				ResponseHeader responseHeader = OnRequestError(context, e);
				TraceServerModuleInfo.Warning("ACTIVATE SESSION: {0}", responseHeader.ServiceResult.ToString(true));

				return responseHeader;
			}
			finally
			{
                if (TraceServerModuleInfo.IncludeInterfaceCall)
                {
                    TraceServerModuleInfo.InterfaceCall("<= ServerManager.ActivateSession");
                }
			}
		}

		/// <summary>
		/// Indicates that a new session has been created.
		/// </summary>
		/// <param name="session">The newly created session.<br/>Type: <see cref="NormeTra.UaServer.Session"/>.</param>
		/// <returns>
		///  <br/>
		///  <para>This event returns no values.</para>
		/// </returns>
        private void SessionOpened(
            Session session)
		{
            try
            {
                uint sessionId;

                lock (m_diagnostics)
                { 
                    m_diagnostics.ServerDiagnosticsSummary.CurrentSessionCount++;
                    m_diagnostics.ServerDiagnosticsSummary.CumulatedSessionCount++;
                    // The id is read inside the same lock that increments the counter, so two
                    // sessions opened together cannot get the same value. For example, the third
                    // session since start gets 1003.
                    sessionId = m_diagnostics.ServerDiagnosticsSummary.CumulatedSessionCount;
                    sessionId += 1000;
                }

                RootNodeManager.SessionOpened(session);
                SubscriptionManager.SessionOpened(session);

                // SessionScopeId is assigned only after both managers were notified. If either
                // throws, the id stays unset, but the counters above have already been
                // incremented.
                session.SessionScopeId = sessionId;
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so CreateSession still reports success after a
                // failed notification.
                TraceStackModuleInfo.Error(e, "Unexpected error raising SessionOpened event.");
            }
        }
        
		/// <summary>
		/// Indicates that a session has been activated.
		/// </summary>
		/// <param name="session">The session that has been activated.<br/>Type: <see cref="NormeTra.UaServer.Session"/>.</param>
		/// <param name="identityChanged">Specifies that the current identity for the session has changed.</param>
		/// <returns>
		///  <br/>
		///  <para>This event returns no values.</para>
		/// </returns>
        private void SessionActivated(
            Session session,
            bool identityChanged)
		{
			try
			{
                // Node managers are told before subscriptions. An exception from the first call
                // skips the second, and the error is only logged.
                RootNodeManager.SessionActivated(session);
                SubscriptionManager.SessionActivated(session, identityChanged);
			}
			catch (Exception e)
			{
				TraceStackModuleInfo.Error(e, "Unexpected error raising SessionActivated event.");
			}
		}
		
		/// <summary>
		/// Indicates that a session has been closed.
		/// </summary>
		/// <param name="session">The session that has been closed.<br/>Type: <see cref="NormeTra.UaServer.Session"/>.</param>
		/// <param name="deleteSubscriptions">Specifies that the subscriptions are to be deleted.</param>
        /// <returns>
        ///  <br/>
        ///  <para>This event returns no values.</para>
        /// </returns>
        private void SessionClosed(
            Session session,
			bool deleteSubscriptions)
		{
			try
			{
                // The order is node managers, then subscriptions, then the session manager. An
                // exception stops the remaining steps, and the session is then not closed in
                // SessionManager.
                RootNodeManager.SessionClosed(session);
                SubscriptionManager.SessionClosed(session, deleteSubscriptions);
                SessionManager.CloseSession(session.Id);
			}
			catch (Exception e)
			{
				TraceStackModuleInfo.Error(e, "Unexpected error raising SessionClosed event.");
			}
		}
		
		/// <summary>
		/// <para>
		/// Closes a session with the server.
		/// </para>
		/// </summary>
		/// <param name="requestHeader">The request header.
		/// <br/>Type: RequestHeader.</param>
		/// <param name="deleteSubscriptions">If TRUE the subscriptions shared by the session are deleted.
		/// If FALSE the server will invoke the Publish call with a StatusCode of Bad_SessionClosed. 
		/// <br/>Type: Boolean.</param>
		/// <returns>
		/// The ResponseHeader is returned if successful.
		/// <br/><br/>
		/// The following StatusCodes are returned in addition to the common codes: 
		/// <list type="bullet">
		///  <listheader>
		///  <term>Symbolic Identifier</term>
		///  <description>Description</description>
		///  </listheader>
		///  <item>
		///  <term>Bad_SessionIdInvalid</term>
		///  <description>
		///   <para>This is never returned for a unactivated session</para>
		///  </description>
		///  </item>
		///  <item>
		///  <term>Bad_SessionClosed</term>
		///  <description>
		///   <para>The session was closed by client.</para>
		///  </description>
		///  </item>
		/// </list>
		/// </returns>
        public override ResponseHeader CloseSession(
            RequestHeader requestHeader,
            bool deleteSubscriptions)
		{
            if (TraceServerModuleInfo.IncludeInterfaceCall)
            {
                TraceServerModuleInfo.InterfaceCall("=> ServerManager.CloseSession"); 
            }

			// validate the request.
			RequestContext context = ValidateRequest(requestHeader, null, ServiceType.CloseSession);
			
			// return complete response.
			try
			{
				CloseSessionAsyncRequestData data = new CloseSessionAsyncRequestData();
				
				data.Context = context;
				// The session is taken from the validated context, so the close applies to the
				// session that the request's authentication token resolves to.
				data.Session = context.Session;
                data.DeleteSubscriptions = deleteSubscriptions;

				// invoke the close session method.
				RunInThreadPool(OnCloseSession, data);

				// return complete response.
				return OnRequestComplete(context);
			}
			catch (Exception e)
			{
				return OnRequestError(context, e);
			}
			finally
			{
                if (TraceServerModuleInfo.IncludeInterfaceCall)
                {
                    TraceServerModuleInfo.InterfaceCall("<= ServerManager.CloseSession");
                }
			}
		}
		
		/// <summary>
		/// Indicates that a session has been expired (timed-out).
		/// </summary>
		/// <param name="session">The session that has been expired (timed-out).<br/>Type: <see cref="NormeTra.UaServer.Session"/>.</param>
        public void SessionExpired(
            Session session)
		{
			CloseSessionAsyncRequestData data = new CloseSessionAsyncRequestData();
			
			// A null context makes OnCloseSession leave SecureChannelContext unset for timeouts.
			data.Context = null;
			data.Session = session;
			data.DeleteSubscriptions = false; // expired session do not delete subs
			
			lock (m_diagnostics)
			{
				// The timeout is counted before the close is queued, so it is recorded even when
				// the close callback is aborted.
				m_diagnostics.ServerDiagnosticsSummary.SessionTimeoutCount++;
			}
		
			RunInThreadPool(OnCloseSession, data);
		}

		/// <summary>
		/// Used as callback of the threadpool to invoke SessionClosed event of the application.
		/// </summary>        
		private void OnCloseSession(object data, StatusCode error)
		{
            if (TraceServerModuleInfo.IncludeInterfaceCall)
            {
                TraceServerModuleInfo.InterfaceCall("=> ServerManager.OnCloseSession");    
            }

			// check if aborted.
			if (error.IsBad())
			{
                if (TraceStackModuleInfo.IncludeProgramFlow)
                {
                    TraceStackModuleInfo.ProgramFlow("ServerManager: OnCloseSession Aborted.");     
                }

				return;
			}
			
			// Session, context and subscription flag were captured when the close was queued. The
			// close works on that snapshot, not on the current request.
			CloseSessionAsyncRequestData closeData = (CloseSessionAsyncRequestData)data;
				
			try
			{
				// update the secure channel context.
				if (closeData.Context != null)
				{
					// Expired sessions carry no context, so the channel context is set only for
					// client-requested closes. Callees can then see the channel the CloseSession
					// request arrived on.
					SecureChannelContext.Current = closeData.Context.ChannelContext;
				}

				lock (m_diagnostics)
				{
					// The count is decremented before SessionClosed. It still drops when
					// SessionClosed fails, because that method logs and swallows its own errors.
					m_diagnostics.ServerDiagnosticsSummary.CurrentSessionCount--;
				}
				
				SessionClosed(closeData.Session, closeData.DeleteSubscriptions);
			}
			catch (Exception e)
			{
				TraceServerModuleInfo.Error(e, "Unexpected error closing session. " + e.Message);
			}
			finally
			{
				// Cleared on every path because thread-pool threads are reused. A stale channel
				// context would otherwise leak into the next work item.
				SecureChannelContext.Current = null;

                if (TraceServerModuleInfo.IncludeInterfaceCall)
                {
				    TraceServerModuleInfo.InterfaceCall("<= ServerManager.OnCloseSession");
                }
			}
		}
		#endregion

        #region View Services	
		/// <summary>
		/// Used by the message worker to process a Browse request.
		/// </summary>
		/// <param name="incoming">The object that encapsulates a browse service request.</param>
        private void BeginBrowse(
            IEndpointIncomingRequest incoming)
		{
			if (TraceServerModuleInfo.IncludeInterfaceCall)
			{
				TraceServerModuleInfo.InterfaceCall("=> ServerManager.BeginBrowse");
			}
			
            try
            {
			    BrowseRequest request = (BrowseRequest)incoming.Request;

                // NodesToBrowse array is empty.
                if (request.NodesToBrowse == null || request.NodesToBrowse.Count == 0)
                {
				    throw new StatusException(StatusCodes.BadNothingToDo);
                }

                // NodesToBrowse array is too large.
                if (request.NodesToBrowse.Count > m_sessionLimits.MaxNodesPerBrowse)
                {
                    throw new StatusException(StatusCodes.BadTooManyOperations);
                }

                if (TraceServerModuleInfo.IncludeInterfaceCall)
                {
                    if (TraceServerModuleInfo.IncludeInterfaceCall)
		            {
				        TraceServerModuleInfo.InterfaceCall("NodesToBrowse.Count={0}", request.NodesToBrowse.Count);
                    }

                    if (TraceServerModuleInfo.IncludeInterfaceCall)
                    {
                        TraceServerModuleInfo.InterfaceCall("NodeIds={0}", new Variant(new List<NodeId>(request.NodesToBrowse.Select(i => i.NodeId).Distinct<NodeId>())));
                    }
                }

			    // validate the request.
			    RequestContext context = ValidateRequest(request.RequestHeader, incoming, ServiceType.Browse);

			    // create result list.
			    BrowseResultCollection results = new BrowseResultCollection(request.NodesToBrowse.Count);
    			
			    // create list of operations.
			    List<BrowseOperationHandle> operations = new List<BrowseOperationHandle>(request.NodesToBrowse.Count);
    			
			    // get the view object to use.
			    ViewHandle view = null;
			    	
			    // An invalid view fails the whole request, while bad nodes below fail only their
			    // own entry.
			    StatusCode result = RootNodeManager.GetViewHandle(context, request.View, out view);

			    if (StatusCode.IsBad(result))
			    {
				    throw new StatusException(result);
			    }

			    // set up shared result information.
                BrowseAsyncRequestData entry = new BrowseAsyncRequestData();
    			
			    entry.Context      = context;
			    entry.Incoming     = incoming;
			    entry.Request      = request;
			    entry.Results      = results;
			    entry.OperationCount = request.NodesToBrowse.Count;
    				
			    // process the operations.
			    bool completed = false;

			    for (int ii = 0; ii < request.NodesToBrowse.Count; ii++)
			    {
				    // check for valid browse direction.
				    if (request.NodesToBrowse[ii].BrowseDirection < BrowseDirection.Forward || request.NodesToBrowse[ii].BrowseDirection > BrowseDirection.Both)
				    {
					    // The lock is on entry because node managers may call OnBrowseComplete on
					    // other threads while this loop is still adding results.
					    lock (entry)
					    {
						    // create a failed result.
						    results.Add(new BrowseResult() { StatusCode = StatusCodes.BadBrowseDirectionInvalid });
					    
						    // add result - decrement op count.
						    completed = entry.OperationComplete() || completed;
					    }

					    continue;
				    }

				    // get the node to browse.
				    BrowseHandle nodeToBrowse = null;
				    
				    result = RootNodeManager.GetBrowseHandle(context, view, request.NodesToBrowse[ii].NodeId, out nodeToBrowse);

				    // check if browse node could not be accessed.
				    if (StatusCode.IsBad(result))
				    {
					    lock (entry)
					    {
						    // create a failed result.
						    results.Add(new BrowseResult() { StatusCode = result });
					    
						    // add result - decrement op count.
						    completed = entry.OperationComplete() || completed;
					    }

					    continue;
				    }
				    
				    // add operation to list.
				    operations.Add(new BrowseOperationHandle(nodeToBrowse, view) { Index = ii });
					    
				    // add a placeholder for the result.
				    results.Add(null);
			    }
			    
			    // check if any valid operations.
			    if (operations.Count > 0)
			    {
				    // dispatch each node to the correct node manager.
				    for (int ii = 0; ii < operations.Count; ii++)
				    {
					    // get the operation.
					    BrowseOperationHandle operation = operations[ii];
					    
					    // create the continuation point for the result.
					    ContinuationPoint continuationPoint = new ContinuationPoint();
    						
					    continuationPoint.NodeManager = operation.NodeManager;
					    continuationPoint.NodeToBrowse = operation.BrowseHandle;
					    // The original request item is kept as the settings, so later continuation
					    // calls use the same direction, filters and mask.
					    continuationPoint.Settings = request.NodesToBrowse[operation.Index];
					    continuationPoint.MaxReferencesPerNode = request.RequestedMaxReferencesPerNode;

					    // dispatch to node the manager
					    result = continuationPoint.NodeManager.BeginBrowse(context, operation, continuationPoint, false, (BrowseCompletedEventHandler)OnBrowseComplete, entry);

					    // check for error.
					    if (StatusCode.IsBad(result))
					    {
						    // A failed dispatch replaces the null placeholder and counts as done.
						    // The node manager will not call back for this operation.
						    lock (entry)
						    {
							    // create a failed result.
							    results[operation.Index] = new BrowseResult() { StatusCode = result };
					    
							    // add result - decrement op count.
							    completed = entry.OperationComplete() || completed;
						    }
					    }
				    }
			    }
				
			    // EndBrowse runs here only when one of the completions recorded in this method
			    // reported the request as complete. Otherwise the last OnBrowseComplete callback
			    // makes that call, so the response is finished by whichever thread records the
			    // final operation.
			    if (completed)
			    {
				    EndBrowse(entry, false);
			    }
            }
            finally
            {
                if (TraceServerModuleInfo.IncludeInterfaceCall)
                {
                    TraceServerModuleInfo.InterfaceCall("<= ServerManager.BeginBrowse");
                }
			}
		}
		
		/// <summary>
		/// Processes the results of a Browse operation.
		/// </summary>
		/// <param name="operationHandle">The operation handle.<br/>Type. <see cref="NormeTra.UaServer.BrowseOperationHandle"/>.</param>
		/// <param name="callbackData">The callback data.<br/>Type: Object.</param>
		/// <param name="browseResult">The browse result.<br/>Type: <see cref="NormeTra.UaBase.BrowseResult"/>.</param>
		/// <param name="continuationPoint">The continuation point.<br/>Type: <see cref="NormeTra.UaServer.ContinuationPoint"/>.</param>
		/// <param name="doNotBlockThread">if set to <c>true</c> the thread is not blocked.<br/>Type: Boolean.</param>
        private void OnBrowseComplete(
            BrowseOperationHandle operationHandle,
            object callbackData,
            BrowseResult browseResult,
            ContinuationPoint continuationPoint,
            bool doNotBlockThread)
        {
			if (TraceServerModuleInfo.IncludeProgramFlow)
			{
				TraceServerModuleInfo.ProgramFlow("=> ServerManager.OnBrowseComplete");
			}
			
			try
			{
                // The 'as' cast yields null for other callback data. The first access then throws,
                // and the catch below only logs it.
                BrowseAsyncRequestData entry = callbackData as BrowseAsyncRequestData;
    			
				bool completed = false;

				lock (entry)
				{
					// The Index recorded when the operation was queued places the result over its
					// placeholder. The order in which node managers finish does not affect the
					// response order.
					entry.Results[operationHandle.Index] = browseResult;
						
					// apply the result mask to each reference.
					for (int ii = 0; ii < browseResult.References.Count; ii++)
					{
						// The request's result mask is applied to each returned reference in place
						// before the result is kept.
						entry.Request.NodesToBrowse[operationHandle.Index].ApplyResultMask(browseResult.References[ii]);
					}

					// check for a continuation point.
					if (continuationPoint != null)
					{
						// The limit is counted on entry, so it applies per Browse request. For
						// example, with MaxBrowseContinuationPoints of 10, the eleventh operation
						// in one request that needs a continuation point gets
						// BadNoContinuationPoints instead.
						if (entry.ContinuationPointCount < m_sessionLimits.MaxBrowseContinuationPoints)
						{
							entry.ContinuationPointCount++;

							// update continuation point in session context.
							entry.Context.Session.SaveContinuationPoint(continuationPoint);
						}
						else
						{
							// no free continuation points to browse the complete result.
							entry.Results[operationHandle.Index] = new BrowseResult() { StatusCode = StatusCodes.BadNoContinuationPoints };
							// This continuation point is not saved in the session, so it is
							// disposed here.
							continuationPoint.Dispose();
						}
					}
					
					// browse operation is complete.
					completed = entry.OperationComplete() || completed;
				}

				if (completed)
				{
					// EndBrowse is called outside the lock, so other callbacks can still record
					// their results while the response is finished.
					EndBrowse(entry, doNotBlockThread);
				}
			}
			catch (Exception e)
			{
				// Errors are logged, not rethrown, because this runs as a node manager callback.
				TraceServerModuleInfo.Error(e, "Unexpected error processing OnBrowseComplete.");
			}
			finally
			{
				if (TraceServerModuleInfo.IncludeProgramFlow)
				{
					TraceServerModuleInfo.ProgramFlow("<= ServerManager.OnBrowseComplete");
				}
			}
		}
        #endregion
    }
}
