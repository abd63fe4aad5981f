using System;
using System.Collections.Generic;

namespace NormeTra.UaServer
{
    #region CallMethodEventHandler Delegate
    /// <summary>
    /// The delegate used to handle method calls.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="methodHandle">The method handle.</param>
    /// <param name="inputArguments">The input arguments.</param>
    /// <param name="inputArgumentResults">The input argument results.</param>
    /// <param name="outputArguments">The output arguments.</param>
    public delegate NormeTra.UaBase.StatusCode CallMethodEventHandler(RequestContext context, MethodHandle methodHandle, IList<NormeTra.UaBase.Variant> inputArguments, List<NormeTra.UaBase.StatusCode> inputArgumentResults, List<NormeTra.UaBase.Variant> outputArguments);
    #endregion
}
