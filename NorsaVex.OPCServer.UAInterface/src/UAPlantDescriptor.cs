using System;
using System.Collections.Generic;
using System.Net;
using NorsaVex.OPCServer.UAInterface;

namespace NorsaVex.OPCServer.UAInterface
{
	/// <summary>
	///     Container for type UAPlantDescriptor.
	/// </summary>
	public class UAPlantDescriptor
	{
		/// <summary>
		///     The plant name.
		/// </summary>
		public String PlantName  { get; set; }
		/// <summary>
		///     The plant's remote endpoint (cvm).
		/// </summary>
		public IPEndPoint RemoteEndPoint  { get; set; }
		/// <summary>
		///     The plant's local endpoint (pc).
		/// </summary>
		public IPEndPoint LocalEndPoint  { get; set; }
		/// <summary>
		///     The list of model reference ids of system alarms.
		/// </summary>
		public List<UInt32> SystemAlarmIds  { get; set; }
		/// <summary>
		///     The connected flag.
		/// </summary>
		public Boolean Connected  { get; set; }
		/// <summary>
		///     Default constructor.
		/// </summary>
		public UAPlantDescriptor()
		{
			// Starts with no endpoints, no alarm list and not connected; SystemAlarmIds stays null
			// rather than empty, so readers must check for null before iterating.
			PlantName = String.Empty;
			RemoteEndPoint = null;
			LocalEndPoint = null;
			Connected = false;
			SystemAlarmIds = null;
		} // End of UAPlantDescriptor
		
	} // End of UAPlantDescriptor 
} // End of namespace NorsaVex.OPCServer.UAInterface
