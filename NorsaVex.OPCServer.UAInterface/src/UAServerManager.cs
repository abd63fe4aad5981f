/*
 * Extends the server manager so that its own node manager is built only after the root node
 * manager has started, and hands it the two flags given at construction.
 */
using NormeTra.UaBase;
using NormeTra.UaServer;
using NorsaVex.OPCServer.UAInterface;

namespace NorsaVex.OPCServer.UAInterface
{
	public class UAServerManager : ServerManager
	{
		public UANodeManager NodeMng { get; private set; }

		private bool extendedAddressSpace;
		private bool simulationSupport;
		
		public UAServerManager(bool extendedAddressSpace, bool simulationSupport) {
            this.extendedAddressSpace = extendedAddressSpace;
            this.simulationSupport = simulationSupport;
            // NodeMng stays null until the root start callback runs, so callers must expect null
            // before then.
            NodeMng = null;
		}
		
		protected override void OnRootNodeManagerStarted(RootNodeManager nodeManager)
		{
            Logger.Log.Debug("creating node managers");
            NodeMng = new UANodeManager(this, extendedAddressSpace, simulationSupport);
            NodeMng.Startup();
    	}
   }
}
