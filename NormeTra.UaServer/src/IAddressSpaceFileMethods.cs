using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    #region AddressSpaceFileModel Interface
    #if (!OPCUA_EXCLUDE_AddressSpaceFileModel)
    /// <summary>
    /// A set of methods for the AddressSpaceFileModel.
    /// </summary>
    public interface IAddressSpaceFileMethods : IFileMethods
    {
        /// <summary>
        /// A method invoked when the AddressSpaceFile object's ExportNamespace method is called.
        /// </summary>		
        StatusCode ExportNamespace(RequestContext context, AddressSpaceFileModel model);
    }
    #endif
    #endregion
}
