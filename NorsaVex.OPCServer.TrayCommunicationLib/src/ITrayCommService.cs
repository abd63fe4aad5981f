/*
 * Declares a duplex WCF contract that requires a session. The client opens the session with
 * connect, polls state, logs or status, and ends with disconnect. Meanwhile the service pushes log
 * events and check calls through the one-way callback interface.
 */
using System.ServiceModel;
using System.Collections.Generic;

namespace NorsaVex.OPCServer.TrayCommunicationLib
{
    public interface ITrayCommCallbacks
    {
        [OperationContract(IsOneWay = true)]
        void OnLogEvent(TrayCommLogEvent logEvent);

        [OperationContract(IsOneWay = true)]
        void OnCheckCallback();
    }

    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(ITrayCommCallbacks))]
    public interface ITrayCommService
    {
        [OperationContract(IsOneWay = true, IsInitiating = true, IsTerminating = false)]
        void connect();

        /// <summary>
        /// This is the terminating call, so the session closes once it runs and gives the caller no
        /// reply.
        /// </summary>
        [OperationContract(IsOneWay = true, IsInitiating = false, IsTerminating = true)]
        void disconnect();

        [OperationContract]
        bool IsWorking();

        [OperationContract]
        List<TrayCommLogEvent> getLogEvents();

        [OperationContract]
        TrayComOPCServerStatus getOPCServerStatus();

        [OperationContract]
        void logSystemInfo();
    }
}
