/*
 * Keeps a server address space in step with plants reported over remote CVM connections, and
 * serves their live values from in-memory caches. Startup registers two namespaces, imports a node
 * set and creates the 'Plants' folder, which addPlant passes to the parser as the parent of each
 * plant subtree. processPlant decides for each structure id whether a plant is added, updated or
 * removed, and keeps PlantCache (plant descriptors) and ValueCaches (one value dictionary per
 * structure id) in step with the node tree. updateValueCache and signalCVMConnectionState write
 * DataValues into those dictionaries. The overridden Read answers client reads by looking up the
 * cache address stored on each variable's node handle. The outer ValueCaches dictionary is guarded
 * by valueCachesLock, while each inner dictionary is concurrent and is read and written without
 * that lock.
 */
using NorsaVex.CVM.Services.Background.OPCExport.DataTransfer;
using NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Net;
using NormeTra.UaBase;
using NormeTra.UaServer;
using System.Diagnostics;

namespace NorsaVex.OPCServer.UAInterface
{
    /// <summary>
    /// Represents a node manager for standard nodes.
    /// </summary>
    public class UANodeManager : BaseNodeManager
    {
        /// <summary>
        /// Builds and updates plant subtrees. It is created once in the constructor with a
        /// reference back to this manager, and addPlant reads its SystemAlarmIds list right after
        /// addNodes to record the plant's system alarm ids.
        /// </summary>
        private UAAddressSpaceParser parser;
        /// <summary>
        /// Guards only the outer ValueCaches dictionary, which is a plain Dictionary. Code takes
        /// the lock just long enough to add, remove or fetch one inner cache, then works on that
        /// ConcurrentDictionary outside the lock. It is internal, so other types in the assembly
        /// can take the same lock.
        /// </summary>
        internal readonly object valueCachesLock = new();
        /// <summary>
        /// Namespace URI registered in Startup. Its index becomes InstanceNamespaceIndex, the
        /// namespace of the 'Plants' folder and of every node made by createNode.
        /// </summary>
        private const string NAMESPACE_URI = "http://www.norsavex.com/Compass6000OPCUAServer";

        #region Properties

        /// <summary>
        /// Both indexes stay 0 until Startup assigns them from AddNamespaceUri, so node ids and
        /// browse names built before that use namespace 0.
        /// </summary>
        public ushort InstanceNamespaceIndex { get; set; }
        /// <summary>
        /// Namespace of the imported types. createNode builds type definition ids in it and
        /// setVariableValue qualifies child browse names with it, while node ids themselves use
        /// InstanceNamespaceIndex.
        /// </summary>
        public ushort TypeNamespaceIndex { get; set; }
        /// <summary>
        /// Plant descriptors keyed by structure id. processPlant treats the key as the plant's
        /// identity and the descriptor's PlantName as a check that must match; a new plant is added
        /// only if its name is not already used by any entry.
        /// </summary>
        public ConcurrentDictionary<UInt64, UAPlantDescriptor> PlantCache { get; set; }

        // structure id => dictionary of all values of a CVM ; key = node id
        public Dictionary<ulong, ConcurrentDictionary<uint, DataValue>> ValueCaches { get; private set; }
        /// <summary>
        /// The 'Plants' folder created in Startup. It stays null if Startup failed, and addPlant
        /// passes it as the parent of each new plant subtree.
        /// </summary>
        public ObjectNode RootNode { get; private set; }
        #endregion

        #region Constructor, Destructor, Initialization
        /// <summary>
        /// Initializes a new instance of the <see cref="UANodeManager"/> class.
        /// </summary>
        /// <param name="server">The server.</param>
        /// <param name="extendedAddressSpace">creates the extended address space</param>
        /// <param name="simulationSupport">enables simulation support</param>
        public UANodeManager(ServerManager server, bool extendedAddressSpace, bool simulationSupport)
            : base(server, Array.Empty<string>())
        {
            RootNode = null;
            PlantCache = new ConcurrentDictionary<ulong, UAPlantDescriptor>();
            ValueCaches = new Dictionary<ulong, ConcurrentDictionary<uint, DataValue>>();
            // Created while both namespace indexes are still 0; the two flags are only passed
            // through to the parser.
            parser = new UAAddressSpaceParser(this, extendedAddressSpace, simulationSupport);
            // Placeholders that Startup overwrites with the registered namespace indexes.
            InstanceNamespaceIndex = 0;
            TypeNamespaceIndex = 0;
        }

        /// <summary>
        /// creates base folders of UA address space and intitializes type namespace
        /// </summary>
        public override void Startup()
        {
            // Any exception in the steps below is logged and swallowed. A failed startup therefore
            // leaves RootNode null, and possibly the indexes 0, without the caller being told.
            try
            {
                Logger.Log.Debug("starting node manager");
                base.Startup();

                // setup the namespaces
                InstanceNamespaceIndex = AddNamespaceUri(NAMESPACE_URI);
                // The instance namespace has to be registered before the 'Plants' settings below,
                // because the folder's node id and browse name take InstanceNamespaceIndex.
                TypeNamespaceIndex = AddNamespaceUri("http://www.norsavex.com/OPCServer/");

                // import the UANodeSet
                ImportUaNodeset(Assembly.GetEntryAssembly(), "UAInterface.xml");

                // Create folder 'Plants'
                CreateObjectSettings settings = new CreateObjectSettings
                {
                    ParentNodeId = ObjectIds.ObjectsFolder,
                    ReferenceTypeId = ReferenceTypeIds.Organizes,
                    RequestedNodeId = new NodeId("Plants", InstanceNamespaceIndex),
                    BrowseName = new QualifiedName("Plants", InstanceNamespaceIndex),
                    TypeDefinitionId = ObjectTypeIds.FolderType,
                    ParentAsOwner = true,
                };

                // The folder gets the string id 'Plants' in the instance namespace and is
                // organized under the standard Objects folder. Every plant subtree is later
                // created beneath it.
                RootNode = CreateObject(Server.DefaultRequestContext, settings);
                Logger.Log.Debug("node manager has been started");
            }
            catch (Exception e)
            {
                // The log text is built from the current method name, taken from a StackFrame,
                // plus the exception's type, source and message. The same pattern recurs in the
                // other catch blocks.
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " + e.GetType()?.ToString() + " from " + e.Source + ": " + e.Message);
            }
        }

        /// <summary>
        /// shutdown the UA node manager and deletes all plants
        /// </summary>
        public override void Shutdown()
        {
            try
            {
                Logger.Log.Debug("trying to stop node manager");
                // The base shutdown runs first, then deleteAllPlants removes each plant's nodes
                // and both cache entries. Both calls sit in one try, so an exception in
                // base.Shutdown skips the plant cleanup.
                base.Shutdown();
                deleteAllPlants();
                Logger.Log.Debug("node manager has been stopped successfully");
            }
            catch (Exception e)
            {
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " + e.GetType()?.ToString() + " from " + e.Source + ": " + e.Message);
            }
        }

        #endregion

        #region Public surface of UANodemanager
        /// <summary>
        /// processes a plant node
        /// : parses a plant subtree and adds it to the UA address space, remembers the plant in the CVM cache collection 
        /// : or removes it, if the plant has no subtree
        /// </summary>
        /// <param name="plantNode">plant node</param>
        /// <param name="remoteEndPoint"></param>
        /// <param name="localEndPoint"></param>
        /// <returns>true if error encountered</returns>
        public bool processPlant(OPCExportPlantNode plantNode, IPEndPoint remoteEndPoint, IPEndPoint localEndPoint)
        {
            // Starts as true, meaning error. Only a successful add, update or delete clears it, so
            // a null parser, a name mismatch, a childless new plant or a duplicate name all return
            // true.
            bool errors = true;
            if (parser != null)
            {
                UInt64 structureId = plantNode.StructureId;
                string plantName = plantNode.Caption;

                // A known structure id means an update or a removal. Example: with id 7 cached as
                // 'A', an incoming node 7 'A' with three children goes to updatePlant, the same
                // node with no children goes to deletePlant, and a node 7 named 'B' is rejected.
                if (PlantCache.ContainsKey(structureId))  // indexed search in Cache for existing Plants
                {
                    if (PlantCache[structureId].PlantName == plantName)
                    {
                        if (plantNode.Children.Count > 0)
                        {
                            errors = updatePlant(plantNode, remoteEndPoint, localEndPoint);
                        }
                        else
                        {   // update plant without children => remove plant
                            errors = deletePlant(plantNode);
                        }
                    }
                    else 
                    {
                        Logger.Log.Error("wrong plant name");
                    }
                }
                else  // meaning: new plant
                      // this means: a plant, that is new for its CVM or a new CVM
                {
                    // For an unknown structure id, the caption must not already belong to another
                    // structure id, because deleteNodeTree finds a plant's root node by caption
                    // alone.
                    if (!plantCacheContainsPlant(plantName))
                    {
                        if (plantNode.Children.Count > 0)
                        {
                            errors = addPlant(plantNode, remoteEndPoint, localEndPoint);
                            if (errors)
                            { 
                                // A failed add can leave a value cache, a PlantCache entry or part
                                // of the node tree behind, and deletePlant removes all three. Its
                                // own result is ignored, so the call still reports the original
                                // error.
                                deletePlant(plantNode);
                            }
                        }
                        else
                        {   // do not add plant without children
                            Logger.Log.Error("cannot add plant without children");
                        }
                    }
                    else
                        Logger.Log.Error("plantname must be unique");
                }
            }
            // True means the plant was not processed; false means the add, update or delete
            // completed.
            return errors;
        }

        /// <summary>
        /// deletes all plants
        /// </summary>
        public void deleteAllPlants()
        {
            UAPlantDescriptor plant;

            // Enumerating a ConcurrentDictionary does not throw when entries are removed during
            // the loop, so each plant is removed while iterating. For each plant the node tree
            // goes first, then its value cache under the lock, then the descriptor.
            foreach (var plant_entry in PlantCache)
            {
                deleteNodeTree(plant_entry.Value.PlantName);
                lock (valueCachesLock) ValueCaches.Remove(plant_entry.Key);
                PlantCache.TryRemove(plant_entry.Key, out plant);
            }
        }

        /// <summary>
        /// Gets the plant list of addressspace to be able to display plant addresspace routes
        /// </summary>
        /// <returns></returns>
        public List<UAPlantDescriptor> getPlantDescriptors()
        {
            // Returns a new list that holds the same descriptor objects. Callers can iterate it
            // while PlantCache changes, but edits made to a descriptor are shared with the cache.
            List<UAPlantDescriptor> plant_list = new();

            foreach (UAPlantDescriptor plantDescriptor in PlantCache.Values)
            {
                plant_list.Add(plantDescriptor);
            }

            return plant_list;
        }

        /// <summary>
        /// test UA internal client, browses down to last leaf => UAPLantCacheAddr
        /// </summary>
        /// <param name="plantName">plant name</param>
        public void testrecursion(string plantName)
        {
            NodeAttributeHandle plantCacheEntry;

            try
            {
                // Browses forward hierarchical references, subtypes included, from the node whose
                // string id is plantName in DefaultNamespaceIndex. Only the direct targets
                // returned by this one Browse call are visited.
                ServerInternalClient client = Server.InternalClient;
                RequestContext context = Server.DefaultRequestContext;

                BrowseDescription browseDescription = new()
                {
                    BrowseDirection = BrowseDirection.Forward,
                    NodeId = new NodeId(plantName, DefaultNamespaceIndex),
                    ReferenceTypeId = ReferenceTypeIds.HierarchicalReferences,
                    IncludeSubtypes = true,
                    // ResultMask not used
                };

                // browse all nodes in the service result.
                List<ReferenceDescription> references = client.Browse(context, null, browseDescription);
                // An exception anywhere stops the walk; the catch logs it and the remaining
                // references are skipped.
                foreach (ReferenceDescription reference in references)
                {
                    // Only variables are inspected. For each one, the handle's UserData shows
                    // whether a read would be served from a value cache.
                    if (reference.NodeClass == NodeClass.Variable)
                    {
                        // The handle is looked up through the server's root node manager. Its
                        // UserData is the same UACacheAddress that Read uses to find a cached
                        // value.
                        Server.RootNodeManager.GetNodeHandle(Server.DefaultRequestContext, (NodeId)reference.NodeId, Attributes.Value, out plantCacheEntry);

                        UACacheAddress uAValueCacheAddr = plantCacheEntry.UserData as UACacheAddress;

                        if (uAValueCacheAddr != null) {
                            Logger.Log.Info(string.Format("name: {0}, cacheaddress: {1}", reference.NodeId.ToString(), uAValueCacheAddr.ValueId));

                        } else
                        {
                            Logger.Log.Info(string.Format("name: {0}, no cacheaddress", reference.NodeId.ToString()));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log.Error("Errors during looping through plant,  " +
                    "Exception: " + e.GetType()?.ToString() + " from " + e.Source + ": " + e.Message);
            }
        }

        /// <summary>
        /// Marks the plant served by remoteEndPoint as connected or disconnected and rewrites its
        /// cached values to match. On disconnect every cached value becomes BadCommunicationError;
        /// on reconnect the consolidated system alarms are recalculated. In both cases the slot at
        /// offset 2^24 of each system alarm id is set to the inverse of the state, so it reads true
        /// while the connection is down.
        /// </summary>
        public void signalCVMConnectionState(IPEndPoint remoteEndPoint, bool connectionState)
        {
            Logger.Log.Debug($"trying to signal CVM connection state, remote endpoint: {remoteEndPoint.ToString()}, connection state: {connectionState}");
            // The loop stops at the first plant whose RemoteEndPoint == remoteEndPoint (see the
            // break below), so at most one plant is updated per call.
            foreach (ulong structureId in PlantCache.Keys)

                if (PlantCache[structureId].RemoteEndPoint == remoteEndPoint)
                {
                    PlantCache[structureId].Connected = connectionState;
                    parser.setEndPointInfo(PlantCache[structureId].PlantName, remoteEndPoint, connectionState);

                    ConcurrentDictionary<uint, DataValue> valueCache;
                    // Throws KeyNotFoundException if the plant has a descriptor but no value
                    // cache. The method has no catch, so the exception reaches the caller.
                    lock (valueCachesLock) valueCache = ValueCaches[structureId];

                    if (connectionState == false)  // this will set all values to bad
                    {
                        // mark all values as bad
                        foreach (var val in valueCache)
                        {
                            // Each entry is replaced with a BadCommunicationError value stamped
                            // with local time. Writing through the indexer while enumerating the
                            // ConcurrentDictionary does not throw.
                            valueCache[val.Key] = new DataValue(StatusCodes.BadCommunicationError) { SourceTimestamp = DateTime.Now };
                        }
                    }
                    else
                    {   // on reconnect, the plant needs to be updated, but all values are normal
                        // For each system alarm id, the five source slots at offsets 2^20 to 2^24
                        // are gathered and OR-combined into the slot at 2^25. Example: id 3 reads
                        // keys 1048579, 2097155, 4194307, 8388611 and 16777219, then writes
                        // 33554435. A missing key throws to the caller.
                        foreach (uint id in PlantCache[structureId].SystemAlarmIds)
                        {
                            //recalculate connection system alarm
                            List<DataValue> sysAlarms = new()
                            {
                                valueCache[(uint)Math.Pow(2, 20) + id],
                                valueCache[(uint)Math.Pow(2, 21) + id],
                                valueCache[(uint)Math.Pow(2, 22) + id],
                                valueCache[(uint)Math.Pow(2, 23) + id],
                                valueCache[(uint)Math.Pow(2, 24) + id]
                            };
                            valueCache[(uint)Math.Pow(2, 25) + id] = getConsolidatedAlarm(sysAlarms);
                        }
                    }

                    // This runs after the recalculation above, so the consolidated slot at 2^25 is
                    // computed from the 2^24 slot's earlier value until the next recalculation.
                    foreach (uint id in PlantCache[structureId].SystemAlarmIds)
                    {
                        // Written with Good status in both states. The value is !connectionState:
                        // true after a disconnect, false after a reconnect.
                        valueCache[(uint)Math.Pow(2, 24) + id] = new DataValue(!connectionState) { SourceTimestamp = DateTime.Now, StatusCode = StatusCodes.Good };
                    }

                    break;
                }
        }

        /// <summary>
        /// creates an branche node of address space (parser helper method)
        /// </summary>
        /// <param name="fullName">full name in UA address space</param>
        /// <param name="shortName">short name in UA address space</param>
        /// <param name="description">description</param>
        /// <param name="typeId">type id of to be created UA node object</param>
        /// <param name="parentNodeId">node id of parents node</param>
        /// <returns></returns>
        public ObjectNode createNode(string fullName, string shortName, string description,
                                                uint typeId, NodeId parentNodeId)
        {
            // Stays null if CreateObject throws. The exception is only logged, so callers must
            // check for null.
            ObjectNode node = null;

            try
            {
                // The node id uses fullName and the browse name uses shortName, both in the
                // instance namespace; the type definition is a numeric id in the type namespace.
                // Example: fullName 'Plant1.Motor' with shortName 'Motor' gives the string node id
                // 'Plant1.Motor', shown as 'Motor'.
                CreateObjectSettings settings = new()
                {
                    ParentNodeId = parentNodeId,
                    ReferenceTypeId = ReferenceTypeIds.Organizes,
                    RequestedNodeId = new NodeId(fullName, InstanceNamespaceIndex),
                    BrowseName = new QualifiedName(shortName, InstanceNamespaceIndex),
                    Description = description,
                    TypeDefinitionId = new NodeId(typeId, TypeNamespaceIndex),
                    ParentAsOwner = true,
                };

                node = CreateObject(Server.DefaultRequestContext, settings);
            }
            catch (Exception e)
            {
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " + e.GetType()?.ToString() + " from " + e.Source + ": " + e.Message);
            }
            return node;
        }

        /// <summary>
        /// sets value in cache data, this means value in UA address space is updated and a status change is signalled
        /// </summary>
        /// <param name="fullName">full name of parent object node</param>
        /// <param name="browseName">browse name of wertiable</param>
        /// <param name="value">value of variable</param>
        public void setVariableValue(string fullName, string browseName, Variant value)
        {
            // The parent is addressed by its string id in the instance namespace, and the child
            // variable by its browse name in the type namespace.
            NodeId parentNodeId = new(fullName, InstanceNamespaceIndex);
            SetVariableDefaultValue(parentNodeId,
                                new QualifiedName(browseName, TypeNamespaceIndex), value);
            // Subscribers are notified through a node id rebuilt from the parent full name, a dot
            // and the browse name, so this relies on the child variable's string id having that
            // form. Example: 'Plant1.Motor' and 'Speed' report on 'Plant1.Motor.Speed'.
            reportDataChanges(fullName + "." + browseName);
        }

        public void setVariableValue(NodeId nodeId, string browseName, Variant value)
        {
            SetVariableDefaultValue(nodeId, new QualifiedName(browseName, TypeNamespaceIndex), value);
            // Same notification scheme as the overload above, but the parent NodeId's identifier,
            // as text, takes the place of the full name.
            reportDataChanges(nodeId.Identifier?.ToString() + "." + browseName);
        }

        public void setVariableValue(NodeId nodeId, Variant value)
        {
            // Here the variable itself is addressed, so its own handle is fetched directly instead
            // of rebuilding a name.
            SetVariableDefaultValue(nodeId, value);
            NodeAttributeHandle entry;
            GetNodeHandle(Server.DefaultRequestContext, nodeId, Attributes.Value, out entry);
            ReportDataChanges(Server.DefaultRequestContext, entry);
        }

        /// <summary>
        /// extract values of cvm value cache and updates ua address space
        /// </summary>
        /// <param name="values"></param>
        public void updateValueCache(byte[] values)
        {
            // Deserializes one transfer container for a single structure id and writes its
            // samples, alarms, system alarms and machine states into that CVM's value cache.
            // Processing stops at the first id not present in the cache. The catch then marks
            // every value of this cache BadDataUnavailable, including values already updated from
            // this container.
            OPCExportDynamicsTransferContainer container = OPCExportDynamicsTransferContainer.Deserialize(values);

            var structureId = container.StructureId;

            ConcurrentDictionary<uint, DataValue> valueCache;
            // This lookup comes before the try, so an unknown structure id throws
            // KeyNotFoundException to the caller instead of invalidating a cache.
            lock (valueCachesLock) valueCache = ValueCaches[structureId];  // value cache of cvm

            try
            {
                foreach (OPCSampleValue sampleValue in container.SampleValues)
                {
                    // Sample ids are used as cache keys unchanged. Only ids already present may be
                    // written, so a container can never add new entries.
                    if (valueCache.ContainsKey(sampleValue.Id))
                    {
                        // Quality maps to status: Good keeps the value and timestamp with status
                        // Good; Bad becomes BadNoData and any other quality becomes Bad, both
                        // keeping only the sample timestamp.
                        switch (sampleValue.Quality)
                        {
                            case OPCQuality.Good:
                                valueCache[sampleValue.Id] = new DataValue(sampleValue.Value) { SourceTimestamp = sampleValue.Timestamp, StatusCode = StatusCodes.Good };
                                break;
                            case OPCQuality.Bad:
                                valueCache[sampleValue.Id] = new DataValue(StatusCodes.BadNoData) { SourceTimestamp = sampleValue.Timestamp };
                                break;
                            default:
                                valueCache[sampleValue.Id] = new DataValue(StatusCodes.Bad) { SourceTimestamp = sampleValue.Timestamp };
                                break;
                        }
                    }
                    else
                        throw new Exception(string.Format("cannot update value: value id {0} not part of address space", sampleValue.Id));
                }

                // Each system alarm id owns six slots at fixed offsets: 2^20 data connection lost,
                // 2^21 CVM system alarm, 2^22 sensor failure, 2^23 channel data quality, 2^24 a
                // slot this method does not write but signalCVMConnectionState sets, and 2^25 the
                // consolidated alarm. Four slots are written here, then the consolidated slot is
                // recomputed from all five sources.
                foreach (OPCSystemAlarmNode sysAlarm in container.SystemAlarmNodes)
                {
                    // Ids up to 65536 (2^16) are accepted; a larger id throws and invalidates the
                    // cache. Example: id 5 stores its data connection lost state under key
                    // 1048581.
                    if (sysAlarm.Id <= Math.Pow(2, 16))
                    {
                        uint valueId;
                        // SystemAlarmDataConnectionLost
                        valueId = (uint)Math.Pow(2, 20) + sysAlarm.Id;
                        // Each of the four sub-alarms carries its own quality. Good stores the
                        // boolean state with its last change time; anything else stores status Bad
                        // with that time.
                        if (valueCache.ContainsKey(valueId))
                        {
                            // part of address space
                            if (sysAlarm.DataConnectionLost.Quality == OPCQuality.Good)
                            {
                                valueCache[valueId] = new DataValue(sysAlarm.DataConnectionLost.State) { SourceTimestamp = sysAlarm.DataConnectionLost.LastChange, StatusCode = StatusCodes.Good };
                            }
                            else
                            {
                                valueCache[valueId] = new DataValue(StatusCodes.Bad) { SourceTimestamp = sysAlarm.DataConnectionLost.LastChange };
                            }
                        }
                        else
                            throw new Exception(string.Format("cannot update DataConnectionLost alarm: alarm id {0} not part of address space", valueId));

                        //SystemAlarmCVMSystemAlarm
                        valueId = (uint)Math.Pow(2, 21) + sysAlarm.Id;
                        if (valueCache.ContainsKey(valueId))
                        {
                            // part of address space
                            if (sysAlarm.CVMSystemAlarm.Quality == OPCQuality.Good)
                            {
                                valueCache[valueId] = new DataValue(sysAlarm.CVMSystemAlarm.State) { SourceTimestamp = sysAlarm.CVMSystemAlarm.LastChange, StatusCode = StatusCodes.Good };
                            }
                            else
                            {
                                valueCache[valueId] = new DataValue(StatusCodes.Bad) { SourceTimestamp = sysAlarm.CVMSystemAlarm.LastChange };
                            }
                        }
                        else
                            throw new Exception(string.Format("cannot update CVMSystemAlarm alarm: alarm id {0} not part of address space", valueId));

                        //SystemAlarmSensorFailureDetected
                        valueId = (uint)Math.Pow(2, 22) + sysAlarm.Id;
                        if (valueCache.ContainsKey(valueId))
                        {
                            // part of address space
                            if (sysAlarm.SensorFailureDetected.Quality == OPCQuality.Good)
                            {
                                valueCache[valueId] = new DataValue(sysAlarm.SensorFailureDetected.State) { SourceTimestamp = sysAlarm.SensorFailureDetected.LastChange, StatusCode = StatusCodes.Good };
                            }
                            else
                            {
                                valueCache[valueId] = new DataValue(StatusCodes.Bad) { SourceTimestamp = sysAlarm.SensorFailureDetected.LastChange };
                            }
                        }
                        else
                            throw new Exception(string.Format("cannot update SensorFailureDetected alarm: alarm id {0} not part of address space", valueId));

                        //SystemAlarmChanelDataQualityIsBad
                        valueId = (uint)Math.Pow(2, 23) + sysAlarm.Id;
                        if (valueCache.ContainsKey(valueId))
                        {
                            // part of address space
                            if (sysAlarm.ChanellDataQualityIsBad.Quality == OPCQuality.Good)
                            {
                                valueCache[valueId] = new DataValue(sysAlarm.ChanellDataQualityIsBad.State) { SourceTimestamp = sysAlarm.ChanellDataQualityIsBad.LastChange, StatusCode = StatusCodes.Good };
                            }
                            else
                            {
                                valueCache[valueId] = new DataValue(StatusCodes.Bad) { SourceTimestamp = sysAlarm.ChanellDataQualityIsBad.LastChange };
                            }
                        }
                        else
                            throw new Exception(string.Format("cannot update ChannelDataQualityIsBad alarm: alarm id {0} not part of address space", valueId));

                        // consolidated system alarm
                        valueId = (uint)Math.Pow(2, 25) + sysAlarm.Id;
                        // Reads the five source slots, including the 2^24 slot last set by
                        // signalCVMConnectionState, and stores their OR as the consolidated value.
                        // A missing source key throws and invalidates the cache.
                        if (valueCache.ContainsKey(valueId))
                        {
                            // part of address space
                            List<DataValue> sysAlarms = new()
                            {
                                valueCache[(uint)Math.Pow(2, 20) + sysAlarm.Id],
                                valueCache[(uint)Math.Pow(2, 21) + sysAlarm.Id],
                                valueCache[(uint)Math.Pow(2, 22) + sysAlarm.Id],
                                valueCache[(uint)Math.Pow(2, 23) + sysAlarm.Id],
                                valueCache[(uint)Math.Pow(2, 24) + sysAlarm.Id]
                            };
                            valueCache[valueId] = getConsolidatedAlarm(sysAlarms);
                        }
                        else
                            throw new Exception(string.Format("cannot update consolidated system alarm: alarm id {0} not part of address space", valueId));
                    }
                    else
                        throw new Exception(string.Format("cannot update system alarm: illegal alarm id {0} not part of address space", sysAlarm.Id));
                }

                foreach (OPCAlarmNode alarm in container.AlarmNodes)
                {
                    // Each alarm id owns four slots, each offset plus the id: 2^16 danger high,
                    // 2^17 danger low, 2^18 alert high and 2^19 alert low. Example: id 5 gives
                    // keys 65541, 131077, 262149 and 524293. Ids above 65536 throw.
                    if (alarm.Id <= Math.Pow(2, 16))
                    {
                        uint valueId;
                        //AlarmDangerHigh
                        valueId = (uint)Math.Pow(2, 16) + alarm.Id;
                        if (valueCache.ContainsKey(valueId))
                        {
                            // part of address space
                            if (alarm.Quality == OPCQuality.Good)
                            {
                                valueCache[valueId] = new DataValue(alarm.DangerHigh.State) { SourceTimestamp = alarm.DangerHigh.LastChange, StatusCode = StatusCodes.Good };
                            }
                            else
                            {
                                valueCache[valueId] = new DataValue(StatusCodes.Bad) { SourceTimestamp = alarm.DangerHigh.LastChange };
                            }
                        }
                        else
                            throw new Exception(string.Format("cannot update danger high alarm: alarm id {0} not part of address space", valueId));

                        // AlarmDangerLow
                        valueId = (uint)Math.Pow(2, 17) + alarm.Id;
                        if (valueCache.ContainsKey(valueId))
                        {
                            // part of address space
                            if (alarm.Quality == OPCQuality.Good)
                            {
                                valueCache[valueId] = new DataValue(alarm.DangerLow.State) { SourceTimestamp = alarm.DangerLow.LastChange, StatusCode = StatusCodes.Good };
                            }
                            else
                            {
                                valueCache[valueId] = new DataValue(StatusCodes.Bad) { SourceTimestamp = alarm.DangerLow.LastChange };
                            }
                        }
                        else
                            throw new Exception(string.Format("cannot update danger low alarm: alarm id {0} not part of address space", valueId));

                        // AlarmAlertHigh
                        valueId = (uint)Math.Pow(2, 18) + alarm.Id;
                        if (valueCache.ContainsKey(valueId))
                        {
                            // part of address space
                            if (alarm.Quality == OPCQuality.Good)
                            {
                                valueCache[valueId] = new DataValue(alarm.AlertHigh.State) { SourceTimestamp = alarm.AlertHigh.LastChange, StatusCode = StatusCodes.Good };
                            }
                            else
                            {
                                valueCache[valueId] = new DataValue(StatusCodes.Bad) { SourceTimestamp = alarm.AlertHigh.LastChange };
                            }
                        }
                        else
                            throw new Exception(string.Format("cannot update alert high alarm: alarm id {0} not part of address space", valueId));

                        //AlarmAlertLow
                        valueId = (uint)Math.Pow(2, 19) + alarm.Id;
                        if (valueCache.ContainsKey(valueId))
                        {
                            // part of address space
                            if (alarm.Quality == OPCQuality.Good)
                            {
                                valueCache[valueId] = new DataValue(alarm.AlertLow.State) { SourceTimestamp = alarm.AlertLow.LastChange, StatusCode = StatusCodes.Good };
                            }
                            else
                            {
                                valueCache[valueId] = new DataValue(StatusCodes.Bad) { SourceTimestamp = alarm.AlertLow.LastChange };
                            }
                        }
                        else
                            throw new Exception(string.Format("cannot update alert low alarm: alarm id {0} not part of address space", valueId));
                    }
                    else
                        throw new Exception(string.Format("cannot update alarm: illegal alarm id {0} not part of address space", alarm.Id));
                }

                foreach (OPCMachineStateValue machineStateValue in container.MachineStateValues)
                {
                    // Machine state ids are used as keys unchanged, like sample ids.
                    if (valueCache.ContainsKey(machineStateValue.Id))
                    {
                        if (machineStateValue.Quality == OPCQuality.Good)
                        {
                            valueCache[machineStateValue.Id] = new DataValue(machineStateValue.MachineState) { SourceTimestamp = machineStateValue.Timestamp, StatusCode = StatusCodes.Good };
                        }
                        else
                        {
                            valueCache[machineStateValue.Id] = new DataValue(StatusCodes.Bad) { SourceTimestamp = machineStateValue.Timestamp };
                        }
                    }
                    else
                        throw new Exception(string.Format("cannot update machine state value: value id {0} not part of address space", machineStateValue.Id));
                }
            }
            catch (Exception e)
            {
                // The structure id is appended so the log shows which CVM's cache is being
                // invalidated.
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " + e.GetType()?.ToString() +
                                    " from " + e.Source + ": " + e.Message + ", structure id: " + structureId.ToString());
                // Every entry of this one cache is overwritten with BadDataUnavailable, with no
                // source timestamp. Caches of other structure ids are untouched.
                foreach (var item in valueCache)
                {
                    valueCache[item.Key] = new DataValue(StatusCodes.BadDataUnavailable);
                }
            }
        }


        /// <summary>
        /// Simulate a cache update
        /// </summary>
        public void simulateCacheUpdate()
        {
            List<ConcurrentDictionary<uint, DataValue>> caches;
            // The inner caches are copied into a list under the lock, so the iteration below runs
            // without holding it while plants may be added or removed.
            lock (valueCachesLock) caches = new(ValueCaches.Values);
            foreach (ConcurrentDictionary<uint, DataValue> valueCache in caches)
            {
                foreach (var sampleValue in valueCache)
                {
                    if (sampleValue.Value.Value == null) continue;  // no current value (bad status): nothing to change
                    // Doubles rise by 0.1, bools flip and strings take one of two states at
                    // random.
                    if (sampleValue.Value.Value.GetType() == typeof(double))
                    {
                        // Example: a cached 1.0 becomes 1.1 after one call.
                        double value = Convert.ToDouble(sampleValue.Value.Value);
                        value += 0.1;
                        valueCache[sampleValue.Key] = new DataValue(value) { SourceTimestamp = DateTime.Now };
                    }
                    else if (sampleValue.Value.Value.GetType() == typeof(bool))
                    {
                        bool value = Convert.ToBoolean(sampleValue.Value.Value);
                        valueCache[sampleValue.Key] = new DataValue(!value) { SourceTimestamp = DateTime.Now };
                    }
                    else if (sampleValue.Value.Value.GetType() == typeof(string))
                    {
                        string[] allValues = "Coast Down|Running".Split('|');
                        Random random = new();
                        // A new Random is made for every string entry, and the result replaces the
                        // entry whatever text it held before.
                        valueCache[sampleValue.Key] = new DataValue(allValues[random.Next(allValues.Length)]) { SourceTimestamp = DateTime.Now };
                    }
                    else
                        Logger.Log.Debug(string.Format("unknown data type in simulation: type: {0}", sampleValue.Value.Value.GetType()));
                }
            }
        }
        #endregion
        #region overrides of BaseNodeManager

        /// <summary>
        /// overrides read function of UA to read from the cache data model which is linked to the UA nodes
        /// </summary>
        /// <param name="context"></param>
        /// <param name="transaction"></param>
        /// <param name="operationHandles"></param>
        /// <param name="settings"></param>
        protected override void Read(
            RequestContext context,
            TransactionHandle transaction,
            IList<NodeAttributeOperationHandle> operationHandles,
            IList<ReadValueId> settings)
        {

            // Answers each read operation in order from the value caches. A node whose handle
            // carries a UACacheAddress is resolved by structure id and value id, and every
            // operation, resolved or not, gets exactly one completion callback.
            for (int ii = 0; ii < operationHandles.Count; ii++)
            {
                DataValue result = null;

                try
                {
                    // Handles without a UACacheAddress in UserData are not served here and end
                    // with BadNodeIdUnknown.
                    UACacheAddress uAValueCacheAddr = operationHandles[ii].NodeHandle.UserData as UACacheAddress;

                    if (uAValueCacheAddr != null)  // path to UA value cache
                    {
                        ConcurrentDictionary<uint, DataValue> valueCache;
                        // A structure id missing from ValueCaches, or a value id missing from its
                        // cache, throws. The catch logs it and the operation falls through to
                        // BadNodeIdUnknown.
                        lock (valueCachesLock) valueCache = ValueCaches[uAValueCacheAddr.StructureId];
                        result = valueCache[uAValueCacheAddr.ValueId];
                        if (result != null)
                        {
                            // The server timestamp is set on the cached DataValue instance itself,
                            // so it stays on that entry until the entry is replaced.
                            result.ServerTimestamp = DateTime.UtcNow;

                            // apply encoding/index range if needed.
                            if (!string.IsNullOrEmpty(settings[ii].IndexRange) || !QualifiedName.IsNull(settings[ii].DataEncoding))
                            {
                                // apply index range.
                                result = ApplyIndexRangeAndEncoding(operationHandles[ii].NodeHandle, result, settings[ii].IndexRange, settings[ii].DataEncoding);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " + e.GetType()?.ToString() +
                                     " from " + e.Source + ": " + e.Message);
                }

                // Any unresolved or failed operation is answered with BadNodeIdUnknown. The
                // transaction's ReadCompleteEventHandler is then invoked once for this operation
                // with the result.
                if (result == null)
                {
                    result = new DataValue(StatusCodes.BadNodeIdUnknown);
                }

                ((ReadCompleteEventHandler)transaction.Callback).Invoke(operationHandles[ii], transaction.CallbackData, result, false);
            }
        }

        #endregion
        #region private functions

        /// <summary>
        /// report changes of the variable to the subscription 
        /// </summary>
        /// <param name="fullName">name of ia variable</param>
        private void reportDataChanges(string fullName)
        {
            // Rebuilds the variable's node id from its full name in the instance namespace,
            // fetches its value handle and signals a data change on it.
            NodeId nodeId = new(fullName, InstanceNamespaceIndex);
            NodeAttributeHandle entry;
            GetNodeHandle(Server.DefaultRequestContext, nodeId, Attributes.Value, out entry);
            ReportDataChanges(Server.DefaultRequestContext, entry);
        }

        /// <summary>
        /// deeletes a node at give node name, deletes recursively branches
        /// </summary>
        /// <param name="name">tree name</param>
        private void deleteNodeTree(string name)
        {
            // Nothing happens when no node with this string id exists in the instance namespace,
            // so deleting an unknown plant is not an error.
            Node node = FindInMemoryNode(new NodeId(name, InstanceNamespaceIndex));

            if (node != null)
            {
                DeleteNode(Server.DefaultRequestContext, node.NodeId, true);
            }
        }

        /// <summary>
        /// extract information and creates the UA address space nodes for a plant
        /// </summary>
        /// <param name="plantNode">meta data of plant to be created</param>
        /// <returns>true if error encountered</returns>
        private bool addPlant(OPCExportPlantNode plantNode, IPEndPoint remoteEndPoint, IPEndPoint localEndPoint)
        {
            // Registers the plant in both caches first and only then builds its nodes, so a parser
            // failure leaves both cache entries behind. processPlant clears them with deletePlant
            // when this returns true.
            bool error = true;
            try
            {
                Logger.Log.Info(string.Format("trying to add plant {0}, structure id: {1}", plantNode.Caption, plantNode.StructureId));
                // Dictionary.Add throws on a duplicate structure id, which ends the add with an
                // error before PlantCache or the node tree is touched.
                lock (valueCachesLock) ValueCaches.Add(plantNode.StructureId, new ConcurrentDictionary<uint, DataValue>());

                // Every new plant starts as connected with the given endpoints; its SystemAlarmIds
                // are filled in after parsing.
                PlantCache.TryAdd(plantNode.StructureId, new UAPlantDescriptor()
                {
                    PlantName = plantNode.Caption,
                    RemoteEndPoint = remoteEndPoint,
                    LocalEndPoint = localEndPoint,
                    Connected = true
                });

                // create the node structure according to the meta data information
                parser.addNodes(plantNode, RootNode, null, plantNode.StructureId);
                // Reads the parser's SystemAlarmIds right after addNodes. The list object itself
                // is stored in the descriptor, not a copy.
                addSystemAlarmIdsToPlantCache(plantNode, parser.SystemAlarmIds);
                foreach (var item in parser.SystemAlarmIds)
                {
                    Logger.Log.Debug(String.Format("CVM Connection Lost system alarm id: {0}", item));
                }
                parser.setEndPointInfo(plantNode.Caption, remoteEndPoint, true);

                Logger.Log.Info(string.Format("plant {0} successfully added, structure id: {1}", plantNode.Caption, plantNode.StructureId));
                // Reached only if every step above succeeded.
                error = false;
            }
            catch (Exception e)
            {
                Logger.Log.Error("Errors in plant structure,  " +
                               "Exception: " + e.GetType()?.ToString() + " from " + e.Source + ": " + e.Message);
            }
            return error;
        }

        /// <summary>
        /// extract information how to update the UA address space nodes for a plant
        /// </summary>
        /// <param name="plantNode">meta data of plant to be created</param>
        /// <returns>true if error encountered</returns>
        private bool updatePlant(OPCExportPlantNode plantNode, IPEndPoint remoteEndPoint, IPEndPoint localEndPoint)
        {
            bool error = true;
            try
            {
                Logger.Log.Info(string.Format("trying to update plant {0}, structure id: {1}", plantNode.Caption, plantNode.StructureId));
                // Refreshes the descriptor's endpoints and signals the connection as up before the
                // parser updates the nodes. signalCVMConnectionState finds the plant through the
                // remote endpoint that updatePlantCache has just set.
                updatePlantCache(plantNode, remoteEndPoint, localEndPoint);
                parser.setEndPointInfo(plantNode.Caption, remoteEndPoint, true);
                // Node changes are passed to the parser with no parent node, whereas addPlant
                // passes RootNode.
                parser.updateNodes(plantNode, null, plantNode.StructureId);
                error = false;
                Logger.Log.Info(string.Format("plant {0} successfully updated, structure id: {1}", plantNode.Caption, plantNode.StructureId));
            }
            catch (Exception e)
            {
                Logger.Log.Error("Errors during plant update,  " +
                                 "Exception: " + e.GetType()?.ToString() + " from " + e.Source + ": " + e.Message);
            }
            return error;
        }

        /// <summary>
        /// deletes the UA address space nodes for a plant
        /// </summary>
        /// <param name="plantNode">meta data of plant to be created</param>
        /// <returns>true if error encountered</returns>
        private bool deletePlant(OPCExportPlantNode plantNode)
        {
            bool error = true;
            UAPlantDescriptor plant;
            try
            {
                Logger.Log.Info(string.Format("trying to remove plant {0}, structure id: {1}", plantNode.Caption, plantNode.StructureId));
                // Removes the node tree by caption first, then the value cache under the lock,
                // then the descriptor. Missing entries are not an error, because Remove and
                // TryRemove just return false.
                deleteNodeTree(plantNode.Caption);

                lock (valueCachesLock) ValueCaches.Remove(plantNode.StructureId);
                PlantCache.TryRemove(plantNode.StructureId, out plant);

                error = false;
                Logger.Log.Info(string.Format("plant {0} successfully removed, structure id: {1}", plantNode.Caption, plantNode.StructureId));
            }
            catch (Exception e)
            {
                Logger.Log.Error(new StackFrame().GetMethod().Name + " Exception: " + e.GetType()?.ToString() + " from " + e.Source + ": " + e.Message);
            }
            return error;
        }

        /// <summary>
        /// gets the OR value from UA alarm nodes added with logical OD, used to find the consilidated system alarm
        /// </summary>
        /// <param name="systemAlarms"></param>
        /// <returns></returns>
        private DataValue getConsolidatedAlarm(List<DataValue> systemAlarms)
        {
            // Combines the source alarm values into one. The state is the OR of all boolean values
            // and the timestamp is the latest source timestamp; the status is Good only when every
            // source has a value and Good status.
            DataValue consolidatedAlarmDataValue;
            try
            {
                bool alarmState = false;
                // Seeding from the first entry means an empty list throws here and also ends in
                // the catch.
                DateTime maxTimestamp = systemAlarms[0].SourceTimestamp;
                foreach (DataValue sysAlarm in systemAlarms)
                {
                    // Entries are checked in list order. The first entry with no value returns
                    // BadWaitingForInitialData and the first with a non-Good status returns Bad,
                    // both stamped with local time. Example: true at t1, false at a later t2 and
                    // three false at earlier times, all Good, give true at t2.
                    if (sysAlarm.Value != null)
                    {
                        // The cast throws for a non-boolean value; the catch then returns
                        // BadWaitingForInitialData.
                        if ((bool)sysAlarm.Value) { alarmState = true; }
                        if (sysAlarm.SourceTimestamp > maxTimestamp) { maxTimestamp = sysAlarm.SourceTimestamp; }
                        if (sysAlarm.StatusCode != StatusCodes.Good)
                        {
                            return new DataValue(StatusCodes.Bad) { SourceTimestamp = DateTime.Now };
                        }
                    }
                    else
                    {
                        return new DataValue(StatusCodes.BadWaitingForInitialData) { SourceTimestamp = DateTime.Now };
                    }
                }
                consolidatedAlarmDataValue = new DataValue(alarmState) { SourceTimestamp = maxTimestamp, StatusCode = StatusCodes.Good };
            }
            catch (Exception e)
            {
                Logger.Log.Debug(new StackFrame().GetMethod().Name + " Exception: " + e.GetType()?.ToString() + " from " + e.Source + ": " + e.Message);
                // Unlike the early returns, this fallback carries no source timestamp.
                consolidatedAlarmDataValue = new DataValue(StatusCodes.BadWaitingForInitialData);
            }
            return consolidatedAlarmDataValue;
        }

        #endregion
        #region plant cache helper methods
        /// <summary>
        /// Linear scan over all plant names; processPlant runs it only for a structure id it does
        /// not know yet.
        /// </summary>
        private bool plantCacheContainsPlant(string plantName)
        {
            // Uses exact, case-sensitive string equality; an empty cache returns false.
            foreach (UInt64 structureId in PlantCache.Keys)
            {
                if (PlantCache[structureId].PlantName == plantName)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Logs every plant descriptor at warning level, prefixed by the given location text.
        /// </summary>
        private void dumpPlantCache(string location)
        {
            Logger.Log.Warn("Current plant cache in " + location);
            foreach (UInt64 structureId in PlantCache.Keys)
            {
                Logger.Log.Warn(string.Format("CACHEENTRY structure id: {0}, name: {1}, remote ip: {2}, connected: {3}",
                                    structureId, PlantCache[structureId].PlantName, PlantCache[structureId].RemoteEndPoint, PlantCache[structureId].Connected));
            }
        }

        private void updatePlantCache(OPCExportPlantNode plantNode, IPEndPoint remoteEndPoint, IPEndPoint localEndPoint)
        {
            // The descriptor is changed in place, so the new endpoints show through PlantCache
            // without re-adding it. An unknown structure id throws KeyNotFoundException, which
            // updatePlant catches and reports as an error.
            UAPlantDescriptor plant = PlantCache[plantNode.StructureId];
            plant.RemoteEndPoint = remoteEndPoint;
            plant.LocalEndPoint = localEndPoint;

            // signalCVMConnectionState matches on RemoteEndPoint, so it has to run after the
            // assignment above to find this plant.
            signalCVMConnectionState(remoteEndPoint, true);
        }

        private void addSystemAlarmIdsToPlantCache(OPCExportPlantNode plantNode, List<uint> systemAlarmIds)
        {
            // Stores the parser's list itself as the plant's system alarm ids, which
            // signalCVMConnectionState iterates. An unknown structure id throws
            // KeyNotFoundException.
            PlantCache[plantNode.StructureId].SystemAlarmIds = systemAlarmIds;
        }

        #endregion
    }
}
