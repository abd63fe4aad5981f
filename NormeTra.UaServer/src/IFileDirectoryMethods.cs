using System;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    #region FileDirectoryModel Interface
    #if (!OPCUA_EXCLUDE_FileDirectoryModel)
    /// <summary>
    /// A set of methods for the FileDirectoryModel.
    /// </summary>
    public interface IFileDirectoryMethods
    {
        /// <summary>
        /// A method invoked when the FileDirectory object's CreateDirectory method is called.
        /// </summary>		
        StatusCode CreateDirectory(RequestContext context, FileDirectoryModel model, String DirectoryName, out NodeId DirectoryNodeId);        

        /// <summary>
        /// A method invoked when the FileDirectory object's CreateFile method is called.
        /// </summary>		
        StatusCode CreateFile(RequestContext context, FileDirectoryModel model, String FileName, Boolean RequestFileOpen, out NodeId FileNodeId, out UInt32 FileHandle);        

        /// <summary>
        /// A method invoked when the FileDirectory object's Delete method is called.
        /// </summary>		
        StatusCode Delete(RequestContext context, FileDirectoryModel model, NodeId ObjectToDelete);

        /// <summary>
        /// A method invoked when the FileDirectory object's MoveOrCopy method is called.
        /// </summary>		
        StatusCode MoveOrCopy(RequestContext context, FileDirectoryModel model, NodeId ObjectToMoveOrCopy, NodeId TargetDirectory, Boolean CreateCopy, String NewName, out NodeId NewNodeId);
    }
    #endif
    #endregion
}
