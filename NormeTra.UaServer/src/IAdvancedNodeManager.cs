using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    /// <summary>
    /// Provides methods used by the Server Model Manager to provide optimized read and write methods.
    /// </summary>
    public interface IAdvancedNodeManager
    {
        /// <summary>
        /// Gets the bit mask that identifies which methods are implemented.
        /// </summary>
        AdvancedNodeManagerMethods SupportedMethods { get; }

        /// <summary>
        /// Returns an optimized representation of the node's metadata.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="browseHandle">The browse handle.</param>
        /// <param name="fieldsToReturn">The fields to return.</param>
        /// <param name="nodeClassFilter">The desired node class.</param>
        NodeMetadata GetNodeMetadata(
            RequestContext context, 
            BrowseHandle browseHandle,
            NodeMetadataMask fieldsToReturn,
            NodeClass nodeClassFilter);

        /// <summary>
        /// Returns the attributes specified by the node handle.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="browseHandle">The browse handle.</param>
        /// <param name="expectedNodeClass">The expected node class.</param>
        Node GetNodeAttributes(
            RequestContext context, 
            BrowseHandle browseHandle,
            NodeClass expectedNodeClass);

        /// <summary>
        /// Reads a node's attribute.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="nodeHandle">The node handle.</param>
        DataValue ReadAttribute(
            RequestContext context,
            NodeAttributeHandle nodeHandle);

        /// <summary>
        /// Reads a value of a property attribute.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="nodeHandle">The node handle.</param>
        /// <param name="componentName">Name of the component.</param>
        /// <param name="defaultValue">The default value.</param>
        T ReadValue<T>(
            RequestContext context,
            NodeAttributeHandle nodeHandle,
            QualifiedName componentName,
            T defaultValue);
        
        /// <summary>
        /// Reads a value of a member of the variable.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="nodeHandle">The node handle.</param>
        /// <param name="browsePath">The browse path.</param>
        /// <param name="defaultValue">The default value.</param>
        T ReadValue<T>(
            RequestContext context,
            NodeAttributeHandle nodeHandle,
            QualifiedName[] browsePath,
            T defaultValue);

        /// <summary>
        /// Writes a node's attribute.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="nodeHandle">The node handle.</param>
        /// <param name="valueToWrite">The value to write.</param>
        StatusCode? WriteAttribute(
            RequestContext context,
            NodeAttributeHandle nodeHandle,
            Variant valueToWrite);

        /// <summary>
        /// Writes a value to a property attribute.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="nodeHandle">The node handle.</param>
        /// <param name="componentName">Name of the component.</param>
        /// <param name="valueToWrite">The value to write.</param>
        StatusCode WriteValue(
            RequestContext context,
            NodeAttributeHandle nodeHandle,
            QualifiedName componentName,
            Variant valueToWrite);

        /// <summary>
        /// Writes a value to a member of the variable.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="nodeHandle">The node handle.</param>
        /// <param name="browsePath">The browse path.</param>
        /// <param name="valueToWrite">The value to write.</param>
        StatusCode WriteValue(
            RequestContext context,
            NodeAttributeHandle nodeHandle,
            QualifiedName[] browsePath,
            Variant valueToWrite);
    }
}
