/*
 * Manages server state changes, including timed shutdown and restart, and implements the
 * configuration methods that replace the server certificate, create signing requests and read or
 * rewrite trust lists. RequestServerStateChange writes the shutdown status into m_serverObject and
 * starts two timers: OnShutdownComplete stops the server and may restart it, while
 * OnSecondsTillShutDownUpdate counts the published seconds down; every status write locks
 * m_serverObject. CreateSigningRequest and UpdateCertificate must be called in that order when a
 * new key is generated, because the key created by the first is held in m_newCertificate and
 * consumed by the second. UpdateCertificate then reports applyChangesRequired, and ApplyChanges
 * queues the restart that puts the change into effect. Certificate groups come from
 * m_certificateGroups, which is read under m_lock.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using NormeTra.UaBase;
using NormeTra.UaServer;
using NormeTra.UaServer.Model;
using ObjectIds = NormeTra.UaBase.ObjectIds;

#endregion

namespace NormeTra.UaServer
{
    /// <summary>
    /// The default session object registered with the server base class.
    /// </summary>
    public partial class ServerManager : SessionServerBase, IServerMethods, IServerConfigurationMethods, ITraceObjectMethods
    {
        #region Protected Members
        /// <summary>
        /// Requests a change in the server state.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="model">The model.</param>
        /// <param name="state">The state.</param>
        /// <param name="estimatedReturnTime">The estimated return time.</param>
        /// <param name="secondsTillShutdown">The seconds till shutdown.</param>
        /// <param name="reason">The reason.</param>
        /// <param name="restart">if set to <c>true</c> [restart].</param>
        /// <returns></returns>
        public StatusCode RequestServerStateChange(
            RequestContext context,
            ServerModel model,
            ServerState state,
            DateTime estimatedReturnTime,
            uint secondsTillShutdown,
            LocalizedText reason,
            bool restart)
        {
            // check for valid state.
            if (state < ServerState.Running || state > ServerState.CommunicationFault)
            {
                // The check is numeric on the enum value, so anything below Running or above
                // CommunicationFault fails here, before the caller's rights are even checked.
                return StatusCodes.BadInvalidArgument;
            }

            // check for special client access.
            if (!context.IsDefaultServerContext)
            {
                // The default server context is exempt; any other caller needs a user identity
                // that is an administrator, and a null identity is denied.
                if (context.UserIdentity == null || !context.UserIdentity.IsAdministrator)
                {
                    return StatusCodes.BadUserAccessDenied;
                }
            }

            // do shutdown.

            if (state == ServerState.Running)
            {
                // Running has no return time, so MinValue is stored; the same value travels in the
                // shutdown timer data when a restart back to Running is requested.
                estimatedReturnTime = DateTime.MinValue;
            }

            // Only a restart or a Shutdown takes the timed path; every other accepted state, with
            // restart false, goes straight to ChangeServerState below. A restart with state
            // Running first publishes Shutdown and only returns to Running after the restart
            // completes.
            if (restart || state == ServerState.Shutdown)
            {
                // Set now so the flag is visible for the whole countdown; OnShutdownComplete sets
                // it again from the timer data and clears it at the end.
                IsRestartInProgress = restart;

                // All shutdown fields are written under one lock so a reader of m_serverObject
                // never sees a Shutdown state with an old countdown or reason; ServiceLevel drops
                // to 0 at once.
                lock (m_serverObject)
                {
                    m_serverObject.EstimatedReturnTime = estimatedReturnTime;
                    m_serverObject.ServiceLevel = 0;
                    m_serverObject.ServerStatus.State = ServerState.Shutdown;
                    m_serverObject.ServerStatus.SecondsTillShutdown = secondsTillShutdown;
                    m_serverObject.ServerStatus.ShutdownReason = reason;
                }

                // Disposing any pending shutdown timer means a second request replaces the first
                // countdown rather than running two stops.
                if (m_shutdownTimer != null)
                {
                    m_shutdownTimer.Dispose();
                    m_shutdownTimer = null;
                }

                // The countdown timer is disposed under the same lock that
                // OnSecondsTillShutDownUpdate holds when it disposes and nulls the same field, so
                // the two cannot both act on it.
                lock (m_serverObject)
                {
                    if (m_secondsTillShutDownTimer != null)
                    {
                        m_secondsTillShutDownTimer.Dispose();
                        m_secondsTillShutDownTimer = null;
                    }
                }

                // One-shot timer: due time is secondsTillShutdown in milliseconds and the period
                // is Infinite, so 5 seconds fires once after 5000 ms and 0 fires at once. The data
                // object carries restart, state and return time to the callback, which runs on a
                // timer thread.
                m_shutdownTimer = new Timer(
                    OnShutdownComplete,
                    new RequestServerStateChangeData { Restart = restart, State = state, EstimatedReturnTime = estimatedReturnTime },
                    (long)(secondsTillShutdown * 1000),
                    Timeout.Infinite);

                // With zero seconds there is no countdown timer, and the published
                // SecondsTillShutdown simply stays 0.
                if (secondsTillShutdown > 0)
                {
                    // First tick after one second, then every second, each tick lowering the
                    // published SecondsTillShutdown by one.
                    m_secondsTillShutDownTimer = new Timer(OnSecondsTillShutDownUpdate, null, 1000, 1000);
                }

                // Good is returned before the server has stopped; the stop happens later on the
                // timer thread.
                return StatusCodes.Good;
            }

            // change state.
            ChangeServerState(state, estimatedReturnTime);

            // all done.
            return StatusCodes.Good;
        }

        /// <summary>
        /// Called when the server has completed its shutdown.
        /// </summary>
        /// <param name="state">The state.</param>
        private void OnShutdownComplete(object state)
        {
            try
            {
                // The state object is always the RequestServerStateChangeData built by
                // RequestServerStateChange.
                var data = (RequestServerStateChangeData)state;

                IsRestartInProgress = data.Restart;

                // Stop always runs; only a restart then starts the server again with the same
                // Application object.
                Stop();

                if (data.Restart)
                {
                    Start(Application);

                    // After a restart, any requested state other than Shutdown is applied. For
                    // example, restart with Running gives ServiceLevel 255 and a return time of
                    // MinValue. With Shutdown, the state that Start leaves is kept.
                    if (ServerState.Shutdown != data.State)
                    {
                        ChangeServerState(data.State, data.EstimatedReturnTime);
                    }
                }

                // If Stop or Start throws, this line is skipped and the error only reaches the log
                // below.
                IsRestartInProgress = false;
            }
            catch (Exception e)
            {
                // Catching here keeps the exception off the timer thread, where an unhandled one
                // would end the process.
                TraceBase<TraceServerModuleInfo>.Error(e, "Unexpected error stopping server.");
            }
        }

        /// <summary>
        /// Called when the seconds till shutdown timer updates.
        /// </summary>
        /// <param name="state">The state.</param>
        private void OnSecondsTillShutDownUpdate(object state)
        {
            lock (m_serverObject)
            {
                // Ticks lower the value only while it is above zero, for example 3, 2, 1, 0.
                if (m_serverObject.ServerStatus.SecondsTillShutdown > 0)
                {
                    m_serverObject.ServerStatus.SecondsTillShutdown--;
                }

                // A value of 0 also stops the timer when ChangeServerState has reset the
                // countdown, so a cancelled shutdown does not leave the timer ticking.
                if (m_serverObject.ServerStatus.SecondsTillShutdown == 0)
                {
                    if (m_secondsTillShutDownTimer != null)
                    {
                        m_secondsTillShutDownTimer.Dispose();
                        m_secondsTillShutDownTimer = null;
                    }
                }
            }
        }

        /// <summary>
        /// Assigns a new status to the server.
        /// </summary>
        /// <param name="state">The new state.</param>
        /// <param name="estimatedReturnTime">The estimated return time.</param>
        protected virtual StatusCode ChangeServerState(ServerState state, DateTime estimatedReturnTime)
        {
            // assign new state.
            lock (m_serverObject)
            {
                // Fault-like states publish ServiceLevel 0 and Test or Running publish 255; any
                // state not listed, such as Shutdown, leaves ServiceLevel as it was.
                switch (state)
                {
                    case ServerState.CommunicationFault:
                    case ServerState.Failed:
                    case ServerState.NoConfiguration:
                    case ServerState.Suspended:
                    {
                        m_serverObject.ServiceLevel = 0;
                        break;
                    }

                    case ServerState.Test:
                    case ServerState.Running:
                    {
                        m_serverObject.ServiceLevel = 255;
                        break;
                    }
                }

                // Applying a state always clears the countdown and the shutdown reason, which
                // removes what a pending shutdown published.
                m_serverObject.EstimatedReturnTime = estimatedReturnTime;
                m_serverObject.ServerStatus.State = state;
                m_serverObject.ServerStatus.SecondsTillShutdown = 0;
                m_serverObject.ServerStatus.ShutdownReason = LocalizedText.Null;
            }

            // all done.
            return StatusCodes.Good;
        }
        #endregion

        #region ServerManager Methods
        /// <summary>
        /// Resends the data for all monitored items in a subscription.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="model">The model.</param>
        /// <param name="subscriptionId">The subscription id.</param>
        /// <returns></returns>
        public StatusCode ResendData(RequestContext context, ServerModel model, UInt32 subscriptionId)
        {
            // The result of SubscriptionManager.ResendData is not inspected; this method returns
            // Good unless that call throws.
            SubscriptionManager.ResendData(context, subscriptionId);
            return StatusCodes.Good;
        }

        /// <summary>
        /// Sets the subscription durable.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="model">The model.</param>
        /// <param name="subscriptionId">The subscription id.</param>
        /// <param name="lifetimeInHours">The lifetime in hours.</param>
        /// <param name="revisedLifetimeInHours">The revised lifetime in hours.</param>
        /// <returns></returns>
        public StatusCode SetSubscriptionDurable(RequestContext context, ServerModel model, UInt32 subscriptionId, UInt32 lifetimeInHours, out UInt32 revisedLifetimeInHours)
        {
            revisedLifetimeInHours = 0;
            return StatusCodes.BadNotImplemented;
        }
        #endregion

        #region IServerConfigurationMethods Members
        /// <summary>
        /// Applies any changes to the configuration that require the server to stop/restart
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="model">The model.</param>
        /// <returns></returns>
        public virtual StatusCode ApplyChanges(
            RequestContext context,
            ServerConfigurationModel model)
        {
            // Only callers that pass HasAdminAccess may trigger a restart.
            if (!HasAdminAccess(context))
            {
                return StatusCodes.BadUserAccessDenied;
            }

            // The restart is queued on the thread pool, so the client gets Good before the server
            // goes down.
            ThreadPool.Queue(null, OnRestart);

            return StatusCodes.Good;
        }

        /// <summary>
        /// Called when the server needs to restart itself.
        /// </summary>
        /// <param name="state">The state.</param>
        /// <param name="error">The error.</param>
        private void OnRestart(object state, StatusCode error)
        {
            try
            {
                // This runs as a thread-pool callback with no caller to receive errors, so
                // failures are logged instead of rethrown.
                Stop(
                    5,
                    "Server restarted by client.",
                    true);
            }
            catch (Exception e)
            {
                TraceBase<TraceServerModuleInfo>.Error(e, "Unexpected error restarting server.");
            }
        }

        /// <summary>
        /// Replaces the private key and certificate.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="model">The model.</param>
        /// <param name="certificateGroupId">The certificate group id.</param>
        /// <param name="certificateTypeId">The certificate type id.</param>
        /// <param name="certificate">The certificate.</param>
        /// <param name="issuerCertificates">The issuer certificates.</param>
        /// <param name="privateKeyFormat">The private key format.</param>
        /// <param name="privateKey">The private key.</param>
        /// <param name="applyChangesRequired">True if the ApplyChanges method needs to be called.</param>
        /// <returns></returns>
        public virtual StatusCode UpdateCertificate(
            RequestContext context,
            ServerConfigurationModel model,
            NodeId certificateGroupId,
            NodeId certificateTypeId,
            byte[] certificate,
            byte[][] issuerCertificates,
            string privateKeyFormat,
            byte[] privateKey,
            out bool applyChangesRequired)
        {
            // Stays false on every early return; it is set to true only after the certificate is
            // stored and the configuration saved.
            applyChangesRequired = false;

            try
            {
                // check for special client access.
                if (!context.IsDefaultServerContext)
                {
                    // Same rule as in RequestServerStateChange: the default server context is
                    // exempt, and others need an administrator identity.
                    if (context.UserIdentity == null || (context.UserIdentity != null && !context.UserIdentity.IsAdministrator))
                    {
                        return StatusCodes.BadUserAccessDenied;
                    }
                }

                if (NodeId.IsNull(certificateGroupId))
                {
                    // A null group id selects the default application group.
                    certificateGroupId = ObjectIds.ServerConfiguration_CertificateGroups_DefaultApplicationGroup;
                }

                // find the certificate group that contains the certificate type.
                CertificateGroupModel group = null;
                CertificateGroup.CertificateType certificateType = null;
                // Resolves the group and the configured certificate type entry; a bad result is
                // returned unchanged and nothing has been modified yet.
                StatusCode result = GetCertificateGroup(certificateGroupId, certificateTypeId, out group, out certificateType);

                if (result.IsBad())
                {
                    return result;
                }

                // find existing certificate.
                ICertificate originalCertificate = null;
                // The current certificate is looked up by the stored thumbprint only; with no
                // thumbprint configured, originalCertificate stays null.
                using (ICertificateStore store = SecurityUtils.CreateStore(certificateType.StorePath))
                {
                    if (certificateType.Thumbprint != null)
                    {
                        originalCertificate = store.Find(certificateType.Thumbprint, true);
                    }
                }

                // load new certificate.
                ICertificate newCertificate = null;

                // A non-empty private key means the caller supplies certificate and key together;
                // otherwise only the certificate is given and its key must come from the server.
                if (privateKey != null && privateKey.Length > 0)
                {
                    // The format string is compared exactly and case-sensitively; any value but
                    // "PFX" is rejected before anything is stored.
                    if (privateKeyFormat != "PFX")
                    {
                        return new StatusCode(StatusCodes.BadInvalidArgument, "The private key must be in PFX format.");
                    }

                    newCertificate = new Certificate(privateKey, String.Empty);
                }
                else
                {
                    newCertificate = SecurityUtils.LoadCertificate(certificate);
                    // The new certificate reuses the original private key only if the public keys
                    // match. Otherwise its key must be the one generated by the last
                    // CreateSigningRequest call. When no original certificate was found, only
                    // the generated key is checked.
                    var keyManager = originalCertificate;
                    // Public keys are compared by their string form, so a renewed certificate over
                    // the same key pair matches the original and takes its key.
                    if (keyManager == null || newCertificate.InternalCertificate.GetPublicKeyString() !=  originalCertificate.InternalCertificate.GetPublicKeyString() )
                    {
                        keyManager = null;
                        if (m_newCertificate != null && newCertificate.InternalCertificate.GetPublicKeyString() == m_newCertificate.InternalCertificate.GetPublicKeyString())
                        {
                            keyManager = m_newCertificate;
                            // The generated key is consumed here, so one CreateSigningRequest can
                            // back at most one successful update.
                            m_newCertificate = null;
                        }
                    }

                    // No matching key means BadInvalidState; the stores have not been touched at
                    // this point.
                    if (keyManager == null)
                    {
                        return new StatusCode(StatusCodes.BadInvalidState, "Cannot find private key matching the new certificate.");
                    }

                    // CertificateFactory.Replace receives the loaded certificate together with the
                    // certificate whose public key matched.
                    newCertificate = CertificateFactory.Replace(newCertificate, keyManager);
                }

                // replace original certificate.
                using (ICertificateStore store = SecurityUtils.CreateStore(certificateType.StorePath))
                {
                    // The old entry is removed by the thumbprint recorded on the type entry, then
                    // the type entry is pointed at the new thumbprint so later lookups find the
                    // new certificate.
                    if (certificateType.Thumbprint != null)
                    {
                        store.Remove(certificateType.Thumbprint);
                    }

                    store.Add(newCertificate, true, true);

                    certificateType.Thumbprint = newCertificate.Thumbprint;
                }

                // add issuer certificates.
                if (issuerCertificates != null && issuerCertificates.Length > 0)
                {
                    // Each issuer goes into the group's issuers store only when the trusted store
                    // does not already hold it. A parse failure here is caught below, but by then
                    // the server certificate has already been replaced in its store.
                    foreach (byte[] rawIssuerCertificate in issuerCertificates)
                    {
                        Certificate issuer = new Certificate(rawIssuerCertificate);

                        using (ICertificateStore trusted = SecurityUtils.CreateStore(group.Group.TrustedStoreLocation))
                        {
                            if (trusted.Find(issuer.Thumbprint) == null)
                            {
                                using (ICertificateStore issuers = SecurityUtils.CreateStore(group.Group.IssuersStoreLocation))
                                {
                                    issuers.Add(issuer, true, false);
                                }
                            }
                        }
                    }
                }

                // change the certificate used by the server.
                Application.ChangeCertificate(originalCertificate, newCertificate);
                // The certificate swap and the saved configuration are in place before
                // applyChangesRequired tells the caller that ApplyChanges is needed.
                Application.SaveConfiguration(true);

                applyChangesRequired = true;
            }
            catch (Exception e)
            {
                // Any exception becomes the returned status; store changes made before it are not
                // rolled back.
                return new StatusCode(e);
            }

            // all done.
            return StatusCodes.Good;
        }

        /// <summary>
        /// Returns an error if the certificate group/type are not supported by the server.
        /// </summary>
        private StatusCode GetCertificateGroup(
            NodeId certificateGroupId,
            NodeId certificateTypeId,
            out CertificateGroupModel group,
            out CertificateGroup.CertificateType certificateType)
        {
            // certificateType stays null on every failure path; group is null only when the group
            // id is unknown.
            certificateType = null;

            // m_certificateGroups is shared state, so lookup and type matching run under m_lock.
            lock (m_lock)
            {
                // find the certificate group.
                if (!m_certificateGroups.TryGetValue(certificateGroupId, out group))
                {
                    // Only groups registered in m_certificateGroups are accepted, keyed by the
                    // exact group NodeId.
                    return new StatusCode(StatusCodes.BadInvalidArgument, "The CertificateGroup is not supported by the Server.");
                }

                // use the first certificate type for default.
                if (NodeId.IsNull(certificateTypeId) && group.CertificateTypes != null && group.CertificateTypes.Length > 0)
                {
                    // A null type id falls back to the group's first allowed type, so callers may
                    // leave it unset.
                    certificateTypeId = group.CertificateTypes[0];
                }

                // find the matching certificate type.
                for (int ii = 0; ii < group.CertificateTypes.Length; ii++)
                {
                    // check for subtypes that are allowed.
                    if (TypeManager.IsTypeOf(certificateTypeId, group.CertificateTypes[ii]))
                    {
                        // group.CertificateTypes holds the allowed type ids and
                        // group.Group.CertificateTypes holds the matching settings, and the same
                        // index is used in both. The test IsTypeOf(requested, allowed) accepts a
                        // subtype of an allowed type.
                        certificateType = group.Group.CertificateTypes[ii];
                        break;
                    }
                }

                // check for well known certificate id that are not instances of the expected types.
                if (certificateType == null)
                {
                    // The two base types are not subtypes of a concrete allowed type, so the check
                    // runs the other way: if the group's first type derives from the requested
                    // base type, that first entry is used.
                    if (certificateTypeId == ObjectTypeIds.ApplicationCertificateType || certificateTypeId == ObjectTypeIds.HttpsCertificateType)
                    {
                        if (TypeManager.IsTypeOf(group.CertificateTypes[0], certificateTypeId))
                        {
                            certificateType = group.Group.CertificateTypes[0];
                        }
                    }
                }

                // not a matching certificate type.
                if (certificateType == null)
                {
                    // Reached when neither the subtype match nor the base-type fallback found an
                    // entry.
                    return new StatusCode(StatusCodes.BadInvalidArgument, "The Id is not allowed by the CertificateGroup.");
                }
            }

            return StatusCodes.Good;
        }

        /// <summary>
        /// Creates a signing request.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="model">The model.</param>
        /// <param name="certificateGroupId">The certificate group id.</param>
        /// <param name="certificateTypeId">The certificate type id.</param>
        /// <param name="subjectName">The subject name.</param>
        /// <param name="regeneratePrivateKey">if set to <c>true</c> [regenerate private key].</param>
        /// <param name="nonce">The nonce.</param>
        /// <param name="certificateRequest">The resulting certificate request.</param>
        /// <returns></returns>
        public virtual StatusCode CreateSigningRequest(
            RequestContext context,
            ServerConfigurationModel model,
            NodeId certificateGroupId,
            NodeId certificateTypeId,
            string subjectName,
            bool regeneratePrivateKey,
            byte[] nonce,
            out byte[] certificateRequest)
        {
            // Stays null on every failure path, including denied access and exceptions.
            certificateRequest = null;

            try
            {
                // check for special client access.
                if (!HasAdminAccess(context))
                {
                    // Rights are checked inside the try, so a failure in HasAdminAccess is also
                    // turned into a status code.
                    return StatusCodes.BadUserAccessDenied;
                }

                if (NodeId.IsNull(certificateGroupId))
                {
                    certificateGroupId = ObjectIds.ServerConfiguration_CertificateGroups_DefaultApplicationGroup;
                }

                // find the certificate group that contains the certificate type.
                CertificateGroupModel group = null;
                CertificateGroup.CertificateType certificateType = null;
                StatusCode result = GetCertificateGroup(certificateGroupId, certificateTypeId, out group, out certificateType);

                if (result.IsBad())
                {
                    return result;
                }

                // Any key left by an earlier request is dropped, so only the latest request's key
                // can match in UpdateCertificate. When no new key is generated below, it stays
                // null and UpdateCertificate must match the original certificate's key instead.
                m_newCertificate = null;

                // find existing certificate and keys.
                ICertificate originalCertificate = null;

                using (ICertificateStore store = SecurityUtils.CreateStore(certificateType.StorePath))
                {
                    // The existing certificate is found by the configured subject name and
                    // thumbprint; if none is found, a new key pair is always generated.
                    originalCertificate = store.Find(certificateType.SubjectName, certificateType.Thumbprint, true);

                    // regenerate the keys and create a new self-signed certificate if requested.
                    if (originalCertificate == null || regeneratePrivateKey)
                    {
                        // fill in subject name values from original certificate if not specified.
                        if (String.IsNullOrEmpty(subjectName))
                        {
                            // Subject name order: the caller's value, then the configured subject
                            // name, then the original certificate's subject.
                            subjectName = certificateType.SubjectName;

                            if (String.IsNullOrEmpty(subjectName) && originalCertificate != null)
                            {
                                subjectName = originalCertificate.SubjectName;
                            }
                        }

                        // Key size and hash size are derived from the type entry's configured
                        // algorithms; the generated certificate is valid for one month.
                        CreateCertificateSettings settings = new CreateCertificateSettings()
                        {
                            ApplicationUri = Application.ApplicationUri,
                            SubjectName = subjectName,
                            DomainNames = certificateType.Domains,
                            KeySize = SecurityUtils.GetPublicKeySize(certificateType.PublicKeyAlgorithm),
                            HashSizeInBits = SecurityUtils.GetHashSize(certificateType.HashAlgorithm),
                            LifetimeInMonths = 1
                        };

                        // store in the default location to ensure the key files don't collide with the persisted keys.
                        string directory = FilePathUtils.GetAbsoluteDirectoryPath(group.Group.TrustedStoreLocation, new FilePathSettings { SuppressExceptions = true });
                        // The new certificate is created under the trusted store's absolute
                        // directory plus "\\temporary" and becomes both m_newCertificate and the
                        // certificate the request is built from. Its copy in that store is then
                        // removed by thumbprint, so the key survives only in memory until
                        // UpdateCertificate consumes it.
                        m_newCertificate = originalCertificate = CertificateFactory.Create(directory + "\\temporary", settings);

                        // create the store in the default location to ensure the key files don't collide with the persisted keys.
                        using (ICertificateStore storeTemp = SecurityUtils.CreateStore(m_newCertificate.StorePath))
                        {
                            // remove any existing copies.
                            storeTemp.Remove(m_newCertificate.Thumbprint);
                        }
                    }
                }

                // create the key pair with the certificate matching the server certificates.
                CertificateKeyPair keyPair = new CertificateKeyPair()
                {
                    Certificate = originalCertificate,
                    PrivateKey = originalCertificate.InternalCertificate.Export(X509ContentType.Pfx),
                    PrivateKeyFormat = "PFX"
                };

                // create request.
                CreateRequestSettings requestSettings = new CreateRequestSettings()
                {
                    ApplicationUri = originalCertificate.ApplicationUri,
                    DomainNames = new List<string>(originalCertificate.DomainNames),
                    HashSizeInBits = SecurityUtils.GetHashSize(certificateType.HashAlgorithm),
                    LifetimeInMonths = 1
                };

                // The request is signed with the key pair built from a PFX export of
                // originalCertificate and uses that certificate's ApplicationUri and domain names.
                // An export that fails is caught below and becomes the returned status.
                certificateRequest = CertificateFactory.CreateRequest(keyPair, requestSettings);
            }
            catch (Exception e)
            {
                // A key generated before the exception stays in m_newCertificate and can still be
                // matched by a later UpdateCertificate.
                return new StatusCode(e);
            }

            // all done.
            return StatusCodes.Good;
        }

        /// <summary>
        /// Gets all certificate that are rejected due to validation failures.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="model">The model.</param>
        /// <param name="certificates">The certificates.</param>
        /// <returns></returns>
        public virtual StatusCode GetRejectedList(
            RequestContext context,
            ServerConfigurationModel model,
            out byte[][] certificates)
        {
            // certificates stays null only when access is denied; every other path returns an
            // array, possibly empty.
            certificates = null;

            // check for special client access.
            if (!HasAdminAccess(context))
            {
                return StatusCodes.BadUserAccessDenied;
            }

            // read trust list from local store.
            List<byte[]> rawCertificates = new List<byte[]>();

            // A missing rejected store yields an empty array with Good, not an error.
            if (Application.RejectedStore != null)
            {
                foreach (ICertificate certificate in Application.RejectedStore)
                {
                    // Each entry is the certificate's raw encoded bytes, in the store's
                    // enumeration order.
                    rawCertificates.Add(certificate.GetRawData());
                }
            }

            certificates = rawCertificates.ToArray();

            // all done.
            return StatusCodes.Good;
        }

        /// <summary>
        /// Called when Write is called on the TrustList property.
        /// </summary>
        protected virtual void OnTrustListWrite(object sender, WriteTrustListEventArgs e)
        {
            // Missing arguments are thrown as ArgumentNullException rather than returned as a
            // status.
            if (e == null || e.TrustList == null)
            {
                throw new ArgumentNullException("e");
            }

            // check for special client access.
            if (!HasAdminAccess(e.Context))
            {
                // Access is checked before any parsing, so a denied write leaves the stores
                // untouched.
                e.StatusCode = StatusCodes.BadUserAccessDenied;
                return;
            }

            // find the certificate group associated with the trust list model.
            CertificateGroupModel group = (CertificateGroupModel)((TrustListModel)sender).UserData;

            // parse the lists provided by the caller.
            List<ICertificate> addedTrustedCertificates = new List<ICertificate>();
            // All four lists are parsed into these buffers before any store is changed, so a
            // decode error in any list returns before anything is modified.
            List<X509CRL> addedTrustedCrls = new List<X509CRL>();
            List<ICertificate> addedIssuerCertificates = new List<ICertificate>();
            List<X509CRL> addedIssuerCrls = new List<X509CRL>();

            // parse trusted certificates.
            if ((e.TrustList.SpecifiedLists & (uint)TrustListMasks.TrustedCertificates) != 0)
            {
                // A list is parsed, and later replaced, only when its bit is set in
                // SpecifiedLists; data sent with a clear bit is ignored.
                if (e.TrustList.TrustedCertificates != null)
                {
                    for (int ii = 0; ii < e.TrustList.TrustedCertificates.Count; ii++)
                    {
                        try
                        {
                            ICertificate certificate = SecurityUtils.LoadCertificate(e.TrustList.TrustedCertificates[ii]);

                            // Certificates that load but have an empty thumbprint are dropped
                            // without an error.
                            if (!String.IsNullOrEmpty(certificate.Thumbprint))
                            {
                                addedTrustedCertificates.Add(certificate);
                            }

                            continue;
                        }
                        catch (Exception ex)
                        {
                            // The first bad entry aborts the whole write with its index in the
                            // message, for example TrustedCertificates[2], and no store has been
                            // changed yet.
                            e.StatusCode = new StatusCode(StatusCodes.BadDecodingError, "Could not parse X509 certificate (TrustedCertificates[{0}]). {1}", ii, ex.Message);
                            return;
                        }
                    }
                }
            }

            // parse trusted CRLs.
            if ((e.TrustList.SpecifiedLists & (uint)TrustListMasks.TrustedCrls) != 0)
            {
                if (e.TrustList.TrustedCrls != null)
                {
                    for (int ii = 0; ii < e.TrustList.TrustedCrls.Count; ii++)
                    {
                        try
                        {
                            X509CRL crl = new X509CRL(e.TrustList.TrustedCrls[ii]);

                            // CRLs whose issuer is empty are dropped without an error.
                            if (!String.IsNullOrEmpty(crl.Issuer))
                            {
                                addedTrustedCrls.Add(crl);
                            }

                            continue;
                        }
                        catch (Exception ex)
                        {
                            e.StatusCode = new StatusCode(StatusCodes.BadDecodingError, "Could not parse X509 CRL (TrustedCrls[{0}]). {1}", ii, ex.Message);
                            return;
                        }
                    }
                }
            }

            // parse issuer certificates.
            if ((e.TrustList.SpecifiedLists & (uint)TrustListMasks.IssuerCertificates) != 0)
            {
                if (e.TrustList.IssuerCertificates != null)
                {
                    // check whether a seperate issuer store exists.
                    if (Application.IssuerStore == null || String.Compare(Application.IssuerStore.StorePath, Application.TrustedStore.StorePath, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        // The check uses the application's issuer and trusted stores, not the
                        // group's locations; it fails when the issuer store is missing or shares
                        // the trusted store's path, compared case-insensitively.
                        e.StatusCode = new StatusCode(StatusCodes.BadDecodingError, "The application does not have a seperate issuer store defined.");
                        return;
                    }

                    // Parsing works as for trusted certificates: empty thumbprints are skipped and
                    // the first failure aborts.
                    for (int ii = 0; ii < e.TrustList.IssuerCertificates.Count; ii++)
                    {
                        try
                        {
                            ICertificate certificate = SecurityUtils.LoadCertificate(e.TrustList.IssuerCertificates[ii]);

                            if (!String.IsNullOrEmpty(certificate.Thumbprint))
                            {
                                addedIssuerCertificates.Add(certificate);
                            }

                            continue;
                        }
                        catch (Exception ex)
                        {
                            e.StatusCode = new StatusCode(StatusCodes.BadDecodingError, "Could not parse X509 certificate (IssuerCertificates[{0}]). {1}", ii, ex.Message);
                            return;
                        }
                    }
                }
            }

            // parse issuer CRLs.
            if ((e.TrustList.SpecifiedLists & (uint)TrustListMasks.IssuerCrls) != 0)
            {
                if (e.TrustList.IssuerCrls != null)
                {
                    // check whether a seperate issuer store exists.
                    if (Application.IssuerStore == null || String.Compare(Application.IssuerStore.StorePath, Application.TrustedStore.StorePath, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        // Same store condition as for issuer certificates, checked separately so a
                        // write of issuer CRLs alone is also refused.
                        e.StatusCode = new StatusCode(StatusCodes.BadDecodingError, "The application does not have a seperate issuer store defined.");
                        return;
                    }

                    for (int ii = 0; ii < e.TrustList.IssuerCrls.Count; ii++)
                    {
                        try
                        {
                            X509CRL crl = new X509CRL(e.TrustList.IssuerCrls[ii]);

                            // Same rule as for trusted CRLs: CRLs with an empty issuer are
                            // skipped.
                            if (!String.IsNullOrEmpty(crl.Issuer))
                            {
                                addedIssuerCrls.Add(crl);
                            }

                            continue;
                        }
                        catch (Exception ex)
                        {
                            // As with the other lists, the failing index is reported and the
                            // stores stay as they were.
                            e.StatusCode = new StatusCode(StatusCodes.BadDecodingError, "Could not parse X509 CRL (IssuerCrls[{0}]). {1}", ii, ex.Message);
                            return;
                        }
                    }
                }
            }

            // update trusted stores.
            if (group.Group.TrustedStoreLocation != null)
            {
                // A selected list replaces the store contents: everything present is deleted, then
                // the parsed entries are added. A selected but empty or null list therefore
                // empties the store.
                using (ICertificateStore store = SecurityUtils.CreateStore(group.Group.TrustedStoreLocation))
                {
                    if ((e.TrustList.SpecifiedLists & (uint)TrustListMasks.TrustedCertificates) != 0)
                    {
                        // delete any existing certificates.
                        List<ICertificate> certificatesToDelete = new List<ICertificate>();

                        // Existing entries are copied to a list first so the store is not changed
                        // while it is being enumerated.
                        foreach (ICertificate existingCertificate in store)
                        {
                            certificatesToDelete.Add(existingCertificate);
                        }

                        foreach (ICertificate certificateToDelete in certificatesToDelete)
                        {
                            store.Remove(certificateToDelete.Thumbprint);
                        }

                        // add new certificates.
                        foreach (ICertificate certificate in addedTrustedCertificates)
                        {
                            // The Find check keeps a certificate supplied twice in the same list
                            // from being added twice.
                            if (store.Find(certificate.Thumbprint) == null)
                            {
                                store.Add(certificate, false, false);
                            }
                        }
                    }

                    if ((e.TrustList.SpecifiedLists & (uint)TrustListMasks.TrustedCrls) != 0)
                    {
                        // CRLs are replaced only in directory-based stores; for any other store
                        // kind this step is skipped and the write still reports Good.
                        DirectoryCertificateStore fileStore = store as DirectoryCertificateStore;

                        if (fileStore != null)
                        {
                            // delete existing CRLs.
                            List<X509CRL> crlsToDelete = new List<X509CRL>(fileStore.EnumerateCRLs((ICertificate)null));

                            // EnumerateCRLs with a null certificate returns every CRL, and the
                            // result is copied before deletion for the same reason as the
                            // certificates above.
                            foreach (X509CRL crl in crlsToDelete)
                            {
                                fileStore.DeleteCRL(crl);
                            }

                            // add new CRLs.
                            foreach (X509CRL crl in addedTrustedCrls)
                            {
                                fileStore.AddCRL(crl);
                            }
                        }
                    }
                }
            }

            // update issuer stores.
            if (group.Group.IssuersStoreLocation != null)
            {
                // The issuers store follows the same replace rules as the trusted store, driven by
                // the issuer bits.
                using (ICertificateStore store = SecurityUtils.CreateStore(group.Group.IssuersStoreLocation))
                {
                    if ((e.TrustList.SpecifiedLists & (uint)TrustListMasks.IssuerCertificates) != 0)
                    {
                        // delete any existing certificates.
                        List<ICertificate> certificatesToDelete = new List<ICertificate>();

                        foreach (ICertificate existingCertificate in store)
                        {
                            certificatesToDelete.Add(existingCertificate);
                        }

                        foreach (ICertificate certificateToDelete in certificatesToDelete)
                        {
                            store.Remove(certificateToDelete.Thumbprint);
                        }

                        // add new certificates.
                        foreach (ICertificate certificate in addedIssuerCertificates)
                        {
                            // Duplicates within the supplied issuer list are skipped in the same
                            // way.
                            if (store.Find(certificate.Thumbprint) == null)
                            {
                                store.Add(certificate, false, false);
                            }
                        }
                    }

                    if ((e.TrustList.SpecifiedLists & (uint)TrustListMasks.IssuerCrls) != 0)
                    {
                        // As for trusted CRLs, non-directory stores keep their issuer CRLs
                        // unchanged.
                        DirectoryCertificateStore fileStore = store as DirectoryCertificateStore;

                        if (fileStore != null)
                        {
                            // delete existing CRLs.
                            List<X509CRL> crlsToDelete = new List<X509CRL>(fileStore.EnumerateCRLs((ICertificate)null));

                            foreach (X509CRL crl in crlsToDelete)
                            {
                                fileStore.DeleteCRL(crl);
                            }

                            // add new CRLs.
                            foreach (X509CRL crl in addedIssuerCrls)
                            {
                                fileStore.AddCRL(crl);
                            }
                        }
                    }
                }
            }

            // Only reached when parsing succeeded; the write reports that no restart is required.
            e.StatusCode = StatusCodes.Good;
            e.RestartRequired = false;
        }

        /// <summary>
        /// Called when Read is called on the TrustList property.
        /// </summary>
        protected virtual void OnTrustListRead(object sender, ReadTrustListEventArgs e)
        {
            // As with writes, a null argument throws instead of setting a status.
            if (e == null)
            {
                throw new ArgumentNullException("e");
            }

            // check for special client access.
            if (!HasAdminAccess(e.Context))
            {
                e.StatusCode = StatusCodes.BadUserAccessDenied;
                return;
            }

            // find the certificate group associated with the trust list model.
            CertificateGroupModel group = (CertificateGroupModel)((TrustListModel)sender).UserData;

            // create the blob to return.
            TrustListDataType trustList = new TrustListDataType();
            // SpecifiedLists echoes the requested mask even when a store location is null or a CRL
            // section is skipped; those lists are then returned empty.
            trustList.SpecifiedLists = (uint)e.Masks;

            // export trusted lists.
            if (group.Group.TrustedStoreLocation != null)
            {
                using (ICertificateStore store = SecurityUtils.CreateStore(group.Group.TrustedStoreLocation))
                {
                    // The mask test is done on int values; each list is exported only when its bit
                    // is requested.
                    if (((int)e.Masks & (int)TrustListMasks.TrustedCertificates) != 0)
                    {
                        foreach (ICertificate certificate in store)
                        {
                            trustList.TrustedCertificates.Add(certificate.GetRawData());
                        }
                    }

                    if (((int)e.Masks & (int)TrustListMasks.TrustedCrls) != 0)
                    {
                        // CRLs can only be read from directory-based stores; other store kinds
                        // give an empty CRL list.
                        DirectoryCertificateStore fileStore = store as DirectoryCertificateStore;

                        if (fileStore != null)
                        {
                            foreach (X509CRL crl in fileStore.EnumerateCRLs((ICertificate)null))
                            {
                                trustList.TrustedCrls.Add(crl.RawData);
                            }
                        }
                    }
                }
            }

            // export issuer lists.
            if (group.Group.IssuersStoreLocation != null)
            {
                using (ICertificateStore store = SecurityUtils.CreateStore(group.Group.IssuersStoreLocation))
                {
                    // Issuer certificates come from the group's issuers store, whatever the
                    // application-level issuer store is.
                    if (((int)e.Masks & (int)TrustListMasks.IssuerCertificates) != 0)
                    {
                        foreach (ICertificate certificate in store)
                        {
                            trustList.IssuerCertificates.Add(certificate.GetRawData());
                        }
                    }

                    if (((int)e.Masks & (int)TrustListMasks.IssuerCrls) != 0)
                    {
                        DirectoryCertificateStore fileStore = store as DirectoryCertificateStore;

                        if (fileStore != null)
                        {
                            // Issuer CRLs are exported as raw bytes, the same way as trusted CRLs.
                            foreach (X509CRL crl in fileStore.EnumerateCRLs((ICertificate)null))
                            {
                                trustList.IssuerCrls.Add(crl.RawData);
                            }
                        }
                    }
                }
            }

            // The trust list is set only on success; a denied read leaves e.TrustList as it was.
            e.StatusCode = StatusCodes.Good;
            e.TrustList = trustList;
        }

        /// <summary>
        /// Called when CloseAndUpdate is called on the AddCertificate method.
        /// </summary>
        public virtual void OnTrustListAddCertificate(object sender, CertificateAddedEventArgs e)
        {
            // A null argument throws; a denied caller gets a status instead.
            if (e == null)
            {
                throw new ArgumentNullException("e");
            }

            // check for special client access.
            if (!HasAdminAccess(e.Context))
            {
                // Access is checked before the sender cast, so a denied call needs no valid
                // sender.
                e.StatusCode = StatusCodes.BadUserAccessDenied;
                return;
            }

            // find the certificate group associated with the trust list model.
            CertificateGroupModel group = (CertificateGroupModel)((TrustListModel)sender).UserData;

            // add to the store.
            if (e.IsTrusted && group.Group.TrustedStoreLocation != null)
            {
                // Trusted certificates go to the trusted store, and any copy in the application's
                // rejected store is removed by thumbprint, so it no longer appears in
                // GetRejectedList.
                using (ICertificateStore store = SecurityUtils.CreateStore(group.Group.TrustedStoreLocation))
                {
                    store.Add(e.Certificate, true, false);
                    // remove from rejected certs
                    if (Application.RejectedStore != null)
                    {
                        // The rejected store is shared application-wide, not per group, so this
                        // removal affects every group.
                        Application.RejectedStore.Remove(e.Certificate.Thumbprint);
                    }
                }
            }
            else if (!e.IsTrusted && group.Group.IssuersStoreLocation != null)
            {
                // Certificates that are not trusted go to the issuers store. If the chosen
                // location is null, nothing is stored and no status is set here.
                using (ICertificateStore store = SecurityUtils.CreateStore(group.Group.IssuersStoreLocation))
                {
                    store.Add(e.Certificate, true, false);
                }
            }
        }
        #endregion
    }
}
