using System;
using System.Collections.Generic;
using System.IO;
using NormeTra.UaBase;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
	/// <summary>
	/// A file that can be read or written.
	/// </summary>
	[UaTypeDefinition(NodeId = 11575u, NamespaceUri = "http://opcfoundation.org/UA/")]
	public class FileModel : BaseObjectModel, IFileMethods, IDisposable, IMethodDispatcher
	{
        #region IDisposable Members
        /// <summary>
        /// An overrideable version of the Dispose.
        /// </summary>
        public new void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// An overrideable version of the Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_handles != null)
                {
                	// The field is cleared before the streams are disposed. The value view still
                	// walks the old dictionary, and later lookups find no handles.
                	Dictionary<uint,OpenFileHandle>.ValueCollection collection = m_handles.Values;
                    
                    m_handles = null;

                    foreach (OpenFileHandle handle in collection)
                    {
                        if (handle.Stream != null)
                        {
                            handle.Stream.Dispose();
                        }
                    }
				}
			}
        }
        #endregion
		
		#region Child Property Definitions
		/// <summary>
		/// The file on disk that this model represents.
		/// </summary>
        public FileInfo FileOnDisk {get;set;}

		/// <summary>
		/// The maximum size for a file that can be opened.
		/// </summary>
        public int MaxFileSize {get;set;}

		/// <summary>
		/// The access info to use when checking whether an operation can be performed on the file.
		/// </summary>
        public INodeAccessInfo NodeAccessInfo {get;set;}

		#endregion

        #region OpenRequested Event
        /// <summary>
        /// The delegate used to receive Open events.
        /// </summary>
        public event EventHandler<OpenFileEventArgs> OpenRequested;
        #endregion

        #region CloseRequested Event
        /// <summary>
        /// The delegate used to receive Close events.
        /// </summary>
        public event EventHandler<CloseFileEventArgs> CloseRequested;
        #endregion
        
		#region Method Open
		/// <summary>
		/// Opens a file on disk.
		/// </summary>
		public virtual StatusCode Open(
            RequestContext context, 
            FileModel model,
			byte mode,
			out uint fileHandle)
		{        			
            fileHandle = 0;
			
            lock (Lock)
            {
				// Handles belonging to expired or closed sessions are dropped first so that they
				// cannot block this open.
				CleanupExpiredHandles();
				
				// cannot open another handle once a handle has been opened for writing.
				if (m_activeWriteHandle != null)
				{
					// While a writer holds the file, a read-only open gets BadNotReadable and
					// every other mode gets BadInvalidState.
					if (mode == (byte)FileAccessModes.Read)
					{
						return StatusCodes.BadNotReadable;
					}

					return StatusCodes.BadInvalidState;
				}
	
				// Any mode other than plain Read needs zero existing handles. For example, with
				// two readers open, opening with Read|Write returns BadInvalidState.
				if (m_handles != null && mode != (byte)FileAccessModes.Read && m_handles.Count > 0)
				{
					return StatusCodes.BadInvalidState;
				}

				if ((mode & (byte)FileAccessModes.Write) != 0)
				{
                    // Both model flags must allow writing. This is separate from the per-user
                    // permission check below.
                    if (!Writable || !UserWritable)
                    {
                        return StatusCodes.BadNotWritable;
                    }
				}
				
				if ((mode & (byte)FileAccessModes.Read) != 0)
				{
					if (!HasAccess(context, UserAccessMask.Read))
					{
						return StatusCodes.BadUserAccessDenied;
					}
				}
				
				// Any modifying bit, even without Write, requires the user's Write permission.
				if ((mode & (byte)(FileAccessModes.Write | FileAccessModes.EraseExisting | FileAccessModes.Append)) != 0)
				{
					if (!HasAccess(context, UserAccessMask.Write))
					{
						return StatusCodes.BadUserAccessDenied;
					}
				}
				
				// The owning session is recorded so that FindHandle refuses the handle to other
				// sessions and cleanup drops it when the session ends.
				OpenFileHandle handle = new OpenFileHandle() { Mode = (FileAccessModes)mode, Session = context.Session };
				
                Stream stream = null;
                
                EventHandler<OpenFileEventArgs> open = OpenRequested;
                
				if (open != null)
				{
					OpenFileEventArgs args = new OpenFileEventArgs(context, (FileAccessModes)mode, FileOnDisk);
					// The handler runs inside the lock, and its exceptions are not caught here.
					open(this, args);
					
					if (args.StatusCode.IsBad())
                    {
                        return args.StatusCode;
                    }
					
					// A handler-supplied stream is used exactly as given. No mode-specific
					// opening, append seek or Size refresh is applied to it.
					stream = args.Stream;
					handle.Stream = stream;
				}

				// When there is no handler or the handler returns no stream, the default stream
				// for the mode is opened.
				if (stream == null)
				{
					StatusCode result = OpenStream(handle);
				
					if (result.IsBad())
					{
						return result;
					}
				}
				
				// The handle is registered only after a stream exists, so a failed open leaves
				// OpenCount unchanged.
				SaveHandle(handle);
				fileHandle = handle.FileHandle;
			}
			
            return StatusCodes.Good;
		}
		#endregion

		#region Method Close
        /// <summary>
        /// Closes a file on disk.
        /// </summary>
        public virtual StatusCode Close(
            RequestContext context, 
            FileModel model,
            uint fileHandle)
        {
            lock (Lock)
            {
                // FindHandle throws StatusException for an unknown handle or another session's
                // handle; that exception is not caught here.
                OpenFileHandle handle = FindHandle(context, fileHandle);

                bool doNotCloseStream = false;

                EventHandler<CloseFileEventArgs> close = CloseRequested;

                if (close != null)
                {
                    CloseFileEventArgs args = new CloseFileEventArgs(context, handle.Stream);
                    close(this, args);

                    StatusCode result = args.StatusCode;

                    if (result.IsBad())
                    {
                        // If the handler refuses, the handle stays registered and its stream stays
                        // open.
                        return result;
                    }

                    doNotCloseStream = args.DoNotCloseStream;
                }

                if (doNotCloseStream)
                {
                    // Clearing the stream makes CloseHandle skip closing it, so the handler takes
                    // ownership of it.
                    handle.Stream = null;
                }

                CloseHandle(handle);
            }

            return StatusCodes.Good;
        }
		#endregion

		#region Method Read
        /// <summary>
        /// Reads a file on disk.
        /// </summary>
        public virtual StatusCode Read(
            RequestContext context, 
            FileModel model,
            uint fileHandle,
            int length,
			out byte[] data)
        {
			data = null;
			
            lock (Lock)
            {
				OpenFileHandle handle = FindHandle(context, fileHandle);
				
				if (((int)handle.Mode & (int)FileAccessModes.Read) == 0)
				{
					return new StatusCode(StatusCodes.BadInvalidState, "The file was not opened for reading.");
				}
				
				// A MaxFileSize of 0 means no cap. Otherwise each read is limited; for example,
				// with MaxFileSize 1000, a request for 4096 bytes returns at most 1000.
				if (MaxFileSize != 0)
				{
					if (length > MaxFileSize)
					{
						length = MaxFileSize;
					}
				}

				data = new byte[length];
				
				if (length > 0)
				{
					// A single Read call is made. Fewer bytes than requested, or zero at the end
					// of the stream, produce a shorter array.
					int count = handle.Stream.Read(data, 0, length);
					
					if (count < length)
					{
						// The array is trimmed to the bytes actually read; for example, 100
						// requested and 40 read gives a 40-byte array.
						byte[] truncatedBuffer = new byte[count];
							
						if (count > 0) 
						{
							Buffer.BlockCopy(data, 0, truncatedBuffer, 0, count);
						}
							
						data = truncatedBuffer;
					}
				}
			}

            return StatusCodes.Good;
        }
		#endregion

		#region Method Write
        /// <summary>
        /// Writes a file on disk.
        /// </summary>
        public virtual StatusCode Write(
            RequestContext context, 
            FileModel model,
            uint fileHandle,
            byte[] data)
        {
            lock (Lock)
            {
				OpenFileHandle handle = FindHandle(context, fileHandle);
				
				if (((int)handle.Mode & (int)FileAccessModes.Write) == 0)
				{
					return new StatusCode(StatusCodes.BadInvalidState, "The file was not opened for writing.");
				}

				// Null or empty data is a no-op that returns Good.
				if (data != null && data.Length != 0)
				{
					int length = data.Length;

					if (MaxFileSize != 0)
					{
						// Any chunk larger than the limit is refused. For a disk file, the end
						// position is also checked; for example, with MaxFileSize 1000, position
						// 900 and 200 bytes gives 1100, which is refused and nothing is written.
						if (length > MaxFileSize || (FileOnDisk != null && length + handle.Stream.Position > MaxFileSize))
						{
							return new StatusCode(StatusCodes.BadInvalidArgument, "Write failed because the resulting size of the file would exceed the {0} byte limits set by the server.", MaxFileSize);
						}
					}

					handle.Stream.Write(data, 0, data.Length);
					// Flushing after each write lets a later length refresh from FileOnDisk
					// include the new data.
					handle.Stream.Flush();
                }
			}

            return StatusCodes.Good;
        }
		#endregion

		#region Method SetPosition
        /// <summary>
        /// Sets the position in a file on disk.
        /// </summary>
        public virtual StatusCode SetPosition(
            RequestContext context, 
            FileModel model,
            uint fileHandle,
            ulong position)
        {
            lock (Lock)
            {
				OpenFileHandle handle = FindHandle(context, fileHandle);
				
				if (FileOnDisk != null)
				{
					// FileInfo caches its length, so it is refreshed before the comparison.
					FileOnDisk.Refresh();
					
					// A position at or beyond the current length lands at the end; for example,
					// position 800 on a 500-byte file seeks to 500.
					if (position >= (ulong)FileOnDisk.Length)
					{
						handle.Stream.Seek(0, SeekOrigin.End);
						return StatusCodes.Good;
					}
				}
				else
				{
					// For an in-memory stream, the position is capped at MaxFileSize when a limit
					// is set.
					if (MaxFileSize != 0)
					{
						if (position > (ulong)MaxFileSize)
						{
							position = (uint)MaxFileSize;
						}
					}
				}

				handle.Stream.Seek((long)position, SeekOrigin.Begin);
			}

            return StatusCodes.Good;
        }
		#endregion

		#region Method GetPosition
        /// <summary>
        /// Gets the position in a file on disk.
        /// </summary>
        public virtual StatusCode GetPosition(
            RequestContext context, 
            FileModel model,
            uint fileHandle,
			out ulong position)
        {
            position = 0;
			
            lock (Lock)
            {
				OpenFileHandle handle = FindHandle(context, fileHandle);
				position = (ulong)handle.Stream.Position;
			}

            return StatusCodes.Good;
        }
		#endregion

		#region Method Helpers
		/// <summary>
		/// Returns true if the user context has the required access for the operation.
		/// </summary>
		protected virtual bool HasAccess(
			RequestContext context,
			UserAccessMask accessMasks)
		{
			// Without NodeAccessInfo every operation is allowed. The default server context and
			// administrators always pass.
			if (NodeAccessInfo != null)
			{
				if (context.IsDefaultServerContext || context.UserIdentity.IsAdministrator)
				{
					return true;
				}
				
				PermissionType permissions = PermissionType.None;
			
				if ((accessMasks & UserAccessMask.Read) != 0)
				{
					permissions |= PermissionType.Read;
				}
				
				if ((accessMasks & UserAccessMask.Write) != 0)
				{
					permissions |= PermissionType.Write;
				}

                return NodeAccessInfo.HasAccess(permissions, context.ScopeIds, context.SecurityMode);
			}

			return true;
		}
		#endregion

		#region Private Members
		/// <summary>
		/// Synchronizes access to the open file handles.
		/// </summary>
        protected object Lock = new object();

        /// <summary>
        /// Stores the information about an open file handle on disk.
        /// </summary>
        protected class OpenFileHandle
        {
            public uint FileHandle;
            public Session Session;
            public Stream Stream;
            public FileAccessModes Mode;

            public bool IsReadOnly
            {
                // Only a pure Read mode counts as read-only; any other bit makes the handle a
                // writer.
                get { return Mode == FileAccessModes.Read; }
            }
        }
        
        /// <summary>
        /// storage for the handles.
        /// </summary>
        Dictionary<uint, OpenFileHandle> m_handles = null;
		/// <summary>
		/// At most one writer exists at a time; Open refuses a new writer while this is set.
		/// </summary>
		OpenFileHandle m_activeWriteHandle;
		
		/// <summary>
		/// Gets or sets the next file handle.
		/// </summary>
		protected uint NextFileHandle { get; set; }
		
		/// <summary>
		/// Closes any handles that have expired.
		/// </summary>
		protected void CleanupExpiredHandles()
		{
			// check if nothing to cleanup.
    		if (m_handles == null)
    		{
        		return;
    		}
	                
			// check if any handles are ready to expire.
			List<OpenFileHandle> expiredHandles = null;
			
			// Expired handles are collected first and removed afterwards, because a Dictionary
			// cannot be modified while it is being enumerated. Handles without a session never
			// expire.
			foreach (OpenFileHandle handle in m_handles.Values)
			{
				if (handle.Session != null && (handle.Session.CheckIfExpired(0) || handle.Session.IsClosed))
				{
					if (expiredHandles == null)
					{
						expiredHandles = new List<OpenFileHandle>();
					}
					
					expiredHandles.Add(handle);
					
					// Clearing the writer lets a new writer open once the old session has gone.
					if (Object.ReferenceEquals(handle, m_activeWriteHandle))
					{
						m_activeWriteHandle = null;
					}
				}
			}

			if (expiredHandles != null)
			{
				// close each handle.
				foreach (OpenFileHandle handle in expiredHandles)
				{
				    handle.Stream.Close();
					m_handles.Remove(handle.FileHandle);
				}
				
				OpenCount = (ushort)m_handles.Count;
				
				// update size.
				if (FileOnDisk != null)
				{
					// Closing can change the file's length, so the cached FileInfo is refreshed
					// before Size is set.
					FileOnDisk.Refresh();
					Size = (ulong)FileOnDisk.Length;
				}
			}
		}

		/// <summary>
		/// Opens the stream.
		/// </summary>
        protected StatusCode OpenStream(OpenFileHandle handle)
        {
			// create anonymous stream.
			if (FileOnDisk == null)
			{
				// Each handle gets its own empty MemoryStream, so without a disk file, data is
				// neither shared between handles nor kept after close.
				handle.Stream = new MemoryStream();
				return StatusCodes.Good;
			}

			// open file on disk.
			try
			{
				// Only these exact combinations are accepted. Write alone, Read|Append, or
				// EraseExisting|Append|Write fall through to BadInvalidArgument.
				switch (handle.Mode)
				{
					case FileAccessModes.Read:
					{
						// FileShare.Read allows other readers, while the writer modes below use
						// FileShare.None to hold the file exclusively.
						handle.Stream = FileOnDisk.Open(FileMode.Open, FileAccess.Read, FileShare.Read);
						break;
					}
					
					case (FileAccessModes.Append | FileAccessModes.Write):
					case (FileAccessModes.Append | FileAccessModes.Write | FileAccessModes.Read):
					{
						handle.Stream = FileOnDisk.Open(FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
						// Append mode positions at the end once, at open time.
						handle.Stream.Seek(0, SeekOrigin.End);
						break;
					}

					case (FileAccessModes.EraseExisting | FileAccessModes.Write):
					case (FileAccessModes.EraseExisting | FileAccessModes.Write | FileAccessModes.Read):
					{
						// FileMode.Create truncates an existing file or creates a new one.
						handle.Stream = FileOnDisk.Open(FileMode.Create, FileAccess.ReadWrite, FileShare.None);
						break;
					}

					case (FileAccessModes.Write | FileAccessModes.Read):
					{
						// Existing content is kept, and writes start at position 0, overwriting
						// it.
						handle.Stream = FileOnDisk.Open(FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
						break;
					}

					default:
					{
	                    return StatusCodes.BadInvalidArgument;
					}
				}

				FileOnDisk.Refresh();
				Size = (ulong)FileOnDisk.Length;
			}
			catch (Exception e)
			{
				// Open failures, such as a missing file for Read, become BadUnexpectedError, and
				// no handle is saved.
				return new StatusCode(e, StatusCodes.BadUnexpectedError, "Could not open file for {0}.", handle.Mode);
			}
			
			return StatusCodes.Good;
        }

		/// <summary>
		/// Finds the specified file handle.
		/// </summary>
        protected OpenFileHandle FindHandle(RequestContext context, uint fileHandle)
        {
            OpenFileHandle handle = null;

            // lookup file handle.
            if (m_handles != null && m_handles.TryGetValue(fileHandle, out handle))
            {
				// A null context or the default server context skips the session check. A handle
				// with no session is usable only through those.
				if (context != null && !context.IsDefaultServerContext && (handle.Session == null || context.SessionId != handle.Session.Id))
				{
                    throw new StatusException(StatusCodes.BadUserAccessDenied, "The file has been opened by another session.");
				}
				
				return handle;
            }

            throw new StatusException(StatusCodes.BadInvalidArgument, "The file handle is not valid.");
        }

		/// <summary>
		/// Saves the file handle.
		/// </summary>
        protected void SaveHandle(OpenFileHandle handle)
        {
            if (m_handles == null)
            {
                m_handles = new Dictionary<uint, OpenFileHandle>();
            }

            // Pre-incremented, so the first handle is 1 and 0 stays the failure value from Open.
            handle.FileHandle = ++NextFileHandle;
            
            m_handles.Add(handle.FileHandle, handle);
            
            // A non-read-only handle becomes the active writer; Open has already ensured that no
            // other handle existed.
            if (!handle.IsReadOnly)
            {
				m_activeWriteHandle = handle;
			}
			
			OpenCount = (ushort)m_handles.Count;
        }

		/// <summary>
		/// Close the file handle.
		/// </summary>
        protected void CloseHandle(OpenFileHandle handle)
        {
            if (m_handles != null)
            {
                m_handles.Remove(handle.FileHandle);
				OpenCount = (ushort)m_handles.Count;
			}
			
			if (Object.ReferenceEquals(handle, m_activeWriteHandle))
			{
				m_activeWriteHandle = null;
			}

            // The stream is null when a close handler kept it.
            if (handle.Stream != null)
            {
                handle.Stream.Close();
            }
            
            if (FileOnDisk != null)
            {
				FileOnDisk.Refresh();
				Size = (ulong)FileOnDisk.Length;
			}
        }
		#endregion

		#region Constructors
        /// <summary>
		/// Initializes the instance.
		/// </summary>
		public FileModel() : this(null) {}
		#endregion
		
		#region Constructors
		/// <summary>
		/// Initializes the instance from a template.
		/// </summary>
		public FileModel(FileModel template) : base(template)
		{
			// Only the declared properties are copied. FileOnDisk, MaxFileSize, NodeAccessInfo and
			// open handles start unset.
			if (template != null)
			{
				if (template.MimeType != null)
				{
					MimeType = template.MimeType.Clone() as string;
				}
				OpenCount = template.OpenCount;
				Size = template.Size;
				UserWritable = template.UserWritable;
				Writable = template.Writable;
			}
		}
		#endregion

		#region Initialization
        /// <summary>
		/// The MIME type of the file.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
		public string MimeType { get; set; }
		/// <summary>
		/// The number of currently open handles to the file.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
		public ushort OpenCount { get; set; }
		/// <summary>
		/// The size of the file in bytes.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
		public ulong Size { get; set; }
		/// <summary>
		/// Whether the current user may write the file.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
		public bool UserWritable { get; set; }
		/// <summary>
		/// Whether the file can be written.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
		public bool Writable { get; set; }

		#endregion

		#region IMethodDispatcher Members
		/// <summary>
		/// Returns the delegate used to dispatch method calls.
		/// </summary>
		public virtual CallMethodEventHandler GetMethodDispatcher(
			RequestContext    context,
			NodeId            objectId,
			NodeId            methodId)
		{
			return DispatchMethod;
		}

		/// <summary>
		/// Dispatches the method call.
		/// </summary>
        public virtual StatusCode DispatchMethod(
			RequestContext context,
			MethodHandle methodHandle,
			IList<Variant> inputArguments,
			List<StatusCode> inputArgumentResults,
			List<Variant> outputArguments)
		{
			IFileMethods target = FileMethods;

			if (target == null)
			{
				target = this;            
			}

			// Each branch matches one standard method declaration id, resolved through the
			// request's namespace table, and forwards the inputs in declaration order.
			if (methodHandle.MethodDeclarationId.Equals(new ExpandedNodeId(11583, "http://opcfoundation.org/UA/").ToNodeId(context.NamespaceUris)))
			{
				StatusCode result = target.Close(context, this, inputArguments[0].ToUInt32());

				return result;
			}

			if (methodHandle.MethodDeclarationId.Equals(new ExpandedNodeId(11590, "http://opcfoundation.org/UA/").ToNodeId(context.NamespaceUris)))
			{
				ulong position;
				StatusCode result = target.GetPosition(context, this, inputArguments[0].ToUInt32(), out position);
				
				if (result.IsGood())
				{
					outputArguments[0] = new Variant(position);
				}
				
				return result;
			}

			if (methodHandle.MethodDeclarationId.Equals(new ExpandedNodeId(11580, "http://opcfoundation.org/UA/").ToNodeId(context.NamespaceUris)))
			{
				uint fileHandle;
				StatusCode result = target.Open(context, this, inputArguments[0].ToByte(), out fileHandle);
				
				if (result.IsGood())
				{
					outputArguments[0] = new Variant(fileHandle);
				}
				
				return result;
			}

			if (methodHandle.MethodDeclarationId.Equals(new ExpandedNodeId(11585, "http://opcfoundation.org/UA/").ToNodeId(context.NamespaceUris)))
			{
				byte[] data;
				StatusCode result = target.Read(context, this, inputArguments[0].ToUInt32(), inputArguments[1].ToInt32(), out data);
				
				if (result.IsGood())
				{
					// The cast selects the Variant constructor that takes a byte sequence.
					outputArguments[0] = new Variant((IEnumerable<byte>)data);
				}
				
				return result;
			}

			if (methodHandle.MethodDeclarationId.Equals(new ExpandedNodeId(11593, "http://opcfoundation.org/UA/").ToNodeId(context.NamespaceUris)))
			{
				StatusCode result = target.SetPosition(context, this, inputArguments[0].ToUInt32(), inputArguments[1].ToUInt64());

				return result;
			}

			if (methodHandle.MethodDeclarationId.Equals(new ExpandedNodeId(11588, "http://opcfoundation.org/UA/").ToNodeId(context.NamespaceUris)))
			{
				StatusCode result = target.Write(context, this, inputArguments[0].ToUInt32(), inputArguments[1].ToByteString());

				return result;
			}
			
			return StatusCodes.BadMethodInvalid;
		}
		#endregion

		#region Public Properties
		/// <summary>
		/// Used to provide implementations for methods.
		/// </summary>
		public IFileMethods FileMethods { get; set; }
		#endregion
	}

	#region OpenFileEventArgs Class
	/// <summary>
	/// Stores the arguments for the Open event.
	/// </summary>
	public class OpenFileEventArgs : EventArgs
	{
		#region Public Methods
		/// <summary>
		/// Initializes the instance with the specified arguments.
		/// </summary>
		public OpenFileEventArgs(
			RequestContext context,
			FileAccessModes mode,
			FileInfo file)
		{
			// A handler may set Stream to supply the stream. Leaving it null lets the model open
			// its default stream, and a bad StatusCode aborts the open.
			Context = context;
			Mode = mode;
			File = file;
		}
		#endregion
		
		#region Public Properties
		/// <summary>
		/// The context for the request.
		/// </summary>
		public RequestContext Context {get; private set;}
		
		/// <summary>
		/// The mode which the file should be opened in.
		/// </summary>
		public FileAccessModes Mode {get; private set;}
		
		/// <summary>
		/// The file to open.
		/// </summary>
		public FileInfo File {get; private set;}

		/// <summary>
		/// The stream to return for read/write operations.
		/// </summary>
		public Stream Stream {get; set;}

		/// <summary>
		/// The result of the request.
		/// </summary>
		public StatusCode StatusCode {get; set;}
		
		#endregion
	}
	#endregion
}
