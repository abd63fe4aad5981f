using System;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    #region DialogConditionModel Interface
    #if (!OPCUA_EXCLUDE_DialogConditionModel)
    /// <summary>
    /// A set of methods for a DialogConditionModel.
    /// </summary>
    public interface IDialogConditionMethods : IConditionMethods
    {
        /// <summary>
        /// A method invoked when the DialogCondition object's Respond method is called.
        /// </summary>		
        StatusCode Respond(RequestContext context, DialogConditionModel model, Int32 SelectedResponse);
    }
    #endif
    #endregion
}
