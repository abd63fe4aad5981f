#region Using Directives
using System;
using System.IO;

using NormeTra.UaBase;
#endregion

namespace NormeTra.UaServer
{
    /// <summary>
    /// Stores the trust list of certificates.
    /// </summary>
    [UaTypeDefinition(NamespaceUri = Namespaces.OpcUa, NodeId = ObjectTypes.TrustListType)]
    public partial class TrustListModel : FileModel, ITrustListMethods
    {
        #region Public Events

        /// <summary>
        ///  Raised when a client requests to read the contents of the trust list.
        /// </summary>
        public event EventHandler<ReadTrustListEventArgs> ReadTrustListRequested;

        /// <summary>
        /// Raised when a client requests to update the trust list.
        /// </summary>
        public event EventHandler<WriteTrustListEventArgs> WriteTrustListRequested;

        /// <summary>
        /// Raised when a client requests to add a certificate to the trust list.
        /// </summary>
        public event EventHandler<CertificateAddedEventArgs> AddCertificateRequested;

        /// <summary>
        /// Raised when a client requests to delete a certificate.
        /// </summary>
        public event EventHandler<RemoveCertificateEventArgs> RemoveCertificateRequested;
        #endregion

        #region Public Properties

        /// <summary>
        /// A path to store the trust list.
        /// </summary>
        public string StorePath { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Opens a file for reading or writing.
        /// </summary>
        /// <remarks>
        /// This method is call by the Server when a client calls the open method on the model.
        /// </remarks>
        /// <param name="context">The context.</param>
        /// <param name="model">The model.</param>
        /// <param name="mode">The access mode.</param>
        /// <param name="fileHandle">The file handle used to access the file.</param>
        /// <returns>A status code indicating the result of the call.</returns>
        public override StatusCode Open(RequestContext context, FileModel model, byte mode, out uint fileHandle)
        {
            // The handle stays zero on every rejected mode, so callers never receive a usable
            // handle with a bad status.
            fileHandle = 0;

            // read access returns the whole trust list.
            if (mode == 1)
            {
                // Plain read access is treated as OpenWithMasks with every mask set, so the client
                // gets the full encoded list rather than an empty file.
                return OpenWithMasks(context, this, (uint)TrustListMasks.All, out fileHandle);
            }

            // only write with erase existing is allowed otherwise.
            if (mode != 6)
            {
                // Any mode other than 1 or 6 is refused here, before the base class can open the
                // file, so partial writes or appends to the trust list cannot happen.
                return new StatusCode(StatusCodes.BadNotSupported, "The mode is not allowed.");
            }

            // Mode 6 opens an empty writable file; its contents are only decoded and applied when
            // CloseAndUpdate is called.
            return base.Open(context, model, mode, out fileHandle);
        }

        /// <summary>
        /// Opens a file for reading or writing.
        /// </summary>
        /// <remarks>
        /// This method is call by the Server when a client calls the OpenWithMasks method on the model.
        /// </remarks>
        /// <param name="context">The context.</param>
        /// <param name="model">The model.</param>
        /// <param name="masks">The masks.</param>
        /// <param name="fileHandle">The file handle used to access the file.</param>
        /// <returns>A status code indicating the result of the call.</returns>
        public virtual StatusCode OpenWithMasks(
            RequestContext context,
            TrustListModel model,
            uint masks,
            out uint fileHandle)
        {
            fileHandle = 0;

            lock (Lock)
            {
                // The stream stays empty when no read handler is attached, so the client reads a
                // zero-length file instead of getting an error.
                MemoryStream source = new MemoryStream();

                // read trust list.
                EventHandler<ReadTrustListEventArgs> readRequested = ReadTrustListRequested;

                if (readRequested != null)
                {
                    // The masks are passed through unchecked; bits outside TrustListMasks reach
                    // the handler as they are.
                    ReadTrustListEventArgs readRequestedArgs = new ReadTrustListEventArgs(this, context, (TrustListMasks)(int)masks);

                    readRequested(this, readRequestedArgs);

                    if (readRequestedArgs.StatusCode.IsBad())
                    {
                        // A bad status from the handler returns before any file is opened, so no
                        // handle leaks on failure.
                        return readRequestedArgs.StatusCode;
                    }

                    if (readRequestedArgs.TrustList == null)
                    {
                        // A handler that reports success but supplies no list still yields a valid
                        // encoded empty TrustListDataType.
                        readRequestedArgs.TrustList = new TrustListDataType();
                    }

                    // save trust list.
                    MessageContext messageContext = new MessageContext();
                    // The encoder needs the request's namespace and server tables so node ids
                    // inside the list are encoded against the client's indexes.
                    messageContext.NamespaceUris = context.NamespaceUris;
                    messageContext.ServerUris = context.ServerUris;

                    BinaryEncoder encoder = new BinaryEncoder(source, messageContext);
                    encoder.WriteEncodeable(null, readRequestedArgs.TrustList, null);
                    // Rewinds so the client's first read starts at the beginning of the encoded
                    // data.
                    source.Position = 0;
                }

                // open file.
                StatusCode result = base.Open(context, model, 1, out fileHandle);

                if (result.IsGood())
                {
                    OpenFileHandle handle = FindHandle(context, fileHandle);

                    if (handle != null)
                    {
                        // Replaces the base stream with the prepared buffer; if the handle cannot
                        // be found, the file is left with the base class's stream.
                        handle.Stream = source;
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Updates a trust list.
        /// </summary>
        /// <remarks>
        /// This method is called by the Server when it receives a CloseAndUpdate request.
        /// </remarks>
        /// <param name="context">The context.</param>
        /// <param name="model">The model.</param>
        /// <param name="fileHandle">The file handle.</param>
        /// <param name="restartRequired">if set to <c>true</c> if a restart is required after the update.</param>
        /// <returns>A status code indicating the result of the call.</returns>
        public virtual StatusCode CloseAndUpdate(
            RequestContext context,
            TrustListModel model,
            uint fileHandle,
            out bool restartRequired)
        {
            restartRequired = false;

            lock (Lock)
            {
                // Only a handle opened in this request's context is found, so one session cannot
                // close another session's file.
                OpenFileHandle handle = FindHandle(context, fileHandle);

                if (handle == null)
                {
                    return StatusCodes.BadInvalidArgument;
                }

                // unmarshall trust list.
                MessageContext messageContext = new MessageContext();
                messageContext.NamespaceUris = context.NamespaceUris;
                messageContext.ServerUris = context.ServerUris;

                // Rewinds because the client's writes left the position at the end of the stream.
                handle.Stream.Position = 0;
                BinaryDecoder decoder = new BinaryDecoder(handle.Stream, messageContext);
                // Decoding failures are not caught here, so malformed data surfaces from this call
                // as an exception rather than as a status code.
                TrustListDataType trustList = (TrustListDataType)decoder.ReadEncodeable(null, typeof(TrustListDataType));

                // save new trust list.
                if (WriteTrustListRequested != null)
                {
                    WriteTrustListEventArgs writeRequestedArgs = new WriteTrustListEventArgs(this, context, trustList);

                    WriteTrustListRequested(this, writeRequestedArgs);

                    if (writeRequestedArgs.StatusCode.IsBad())
                    {
                        // On a rejected update the handle is not closed, so the client can still
                        // close it explicitly.
                        return writeRequestedArgs.StatusCode;
                    }

                    // Left false when no write handler is attached; the decoded list is then
                    // discarded, but the file is still closed with a good status.
                    restartRequired = writeRequestedArgs.RestartRequired;
                }

                // close file.
                return base.Close(context, model, fileHandle);
            }
        }

        /// <summary>
        /// Called when a client adds a certificate.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="model">The model on which the method was called.</param>
        /// <param name="certificate">The certificate data.</param>
        /// <param name="isTrustedCertificate">Indicates whether the certificate is a trusted certificate.</param>
        /// <returns>A status code indicating the result of the call.</returns>
        public StatusCode AddCertificate(
            RequestContext context,
            TrustListModel model,
            byte[] certificate,
            bool isTrustedCertificate)
        {
            lock (Lock)
            {
                ICertificate validatedCertificate = null;

                // validate certificate.
                try
                {
                    // Validation happens before any event is raised, so handlers only ever see a
                    // parsed certificate.
                    validatedCertificate = SecurityUtils.LoadCertificate(certificate);

                    if (validatedCertificate.Thumbprint == null)
                    {
                        return new StatusCode(StatusCodes.BadInvalidArgument, "The certificate is not a valid DER encoded X509 entity.");
                    }
                }
                catch (Exception e)
                {
                    // A parse failure and a certificate without a thumbprint return the same
                    // status and text.
                    return new StatusCode(e, StatusCodes.BadInvalidArgument, "The certificate is not a valid DER encoded X509 entity.");
                }

                // raise event.
                EventHandler<CertificateAddedEventArgs> callback = AddCertificateRequested;

                if (callback == null)
                {
                    // With no handler attached there is nowhere to store the certificate, so the
                    // call reports it as not implemented instead of silently succeeding.
                    return StatusCodes.BadNotImplemented;
                }

                CertificateAddedEventArgs args = new CertificateAddedEventArgs(this, context, validatedCertificate, isTrustedCertificate);
                callback(this, args);
                // The handler's status is returned as it stands; a handler that leaves it unset
                // decides the outcome.
                return args.StatusCode;
            }
        }

        /// <summary>
        /// Called when a client removes a certificate.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="model">The model on which the method was called.</param>
        /// <param name="thumbprint">The thumbprint of the certificate.</param>
        /// <param name="isTrustedCertificate">Indicates whether the certificate is a trusted certificate.</param>
        /// <returns>A status code indicating the result of the call.</returns>
        public StatusCode RemoveCertificate(
            RequestContext context,
            TrustListModel model,
            string thumbprint,
            bool isTrustedCertificate)
        {
            lock (Lock)
            {
                // raise event.
                EventHandler<RemoveCertificateEventArgs> callback = RemoveCertificateRequested;

                if (callback == null)
                {
                    return StatusCodes.BadNotImplemented;
                }

                // The thumbprint is forwarded without checks and may be null; matching it is the
                // handler's job.
                RemoveCertificateEventArgs args = new RemoveCertificateEventArgs(this, context, thumbprint, isTrustedCertificate);
                callback(this, args);
                return args.StatusCode;
            }
        }
        #endregion
    }
}
