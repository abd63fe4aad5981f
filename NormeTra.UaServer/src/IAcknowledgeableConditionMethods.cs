using System;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    /// <summary>
    /// A set of methods for a AcknowledgeableConditionModel.
    /// </summary>
    public interface IAcknowledgeableConditionMethods : IConditionMethods
    {
        /// <summary>
        /// A method invoked when the Acknowledgeable object's Acknowledge method is called.
        /// </summary>		
        StatusCode Acknowledge(RequestContext context, AcknowledgeableConditionModel model, Byte[] EventId, LocalizedText Comment);

        #region UaVersion >= 220
        /// <summary>
        /// A method invoked when the Acknowledgeable object's Confirm method is called.
        /// </summary>		
        StatusCode Confirm(RequestContext context, AcknowledgeableConditionModel model, Byte[] EventId, LocalizedText Comment);
        #endregion
    }
}
