using System;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    #region FileModel Interface
    #if (!OPCUA_EXCLUDE_FileModel)
    /// <summary>
    /// A set of methods for the FileModel.
    /// </summary>
    public interface IFileMethods
    {
        /// <summary>
        /// A method invoked when the File object's Close method is called.
        /// </summary>		
        StatusCode Close(RequestContext context, FileModel model, UInt32 FileHandle);

        /// <summary>
        /// A method invoked when the File object's GetPosition method is called.
        /// </summary>		
        StatusCode GetPosition(RequestContext context, FileModel model, UInt32 FileHandle, out UInt64 Position);

        /// <summary>
        /// A method invoked when the File object's Open method is called.
        /// </summary>		
        StatusCode Open(RequestContext context, FileModel model, Byte Mode, out UInt32 FileHandle);

        /// <summary>
        /// A method invoked when the File object's Read method is called.
        /// </summary>		
        StatusCode Read(RequestContext context, FileModel model, UInt32 FileHandle, Int32 Length, out Byte[] Data);        

        /// <summary>
        /// A method invoked when the File object's SetPosition method is called.
        /// </summary>		
        StatusCode SetPosition(RequestContext context, FileModel model, UInt32 FileHandle, UInt64 Position);

        /// <summary>
        /// A method invoked when the File object's Write method is called.
        /// </summary>		
        StatusCode Write(RequestContext context, FileModel model, UInt32 FileHandle, Byte[] Data);
    }
    #endif
    #endregion
}
