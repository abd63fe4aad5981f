using System;
using System.Collections.Generic;
using System.IO;
using NormeTra.UaBase;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
	/// <summary>
	/// A directory on disk where the server can create new files and folders.
	/// </summary>
	[UaTypeDefinition(NodeId = 13353u, NamespaceUri = "http://opcfoundation.org/UA/")]
	public class FileDirectoryModel : FolderModel, IFileDirectoryMethods, IDisposable, IMethodDispatcher
	{
        #region IDisposable Members
        /// <summary>
        /// An overrideable version of the Dispose.
        /// </summary>
        public new void Dispose()
        {
            // Subclasses release their resources by overriding Dispose(bool); this class itself
            // holds nothing to release.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// An overrideable version of the Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }
        #endregion

        #region NodeId Property
        /// <summary>
		/// The identifier for the node.
		/// </summary>
        public NodeId NodeId { get; set; }
		#endregion

		#region Child Property Definitions
		/// <summary>
		/// The directory on disk that this model represents.
		/// </summary>
        public DirectoryInfo DirectoryOnDisk {get;set;}
		#endregion

        #region CreateDirectoryRequest Event
        /// <summary>
        /// The delegate used to receive CreateDirectoryRequest events.
        /// </summary>
        public event EventHandler<CreateDirectoryRequestEventArgs> CreateDirectoryRequest;
        #endregion

        #region CreateFileRequest Event
        /// <summary>
        /// The delegate used to receive CreateFileRequest events.
        /// </summary>
        public event EventHandler<CreateFileRequestEventArgs> CreateFileRequest;
        #endregion

        #region DeleteFileRequest Event
        /// <summary>
        /// The delegate used to receive DeleteFileRequest events.
        /// </summary>
        public event EventHandler<DeleteFileRequestEventArgs> DeleteFileRequest;
        #endregion

        #region MoveFileRequest Event
        /// <summary>
        /// The delegate used to receive MoveFileRequest events.
        /// </summary>
        public event EventHandler<MoveFileRequestEventArgs> MoveFileRequest;
        #endregion

        #region Method CreateDirectory
        /// <summary>
        /// Creates a new directory on disk.
        /// </summary>
        public StatusCode CreateDirectory(
            RequestContext context, 
            FileDirectoryModel model,
            string directoryName,
            out NodeId directoryNodeId)
        {
			// Out values are set first so that every early return hands back null.
			directoryNodeId = null;
			
			// Accepts only a name that is non-empty, has no leading or trailing whitespace and
			// contains none of the characters that Path.GetInvalidFileNameChars reports for this
			// platform. For example, " logs" fails because Trim changes it, and "a/b" fails
			// because '/' is always in that set.
			if (String.IsNullOrEmpty(directoryName) || directoryName != directoryName.Trim() || directoryName.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
			{
				return new StatusCode(StatusCodes.BadInvalidArgument, "A valid directory name must not be provided.");
			}    
			
            CreateDirectoryRequestEventArgs args = new CreateDirectoryRequestEventArgs(context, model, directoryName);
            
            // The delegate is copied to a local so that an unsubscribe between the null check and
            // the call cannot leave it null.
            EventHandler<CreateDirectoryRequestEventArgs> events = CreateDirectoryRequest;
            
			// With no subscribers nothing is created, yet the method still reports Good and
			// returns the NewNodeId the args were built with.
			if (events != null)
            {
                try
                {
                    // All subscribed handlers run in turn on the same args, so a later handler can
                    // overwrite the StatusCode or NewNodeId set by an earlier one. If one handler
                    // throws, the ones after it do not run.
                    events(this, args);
                }
                catch (Exception e)
                {
                    // Handler exceptions never reach the caller; they become BadUnexpectedError
                    // and directoryNodeId stays null.
                    return new StatusCode(e, StatusCodes.BadUnexpectedError, "Unexpected error raising CreateDirectoryRequest event.");
                }

                // Only a bad code stops here. Any other code a handler sets is not passed on, and
                // the caller sees plain Good.
                if (args.StatusCode.IsBad())
                {
                    return args.StatusCode;
                }
            }

            // Outputs are copied only on success, so every failure path leaves directoryNodeId
            // null.
            directoryNodeId = args.NewNodeId;
            return StatusCodes.Good;
        }
        #endregion

        #region Method CreateFile
        /// <summary>
        /// Creates a new file on disk.
        /// </summary>
        public StatusCode CreateFile(
            RequestContext context, 
            FileDirectoryModel model,
            string fileName,
            bool requestFileOpen,
            out NodeId fileNodeId,
			out uint fileHandle)
        {
			fileNodeId = null;
			// Zero is the handle returned on every failure.
			fileHandle = 0;
			
			// Same name rule as CreateDirectory. The file is never opened here; requestFileOpen is
			// only forwarded to the handler.
			if (String.IsNullOrEmpty(fileName) || fileName != fileName.Trim() || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
			{
				return new StatusCode(StatusCodes.BadInvalidArgument, "A valid file name must not be provided.");
			}    
			
            CreateFileRequestEventArgs args = new CreateFileRequestEventArgs(context, model, fileName, requestFileOpen);
            
            EventHandler<CreateFileRequestEventArgs> events = CreateFileRequest;
            
			if (events != null)
            {
                try
                {
                    events(this, args);
                }
                catch (Exception e)
                {
                    return new StatusCode(e, StatusCodes.BadUnexpectedError, "Unexpected error raising CreateFileRequest event.");
                }

                if (args.StatusCode.IsBad())
                {
                    return args.StatusCode;
                }
            }

            fileNodeId = args.NewNodeId;
            // The handle comes entirely from the handler. If none sets it, the caller receives 0
            // even though the status is Good.
            fileHandle = args.FileHandle;
            return StatusCodes.Good;
        }
        #endregion

        #region Method Delete
        /// <summary>
        /// Deletes a file or directory on disk.
        /// </summary>
        public StatusCode Delete(
            RequestContext context, 
            FileDirectoryModel model,
            NodeId objectToDelete)
        {			
			// Only null is rejected here. Whether the node exists, or is a file or a directory, is
			// left to the handler.
			if (NodeId.IsNull(objectToDelete))
			{
				return new StatusCode(StatusCodes.BadInvalidArgument, "A valid file node id must not be provided.");
			}    
			
            DeleteFileRequestEventArgs args = new DeleteFileRequestEventArgs(context, model, objectToDelete);
            
            EventHandler<DeleteFileRequestEventArgs> events = DeleteFileRequest;
            
			if (events != null)
            {
                try
                {
                    events(this, args);
                }
                catch (Exception e)
                {
                    return new StatusCode(e, StatusCodes.BadUnexpectedError, "Unexpected error raising DeleteFileRequest event.");
                }

                if (args.StatusCode.IsBad())
                {
                    return args.StatusCode;
                }
            }

            return StatusCodes.Good;
        }
        #endregion

        #region Method MoveOrCopy
        /// <summary>
        /// Moves or copies an existing file or folder to a target folder.
        /// </summary>
        public StatusCode MoveOrCopy(
            RequestContext context, 
            FileDirectoryModel model,
            NodeId objectToMoveOrCopy,
            NodeId targetDirectory,
            bool createCopy,
            string newName,
            out NodeId newNodeId)
        {
			newNodeId = null;
			
			// Only the source node is checked. targetDirectory and newName go to the handler
			// unvalidated, and newName may be null.
			if (NodeId.IsNull(objectToMoveOrCopy))
			{
				return new StatusCode(StatusCodes.BadInvalidArgument, "A valid file node id must not be provided.");
			}    
			
            // The args constructor takes newName before the copy flag, the reverse of this
            // method's parameter order.
            MoveFileRequestEventArgs args = new MoveFileRequestEventArgs(context, model, objectToMoveOrCopy, targetDirectory, newName, createCopy);
            
            EventHandler<MoveFileRequestEventArgs> events = MoveFileRequest;
            
			if (events != null)
            {
                try
                {
                    events(this, args);
                }
                catch (Exception e)
                {
                    return new StatusCode(e, StatusCodes.BadUnexpectedError, "Unexpected error raising MoveFileRequest event.");
                }

                if (args.StatusCode.IsBad())
                {
                    return args.StatusCode;
                }
            }

            newNodeId = args.NewNodeId;
            return StatusCodes.Good;
        }
        #endregion

		#region Constructors
        /// <summary>
		/// Initializes the instance.
		/// </summary>
		public FileDirectoryModel() : this(null) {}
		#endregion

		#region Private Members
        /// <summary>
		/// Synchronizes access to the instance.
		/// </summary>
        protected object Lock = new object();
		#endregion

		#region Constructors
		/// <summary>
		/// Initializes the instance from a template.
		/// </summary>
		public FileDirectoryModel(FileDirectoryModel template) : base(template)
		{
		}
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
			// The same dispatcher serves every object and method id; the choice is made inside
			// DispatchMethod.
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
			// FileDirectoryMethods lets another object supply the behaviour. Without it the calls
			// land on this instance, and the model argument is always this.
			IFileDirectoryMethods target = FileDirectoryMethods;

			if (target == null)
			{
				target = this;            
			}

			// The standard namespace URI is resolved through the request's namespace table, so the
			// match holds whatever index the server assigned to that namespace.
			if (methodHandle.MethodDeclarationId.Equals(new ExpandedNodeId(13387, "http://opcfoundation.org/UA/").ToNodeId(context.NamespaceUris)))
			{
				NodeId directoryNodeId;
				// A null variant becomes a null name, which the name check turns into
				// BadInvalidArgument. Any other variant is passed as its ToString text.
				StatusCode result = target.CreateDirectory(context, this, (inputArguments[0].IsNull) ? null : inputArguments[0].ToString(), out directoryNodeId);
				
				if (result.IsGood())
				{
					// Setting by index requires outputArguments to already hold a slot. Outputs
					// are written only for a good result.
					outputArguments[0] = new Variant(directoryNodeId);
				}
				
				return result;
			}

			if (methodHandle.MethodDeclarationId.Equals(new ExpandedNodeId(13390, "http://opcfoundation.org/UA/").ToNodeId(context.NamespaceUris)))
			{
				NodeId fileNodeId;
				uint fileHandle;
				StatusCode result = target.CreateFile(context, this, (inputArguments[0].IsNull) ? null : inputArguments[0].ToString(), inputArguments[1].ToBoolean(), out fileNodeId, out fileHandle);
				
				if (result.IsGood())
				{
					outputArguments[0] = new Variant(fileNodeId);
					outputArguments[1] = new Variant(fileHandle);
				}
				
				return result;
			}

			if (methodHandle.MethodDeclarationId.Equals(new ExpandedNodeId(13393, "http://opcfoundation.org/UA/").ToNodeId(context.NamespaceUris)))
			{
				StatusCode result = target.Delete(context, this, inputArguments[0].ToNodeId());

				return result;
			}

			if (methodHandle.MethodDeclarationId.Equals(new ExpandedNodeId(13395, "http://opcfoundation.org/UA/").ToNodeId(context.NamespaceUris)))
			{
				NodeId newNodeId;
				// The inputs are the object to move or copy, the target directory, the copy flag
				// and the new name; a null new name stays null.
				StatusCode result = target.MoveOrCopy(context, this, inputArguments[0].ToNodeId(), inputArguments[1].ToNodeId(), inputArguments[2].ToBoolean(), (inputArguments[3].IsNull) ? null : inputArguments[3].ToString(), out newNodeId);
				
				if (result.IsGood())
				{
					outputArguments[0] = new Variant(newNodeId);
				}
				
				return result;
			}
			
			// Any method id not matched above is reported as BadMethodInvalid.
			return StatusCodes.BadMethodInvalid;
		}
		#endregion

        #region Public Properties
		/// <summary>
		/// Used to provide implementations for methods.
		/// </summary>
		public IFileDirectoryMethods FileDirectoryMethods { get; set; }
		#endregion
	}

	#region CreateDirectoryRequestEventArgs Class
    /// <summary>
    /// Stores the arguments for the CreateDirectoryRequest event.
    /// </summary>
	public class CreateDirectoryRequestEventArgs : EventArgs
	{
		#region Public Methods
		/// <summary>
		/// Initializes the instance with the specified arguments.
		/// </summary>
		public CreateDirectoryRequestEventArgs(
			RequestContext context,
			FileDirectoryModel parent,
            string newName)
		{
			// StatusCode and NewNodeId are left unset here; they are the handler's outputs.
			Context = context;
			Parent = parent;
            NewName = newName;
		}
		#endregion
		
		#region Public Properties
		/// <summary>
		/// The context for the request.
		/// </summary>
		public RequestContext Context {get; private set;}
		
		/// <summary>
		/// The parent for the method that initiated the request.
		/// </summary>
		public FileDirectoryModel Parent {get; private set;}
        
		/// <summary>
		/// The name to use for the directory.
		/// </summary>
		public string NewName {get; private set;}
        		
		/// <summary>
		/// The result of the operation.
		/// </summary>
		public StatusCode StatusCode {get; set;}
        
		/// <summary>
		/// The nodeId assigned to the directory.
		/// </summary>
		public NodeId NewNodeId {get; set;}
        		
		#endregion
	}
	#endregion

	#region CreateFileRequestEventArgs Class
    /// <summary>
    /// Stores the arguments for the CreateFileRequest event.
    /// </summary>
	public class CreateFileRequestEventArgs : EventArgs
	{
		#region Public Methods
		/// <summary>
		/// Initializes the instance with the specified arguments.
		/// </summary>
		public CreateFileRequestEventArgs(
			RequestContext context,
			FileDirectoryModel parent,
            string newName,
			bool openFile)
		{
			// StatusCode, NewNodeId and FileHandle are left unset here; handlers fill them in.
			Context = context;
			Parent = parent;
            NewName = newName;
			OpenFile = openFile;
		}
		#endregion
		
		#region Public Properties
		/// <summary>
		/// The context for the request.
		/// </summary>
		public RequestContext Context {get; private set;}
		
		/// <summary>
		/// The parent directory for the file to create.
		/// </summary>
		public FileDirectoryModel Parent {get; private set;}
        
		/// <summary>
		/// The name to use for the new file.
		/// </summary>
		public string NewName {get; private set;}
        
		/// <summary>
		/// Whether the file be opened when the method completes.
		/// </summary>
		public bool OpenFile {get; private set;}
        
		/// <summary>
		/// The result of the operation.
		/// </summary>
		public StatusCode StatusCode {get; set;}
        
		/// <summary>
		/// The nodeId assigned to the file.
		/// </summary>
		public NodeId NewNodeId {get; set;}
        
		/// <summary>
		/// The handle to use for read/write operations.
		/// </summary>
		public uint FileHandle {get; set;}
		#endregion
	}
	#endregion

	#region DeleteFileRequestEventArgs Class
    /// <summary>
    /// Stores the arguments for the DeleteFileRequest event.
    /// </summary>
	public class DeleteFileRequestEventArgs : EventArgs
	{
		#region Public Methods
		/// <summary>
		/// Initializes the instance with the specified arguments.
		/// </summary>
		public DeleteFileRequestEventArgs(
			RequestContext context,
			FileDirectoryModel parent,
			NodeId fileToDelete)
		{
			// Only StatusCode is an output; a delete returns no node id.
			Context = context;
			Parent = parent;
			FileToDelete = fileToDelete;
		}
		#endregion
		
		#region Public Properties
		/// <summary>
		/// The context for the request.
		/// </summary>
		public RequestContext Context {get; private set;}
		
		/// <summary>
		/// The parent directory for the file to delete.
		/// </summary>
		public FileDirectoryModel Parent {get; private set;}
        
		/// <summary>
		/// The file to delete.
		/// </summary>
		public NodeId FileToDelete {get; private set;}
        
		/// <summary>
		/// The result of the operation.
		/// </summary>
		public StatusCode StatusCode {get; set;}
		#endregion
	}
	#endregion

	#region MoveFileRequestEventArgs Class
    /// <summary>
    /// Stores the arguments for the MoveFileRequest event.
    /// </summary>
	public class MoveFileRequestEventArgs : EventArgs
	{
		#region Public Methods
		/// <summary>
		/// Initializes the instance with the specified arguments.
		/// </summary>
		public MoveFileRequestEventArgs(
			RequestContext context,
			FileDirectoryModel parent,
            NodeId fileToMove,
            NodeId targetDirectory,
            string newName,
            bool makeCopy)
		{
			// MakeCopy false means the object is moved rather than copied; NewName may be null.
			Context = context;
			Parent = parent;
			FileToMove = fileToMove;
			TargetDirectory = targetDirectory;
			NewName = newName;
			MakeCopy = makeCopy;
		}
		#endregion
		
		#region Public Properties
		/// <summary>
		/// The context for the request.
		/// </summary>
		public RequestContext Context {get; private set;}
		
		/// <summary>
		/// The parent of the file or folder to move.
		/// </summary>
		public FileDirectoryModel Parent {get; private set;}
        
		/// <summary>
		/// The file to move/copy.
		/// </summary>
		public NodeId FileToMove {get; private set;}
        
		/// <summary>
		/// The target directory.
		/// </summary>
		public NodeId TargetDirectory {get; private set;}
        
		/// <summary>
		/// A new name to assign to the file/directory at the end of the operation.
		/// </summary>
		public string NewName {get; private set;}
        
		/// <summary>
		/// Whether the file be copied to the new folder.
		/// </summary>
		public bool MakeCopy {get; private set;}
        
		/// <summary>
		/// The result of the operation.
		/// </summary>
		public StatusCode StatusCode {get; set;}
        
		/// <summary>
		/// The nodeId assigned to the file.
		/// </summary>
		public NodeId NewNodeId {get; set;}
		#endregion
	}
	#endregion
}
