using System;
using System.IO;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    /// <summary>
    /// Event argument used when a file is closed.
    /// </summary>
    public class CloseFileEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CloseFileEventArgs"/> class.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="stream">The stream.</param>
        public CloseFileEventArgs(RequestContext context, Stream stream)
        {
            // Both values are stored as given, with no null check, so a handler may receive a null
            // context or stream.
            Context = context;
            // The stream stays owned by the caller; handlers set DoNotCloseStream to keep it open
            // after the close call.
            Stream = stream;
        }

        /// <summary>
        /// Gets the context.
        /// </summary>
        /// <value>The context.</value>
        public RequestContext Context { get; private set; }

        /// <summary>
        /// Gets the stream.
        /// </summary>
        /// <value>The stream.</value>
        public Stream Stream { get; private set; }

        /// <summary>
        /// Gets or sets the status code to return for the close file call.
        /// </summary>
        /// <value>The status code.</value>
        public StatusCode StatusCode { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the stream should kept opend.
        /// </summary>
        /// <value><c>true</c> if the stream should kept opend; otherwise, <c>false</c>.</value>
        public bool DoNotCloseStream { get; set; }
    }
}
