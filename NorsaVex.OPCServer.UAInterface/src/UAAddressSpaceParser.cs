/*
 * Builds and refreshes an OPC UA address space from a tree of OPC export nodes, and ties each
 * exported value to a slot in a per-structure value cache. addNodes walks the tree depth-first: it
 * creates a typed object or variable for each tree node, writes its static properties, binds its
 * dynamic variables to cache addresses and seeds those cache entries; it then recurses into the
 * children under the node it just created. updateNodes walks the same tree again later and
 * rewrites only the static values, locating nodes by the same dot-joined caption path. The node
 * manager's value caches, taken under its valueCachesLock, and the SystemAlarmIds list are the
 * state shared between these steps. All address-space work is passed on to the node manager
 * through small private wrappers at the end.
 */
#region Using Directives
using System;
using System.Xml.Serialization;
using System.Collections.Concurrent;
using NormeTra.UaBase;
using NormeTra.UaServer;
#endregion

namespace NorsaVex.OPCServer.UAInterface
{
    /// <summary>
    /// Turns an export node tree into UA nodes through one node manager. The flags given at
    /// construction select the extra debug variables and the initial cache values for every later
    /// call.
    /// </summary>
    public class UAAddressSpaceParser
    {
        /// <summary>
        /// Node manager that receives every create, find, configure and set call, and that owns the
        /// value caches keyed by structure id.
        /// </summary>
        private UANodeManager nodeMng;
        /// <summary>
        /// Ids of system alarm nodes whose connection-lost slot is seeded as Good. A plant node
        /// replaces it with a new empty list and each measurement node adds one id, so a plant must
        /// be processed before its measurements unless the list was set from outside.
        /// </summary>
        public System.Collections.Generic.List<uint> SystemAlarmIds { get; set; }

        /// <summary>
        /// When true, plants, machines and alarm roots get extra read-only debug variables, and
        /// setEndPointInfo writes its values.
        /// </summary>
        private bool extendedAddressSpace;
        /// <summary>
        /// When true, cache slots start with placeholder values (0.0, "undefined", or the alarm
        /// state from the tree). When false they start with BadWaitingForInitialData.
        /// </summary>
        private bool simulationSupport;

        public UAAddressSpaceParser(UANodeManager nodeMng, bool extendedAddressSpace, bool simulationSupport)
        {
            this.nodeMng = nodeMng;
            this.extendedAddressSpace = extendedAddressSpace;
            this.simulationSupport = simulationSupport;
        }

        /// <summary>
        /// Creates the UA node for treeNode under parentNode, fills it in, and recurses over the
        /// children. The full name joins the captions on the path with dots and serves as the
        /// string node id. For example, captions Plant1, M2 and Ch3 give "Plant1.M2.Ch3". Sibling
        /// captions must therefore be unique. Any node type not handled below throws, and so do
        /// alarm ids out of range.
        /// </summary>
        public void addNodes(NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes.OPCExportBaseNode treeNode, Node parentNode, string parentNodeName, ulong structureId)
        {
            ObjectNode node = null;
            NodeId newNodeId = null;
            string fullName;
            // Only the root call passes a null parent name, so the root node id is just its
            // caption.
            if (parentNodeName != null)
                fullName = parentNodeName + "." + treeNode.Caption;
            else
                fullName = treeNode.Caption;
            // The ObjectTypes ids used below (plant, channel, machine, machine state and machine
            // group node types) are object types from the type namespace.
            // Each branch creates an instance of its type so the type's child variables exist
            // before values are written into them.
            if (treeNode is NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes.OPCExportPlantNode)
            {
                // The plant is created under the given parent node, so the caller must supply an
                // existing parent even at the root.
                node = createNode(fullName, treeNode.Caption, String.Empty, ObjectTypes.OPCExportPlantNodeType, parentNode.NodeId);
                if (node != null)
                {
                    // Starts a new system-alarm id list for this plant. Measurement nodes below it
                    // add to this list in setSystemAlarmsDynamics.
                    SystemAlarmIds = new System.Collections.Generic.List<uint>();
                    newNodeId = node.NodeId;
                    setPlantNodeStatics(node, treeNode as NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes.OPCExportPlantNode);
                    if (extendedAddressSpace)
                    {
                        // These debug ids use the caption, not fullName. They match the plant's
                        // own id only when the plant is the root, and setEndPointInfo depends on
                        // that when it looks them up by plant name.
                        createVariable(treeNode.Caption + ".StructureId", "StructureId",
                            newNodeId, DataTypeIds.UInt32, VariableTypeIds.PropertyType, 0,
                            "unique identifier of a plant structure (for debugging only)", new Variant(structureId));
                        // The endpoint and connection state start as BadWaitingForInitialData
                        // until setEndPointInfo writes real values.
                        createVariable(treeNode.Caption + ".IPEndPoint", "IPEndPoint",
                            newNodeId, DataTypeIds.String, VariableTypeIds.BaseVariableType, 2,
                            "backend connection endpoint (for debugging only)", new Variant(new StatusCode(StatusCodes.BadWaitingForInitialData)));
                        createVariable(treeNode.Caption + ".ConnectionState", "ConnectionState",
                            newNodeId, DataTypeIds.Boolean, VariableTypeIds.BaseVariableType, 2,
                            "backend connection endpoint (for debugging only)", new Variant(new StatusCode(StatusCodes.BadWaitingForInitialData)));
                    }
                }
            }
            else if (treeNode is NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes.OPCExportChannelNode)
            {
                node = createNode(fullName, treeNode.Caption, String.Empty, ObjectTypes.OPCExportChannelNodeType, parentNode.NodeId);
                if (node != null)
                {
                    newNodeId = node.NodeId;
                    setChannelNodeStatics(node, treeNode as NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes.OPCExportChannelNode);
                }
            }
            else if (treeNode is NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes.OPCExportMeasurementNode)
            {
                // The measurement is a variable of type OPCExportMeasurementNodeType rather than an
                // object. It is looked up again by its full name because createVariable returns
                // nothing, and the later steps need the created node.
                createVariable(fullName, treeNode.Caption, parentNode.NodeId,
                DataTypeIds.Double,
                new NodeId(VariableTypes.OPCExportMeasurementNodeType, nodeMng.TypeNamespaceIndex),
                2,
                ((NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes.OPCExportMeasurementNode)treeNode).Description,
                new Variant(0.0));
                // A null result skips every later step for this measurement. newNodeId then stays
                // null for its children.
                Node variableNode = findNode(fullName);
                if (variableNode != null)
                {
                    NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes.OPCExportMeasurementNode measurementNode = treeNode as NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes.OPCExportMeasurementNode;
                    newNodeId = variableNode.NodeId;
                    setMeasurementNodeStatics(variableNode, measurementNode);
                    // The order matters: statics and the value binding come first, then the system
                    // alarm block under the measurement's SystemAlarm child.
                    setMeasurementNodeDynamics(variableNode, measurementNode, structureId);
                    setSystemAlarmsDynamics(newNodeId, treeNode, structureId);
                }
            }
            else if (treeNode is NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes.OPCExportMachineNode)
            {
                // Machine nodes get their Name and also their MachineState binding to the cache.
                node = createNode(fullName, treeNode.Caption, String.Empty, ObjectTypes.OPCExportMachineNodeType, parentNode.NodeId);
                if (node != null)
                {
                    newNodeId = node.NodeId;
                    setMachineNodeStatics(node, treeNode as NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes.OPCExportMachineNode);
                    setMachineNodeDynamics(node, treeNode as NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes.OPCExportMachineNode, structureId);
                }
            }
            else if (treeNode is NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes.OPCExportMachineStateNode)
            {
                // Machine state nodes get no statics here. They still receive consolidated alarms
                // below, like every other object node.
                node = createNode(fullName, treeNode.Caption, String.Empty, ObjectTypes.OPCExportMachineStateNodeType, parentNode.NodeId);
                if (node != null)
                {
                    newNodeId = node.NodeId;
                }
            }
            else if (treeNode is NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes.OPCExportMachineGroupNode)
            {
                // Machine group nodes only get their Name written.
                node = createNode(fullName, treeNode.Caption, String.Empty, ObjectTypes.OPCExportMachineGroupNodeType, parentNode.NodeId);
                if (node != null)
                {
                    newNodeId = node.NodeId;
                    setMachineGroupNodeStatics(node, treeNode as NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes.OPCExportMachineGroupNode);
                }
            }
            else // unknown node
            {
                // Reaching this branch stops the whole walk, and nodes already created stay in the
                // address space.
                throw new Exception(String.Format("unsupported type of node: tree node caption: \"{0}\", structure id: {1}, treeNode id: {2}, type: {3}",
                        treeNode.Caption, structureId, treeNode.Id, treeNode.GetType()));
            }
            // Consolidated alarms go on every created object node. Measurements are excluded
            // because setMeasurementNodeDynamics already binds the same four limit alarms on them.
            if (!(treeNode is NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes.OPCExportMeasurementNode) && node != null)
                setConsolidatedAlarmsDynamics(node, treeNode, structureId);

            foreach (NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes.OPCExportBaseNode childNode in treeNode.Children)
            {
                // The new node is looked up again by its id so that children attach to the node as
                // the node manager stores it, and fullName becomes the children's name prefix.
                addNodes(childNode, findNode(newNodeId), fullName, structureId);
            }
        }

        /// <summary>
        /// Rewrites static values in an address space that addNodes has already built, using the
        /// same dot-joined naming. A renamed caption therefore throws "node not found". Only
        /// channel and measurement nodes are refreshed. Other node types are just passed through on
        /// the way to their children.
        /// </summary>
        public void updateNodes(NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes.OPCExportBaseNode treeNode, string parentNodeName, ulong structureId)
        {
            Node node = null;
            string fullName;
            if (parentNodeName != null)
                fullName = parentNodeName + "." + treeNode.Caption;
            else
                fullName = treeNode.Caption;

            // Looks the name up in the instance namespace, the same way addNodes finds nodes
            // again.
            node = findNode(fullName);

            if (node != null)
            {
                // Cache bindings and alarms are left as they are. Only the written property values
                // change.
                if (treeNode is NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes.OPCExportChannelNode)
                {
                    setChannelNodeStatics(node as ObjectNode, treeNode as NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes.OPCExportChannelNode);
                }
                else if (treeNode is NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes.OPCExportMeasurementNode)
                {
                    setMeasurementNodeStatics(node as VariableNode, treeNode as NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes.OPCExportMeasurementNode);
                }
            }
            else
            {
                // Throws before any of the node's children are visited. Nodes updated earlier keep
                // their new values.
                throw new Exception(String.Format("node not found: tree node caption: \"{0}\", structure id: {1}, treeNode id: {2}, type: {3}",
                        treeNode.Caption, structureId, treeNode.Id, treeNode.GetType()));
            }
            
            // Recursion carries the full name down the tree, so child names are built exactly as
            // in addNodes.
            foreach (NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes.OPCExportBaseNode childNode in treeNode.Children)
            {
                updateNodes(childNode, fullName, structureId);
            }
        }

        /// <summary>
        /// Writes the backend endpoint text and the connection flag into the plant's debug
        /// variables. It does nothing unless the extended address space is on. plantName must match
        /// the caption used when the plant was added.
        /// </summary>
        public void setEndPointInfo(string plantName, System.Net.IPEndPoint remoteEndPoint, bool connectionState) {
            if (extendedAddressSpace) {
                // The variable ids were built as caption + ".IPEndPoint", so for plant "Plant1"
                // this finds "Plant1.IPEndPoint".
                Node node = findNode(plantName + ".IPEndPoint");
                setVariableValue(node.NodeId, new Variant(remoteEndPoint.ToString()));
                node = findNode(plantName + ".ConnectionState");
                setVariableValue(node.NodeId, new Variant(connectionState));
            }
        }


        /// <summary>
        /// Binds the machine's MachineState variable to cache slot machineNode.Id and seeds that
        /// slot.
        /// </summary>
        private void setMachineNodeDynamics(ObjectNode node, NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes.OPCExportMachineNode machineNode, ulong structureId)
        {
            ConcurrentDictionary<uint, DataValue> valueCache;
            // The lock guards only the lookup of the per-structure cache. The ConcurrentDictionary
            // it returns is then used outside the lock.
            lock (nodeMng.valueCachesLock) valueCache = nodeMng.ValueCaches[structureId];

            if (extendedAddressSpace)
            {
                // MachineState is a child that came with the machine's object type. For node id
                // "P.M" it is found as "P.M.MachineState".
                Node machineStateNode = findNode(node.NodeId.Identifier + ".MachineState");
                createVariable(node.NodeId.Identifier + ".MachineState.Id", "Id",
                machineStateNode.NodeId, DataTypeIds.UInt32, VariableTypeIds.PropertyType, 0,
                "unique identifier of the node (for debugging only)", new Variant(machineNode.Id));
            }
            // The MachineState child is addressed by browse name in the type namespace under the
            // machine's node id.
            setVariableConfiguration(node.NodeId, "MachineState",
                new UACacheAddress
                {
                    StructureId = structureId,
                    ValueId = machineNode.Id
                });
            // TryAdd leaves an existing entry in place, so a second machine with the same id keeps
            // the first seeded value.
            if (simulationSupport)
            {
                valueCache.TryAdd(machineNode.Id, new DataValue(new Variant("undefined")));
            }
            else
            {
                valueCache.TryAdd(machineNode.Id, new DataValue(new StatusCode(StatusCodes.BadWaitingForInitialData)));
            }
        }

        /// <summary>
        /// The plant's only static value is its Name, taken from the caption.
        /// </summary>
        private void setPlantNodeStatics(ObjectNode node, NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes.OPCExportPlantNode plantNode)
        {
            setVariableValue(node.NodeId, "Name", new Variant(plantNode.Caption));
        }

        /// <summary>
        /// Writes the channel's unit, mounting angle, zero offset and name into the child variables
        /// given by the channel object type. It is called on creation and again on update.
        /// </summary>
        private void setChannelNodeStatics(ObjectNode node, NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes.OPCExportChannelNode channelNode)
        {
            setVariableValue(node.NodeId, "ChannelUnit", new Variant(channelNode.ChannelUnit));
            setVariableValue(node.NodeId, "MountingAngle", new Variant(channelNode.MountingAngle));
            setVariableValue(node.NodeId, "ZeroOffset", new Variant(channelNode.ZeroOffset));
            setVariableValue(node.NodeId, "Name", new Variant(channelNode.Caption));
        }

        /// <summary>
        /// Writes the measurement's descriptive properties and the four limit values. The limits go
        /// into the "Limit" child of the DangerHigh, DangerLow, AlertHigh and AlertLow children of
        /// the measurement.
        /// </summary>
        private void setMeasurementNodeStatics(Node node, NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes.OPCExportMeasurementNode measurementNode)
        {
            // Enum.GetName stores the enum member's name as text, not its number.
            setVariableValue(node.NodeId, "DetectorType", new Variant(
                Enum.GetName(typeof(NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.DetectorType), measurementNode.Detector)));
            setVariableValue(node.NodeId, "MeasurementType", new Variant(
                Enum.GetName(typeof(NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.MeasurementType), measurementNode.MeasurementType)));
            setVariableValue(node.NodeId, "MeasurementUnit", new Variant(measurementNode.MeasurementUnit));
            setVariableValue(node.NodeId, "ReferenceValue", new Variant(measurementNode.ReferenceValue));
            setVariableValue(node.NodeId, "UpperScale", new Variant(measurementNode.UpperScale));
            setVariableValue(node.NodeId, "LowerScale", new Variant(measurementNode.LowerScale));
            setVariableValue(node.NodeId, "Name", new Variant(measurementNode.Caption));
            // The full-name overload addresses a grandchild. For measurement id "P.M.Ch.V" it
            // writes "Limit" under "P.M.Ch.V.DangerHigh".
            setVariableValue(node.NodeId.Identifier + ".DangerHigh","Limit", new Variant(measurementNode.DangerHigh));
            setVariableValue(node.NodeId.Identifier + ".DangerLow", "Limit",new Variant(measurementNode.DangerLow));
            setVariableValue(node.NodeId.Identifier + ".AlertHigh", "Limit", new Variant(measurementNode.AlertHigh));
            setVariableValue(node.NodeId.Identifier + ".AlertLow", "Limit", new Variant(measurementNode.AlertLow));
        }

        private void setMachineNodeStatics(Node node, NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes.OPCExportMachineNode machineNode)
        {
            setVariableValue(node.NodeId, "Name", new Variant(machineNode.Caption));
        }

        private void setMachineGroupNodeStatics(Node node, NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes.OPCExportMachineGroupNode machineGroupNode)
        {
            setVariableValue(node.NodeId, "Name", new Variant(machineGroupNode.Caption));
        }

        /// <summary>
        /// Binds the measurement value and its four limit alarms to the cache. Each alarm slot id
        /// is the alarm id plus a power of two that marks the alarm kind, so one cache dictionary
        /// holds values and alarms side by side.
        /// </summary>
        private void setMeasurementNodeDynamics(Node node, NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes.OPCExportMeasurementNode measurementNode, ulong structureId)
        {
            ConcurrentDictionary<uint, DataValue> valueCache;
            lock (nodeMng.valueCachesLock) valueCache = nodeMng.ValueCaches[structureId];

            // The measurement variable itself shows the cache value at slot measurementNode.Id.
            setVariableConfiguration(node.NodeId,
                new UACacheAddress
                {
                    StructureId = structureId,
                    ValueId = measurementNode.Id
                });
            if (simulationSupport)
            {
                valueCache.TryAdd(measurementNode.Id, new DataValue(new Variant(0.0)));
            }
            else
            {
                valueCache.TryAdd(measurementNode.Id, new DataValue(new StatusCode(StatusCodes.BadWaitingForInitialData)));
            }
            // The debug AlarmId property is attached to the measurement node, found again by its
            // id.
            if (extendedAddressSpace)
            {
                Node alarmRootNode = findNode(node.NodeId);
                createVariable(node.NodeId.Identifier + ".AlarmId", "AlarmId",
                alarmRootNode.NodeId, DataTypeIds.UInt32, VariableTypeIds.PropertyType, 0,
                "unique identifier of the node (for debugging only)", new Variant(measurementNode.AlarmNode.Id));
            }

            // Alarm ids up to 2^16 (65536) are accepted. Larger ids throw before any alarm slot is
            // bound.
            if (measurementNode.AlarmNode.Id <= Math.Pow(2, 16))
            {
                // DangerHigh uses offset 2^16. For alarm id 5 the slot is 65536 + 5 = 65541.
                uint alarmId = (uint)Math.Pow(2, 16) + measurementNode.AlarmNode.Id;
                setVariableConfiguration(node.NodeId, "DangerHigh",
                    new UACacheAddress
                    {
                        StructureId = structureId,
                        ValueId = alarmId
                    });

                if (simulationSupport)
                {
                    valueCache.TryAdd(alarmId, new DataValue(new Variant(measurementNode.AlarmNode.DangerHigh.State)));
                }
                else
                {
                    valueCache.TryAdd(alarmId, new DataValue(new StatusCode(StatusCodes.BadWaitingForInitialData)));
                }

                // DangerLow uses offset 2^17. For alarm id 5 the slot is 131072 + 5 = 131077.
                alarmId = (uint)Math.Pow(2, 17) + measurementNode.AlarmNode.Id;
                setVariableConfiguration(node.NodeId, "DangerLow",
                    new UACacheAddress
                    {
                        StructureId = structureId,
                        ValueId = alarmId
                    });

                if (simulationSupport)
                {
                    valueCache.TryAdd(alarmId, new DataValue(new Variant(measurementNode.AlarmNode.DangerLow.State)));
                }
                else
                {
                    valueCache.TryAdd(alarmId, new DataValue(new StatusCode(StatusCodes.BadWaitingForInitialData)));
                }

                // AlertHigh uses offset 2^18. For alarm id 5 the slot is 262144 + 5 = 262149.
                alarmId = (uint)Math.Pow(2, 18) + measurementNode.AlarmNode.Id;
                setVariableConfiguration(node.NodeId, "AlertHigh",
                    new UACacheAddress
                    {
                        StructureId = structureId,
                        ValueId = alarmId
                    });

                if (simulationSupport)
                {
                    valueCache.TryAdd(alarmId, new DataValue(new Variant(measurementNode.AlarmNode.AlertHigh.State)));
                }
                else
                {
                    valueCache.TryAdd(alarmId, new DataValue(new StatusCode(StatusCodes.BadWaitingForInitialData)));
                }

                // AlertLow uses offset 2^19. For alarm id 5 the slot is 524288 + 5 = 524293.
                alarmId = (uint)Math.Pow(2, 19) + measurementNode.AlarmNode.Id;
                setVariableConfiguration(node.NodeId, "AlertLow",
                    new UACacheAddress
                    {
                        StructureId = structureId,
                        ValueId = alarmId
                    });

                if (simulationSupport)
                {
                    valueCache.TryAdd(alarmId, new DataValue(new Variant(measurementNode.AlarmNode.AlertLow.State)));
                }
                else
                {
                    valueCache.TryAdd(alarmId, new DataValue(new StatusCode(StatusCodes.BadWaitingForInitialData)));
                }
            }
            else
            {
                // The message reports the measurement id and the alarm id that was out of range.
                throw new Exception(String.Format("range violation of alarm id: tree node caption: \"{0}\", structure id: {1}, treeNode id: {2}, type: {3}, alarm id: {4}",
                        measurementNode.Caption, structureId, measurementNode.Id, measurementNode.GetType(), measurementNode.AlarmNode.Id));
            }
        }

        /// <summary>
        /// Does the same four-slot limit-alarm binding as setMeasurementNodeDynamics, but for
        /// object nodes such as plants, channels, machines, machine states and machine groups. It
        /// uses the same offsets 2^16 to 2^19, so alarm ids from all node kinds in one structure
        /// share one slot space.
        /// </summary>
        private void setConsolidatedAlarmsDynamics(ObjectNode node, NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes.OPCExportBaseNode treeNode, ulong structureId)
        {
            ConcurrentDictionary<uint, DataValue> valueCache;
            lock (nodeMng.valueCachesLock) valueCache = nodeMng.ValueCaches[structureId];

            if (extendedAddressSpace)
            {
                Node alarmRootNode = findNode(node.NodeId);
                createVariable(node.NodeId.Identifier + ".AlarmId", "AlarmId",
                alarmRootNode.NodeId, DataTypeIds.UInt32, VariableTypeIds.PropertyType, 0,
                "unique identifier of the node (for debugging only)", new Variant(treeNode.AlarmNode.Id));
            }

            // Alarm ids up to 65536 are accepted, as for measurements.
            if (treeNode.AlarmNode.Id <= Math.Pow(2, 16))
            {
                // For alarm id 7 the slots are 65543, 131079, 262151 and 524295 for DangerHigh,
                // DangerLow, AlertHigh and AlertLow.
                uint alarmId = (uint)Math.Pow(2, 16) + treeNode.AlarmNode.Id;
                setVariableConfiguration(node.NodeId, "DangerHigh",
                    new UACacheAddress
                    {
                        StructureId = structureId,
                        ValueId = alarmId
                    });

                if (simulationSupport)
                {
                    valueCache.TryAdd(alarmId, new DataValue(new Variant(treeNode.AlarmNode.DangerHigh.State)));
                }
                else
                {
                    valueCache.TryAdd(alarmId, new DataValue(new StatusCode(StatusCodes.BadWaitingForInitialData)));
                }

                alarmId = (uint)Math.Pow(2, 17) + treeNode.AlarmNode.Id;
                setVariableConfiguration(node.NodeId, "DangerLow",
                    new UACacheAddress
                    {
                        StructureId = structureId,
                        ValueId = alarmId
                    });

                if (simulationSupport)
                {
                    valueCache.TryAdd(alarmId, new DataValue(new Variant(treeNode.AlarmNode.DangerLow.State)));
                }
                else
                {
                    valueCache.TryAdd(alarmId, new DataValue(new StatusCode(StatusCodes.BadWaitingForInitialData)));
                }

                alarmId = (uint)Math.Pow(2, 18) + treeNode.AlarmNode.Id;
                setVariableConfiguration(node.NodeId, "AlertHigh",
                    new UACacheAddress
                    {
                        StructureId = structureId,
                        ValueId = alarmId
                    });

                if (simulationSupport)
                {
                    valueCache.TryAdd(alarmId, new DataValue(new Variant(treeNode.AlarmNode.AlertHigh.State)));
                }
                else
                {
                    valueCache.TryAdd(alarmId, new DataValue(new StatusCode(StatusCodes.BadWaitingForInitialData)));
                }

                alarmId = (uint)Math.Pow(2, 19) + treeNode.AlarmNode.Id;
                setVariableConfiguration(node.NodeId, "AlertLow",
                    new UACacheAddress
                    {
                        StructureId = structureId,
                        ValueId = alarmId
                    });

                if (simulationSupport)
                {
                    valueCache.TryAdd(alarmId, new DataValue(new Variant(treeNode.AlarmNode.AlertLow.State)));
                }
                else
                {
                    valueCache.TryAdd(alarmId, new DataValue(new StatusCode(StatusCodes.BadWaitingForInitialData)));
                }
            }
            else
            {
                throw new Exception(String.Format("range violation of alarm id: tree node caption: \"{0}\", structure id: {1}, treeNode id: {2}, type: {3}, alarm id: {4}",
                        treeNode.Caption, structureId, treeNode.Id, treeNode.GetType(), treeNode.AlarmNode.Id));
            }
        }

        /// <summary>
        /// Binds the six system alarm variables of a measurement. Five sit under its SystemAlarm
        /// child and one is its own SystemAlarm variable. The offsets run from 2^20 to 2^25, above
        /// the limit-alarm range.
        /// </summary>
        private void setSystemAlarmsDynamics(NodeId nodeId, NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes.OPCExportBaseNode treeNode, ulong structureId)
        {
            ConcurrentDictionary<uint, DataValue> valueCache;
            lock (nodeMng.valueCachesLock) valueCache = nodeMng.ValueCaches[structureId];

            if (extendedAddressSpace)
            {
                // SystemAlarm is a child from the measurement variable type. For id "P.M.Ch.V" it
                // is "P.M.Ch.V.SystemAlarm".
                Node systemAlarmRootNode = findNode(nodeId.Identifier + ".SystemAlarm");
                createVariable(nodeId.Identifier + ".SystemAlarm.SystemAlarmId", "SystemAlarmId",
                systemAlarmRootNode.NodeId, DataTypeIds.UInt32, VariableTypeIds.PropertyType, 0,
                "unique identifier of the node (for debugging only)", new Variant(treeNode.SystemAlarmNode.Id));
            }

            // System alarm ids up to 65536 are accepted. Larger ids throw, and then nothing is
            // added to SystemAlarmIds.
            if (treeNode.SystemAlarmNode.Id <= Math.Pow(2, 16))
            {
                // DataConnectionLost uses offset 2^20. For system alarm id 3 the slot is 1048576 +
                // 3 = 1048579.
                uint alarmId = (uint)Math.Pow(2, 20) + treeNode.SystemAlarmNode.Id;
                setVariableConfiguration(nodeId.Identifier + ".SystemAlarm", "DataConnectionLost",
                    new UACacheAddress
                    {
                        StructureId = structureId,
                        ValueId = alarmId
                    });

                if (simulationSupport)
                {
                    valueCache.TryAdd(alarmId, new DataValue(new Variant(treeNode.SystemAlarmNode.DataConnectionLost.State)));
                }
                else
                {
                    valueCache.TryAdd(alarmId, new DataValue(new StatusCode(StatusCodes.BadWaitingForInitialData)));
                }

                // CVMSystemAlarm uses offset 2^21. For system alarm id 3 the slot is 2097155.
                alarmId = (uint)Math.Pow(2, 21) + treeNode.SystemAlarmNode.Id;
                setVariableConfiguration(nodeId.Identifier + ".SystemAlarm", "CVMSystemAlarm",
                    new UACacheAddress
                    {
                        StructureId = structureId,
                        ValueId = alarmId
                    });

                if (simulationSupport)
                {
                    valueCache.TryAdd(alarmId, new DataValue(new Variant(treeNode.SystemAlarmNode.CVMSystemAlarm.State)));
                }
                else
                {
                    valueCache.TryAdd(alarmId, new DataValue(new StatusCode(StatusCodes.BadWaitingForInitialData)));
                }

                // SensorFailureDetected uses offset 2^22. For system alarm id 3 the slot is
                // 4194307.
                alarmId = (uint)Math.Pow(2, 22) + treeNode.SystemAlarmNode.Id;
                setVariableConfiguration(nodeId.Identifier + ".SystemAlarm", "SensorFailureDetected",
                    new UACacheAddress
                    {
                        StructureId = structureId,
                        ValueId = alarmId
                    });

                if (simulationSupport)
                {
                    valueCache.TryAdd(alarmId, new DataValue(new Variant(treeNode.SystemAlarmNode.SensorFailureDetected.State)));
                }
                else
                {
                    valueCache.TryAdd(alarmId, new DataValue(new StatusCode(StatusCodes.BadWaitingForInitialData)));
                }

                // ChannelDataQualityIsBad uses offset 2^23. For system alarm id 3 the slot is
                // 8388611.
                alarmId = (uint)Math.Pow(2, 23) + treeNode.SystemAlarmNode.Id;
                setVariableConfiguration(nodeId.Identifier + ".SystemAlarm", "ChannelDataQualityIsBad",
                    new UACacheAddress
                    {
                        StructureId = structureId,
                        ValueId = alarmId
                    });

                if (simulationSupport)
                {
                    valueCache.TryAdd(alarmId, new DataValue(new Variant(treeNode.SystemAlarmNode.ChanellDataQualityIsBad.State)));
                }
                else
                {
                    valueCache.TryAdd(alarmId, new DataValue(new StatusCode(StatusCodes.BadWaitingForInitialData)));
                }

                // CVMConnectionLost uses offset 2^24. For system alarm id 3 the slot is 16777219.
                alarmId = (uint)Math.Pow(2, 24) + treeNode.SystemAlarmNode.Id;
                setVariableConfiguration(nodeId.Identifier + ".SystemAlarm", "CVMConnectionLost",
                    new UACacheAddress
                    {
                        StructureId = structureId,
                        ValueId = alarmId
                    });
                // The base id is recorded, not the offset slot, so a reader of SystemAlarmIds must
                // add 2^24 to reach this slot.
                SystemAlarmIds.Add(treeNode.SystemAlarmNode.Id);
                // Unlike the other slots, this one always starts as false with Good status and the
                // current local time, whatever the simulation flag is.
                valueCache.TryAdd(alarmId, new DataValue(new Variant(false))
                {
                    SourceTimestamp = System.DateTime.Now,
                    StatusCode = StatusCodes.Good
                });

                // The measurement's own SystemAlarm variable uses offset 2^25. For id 3 the slot
                // is 33554435. It is bound by browse name directly under the measurement node.
                alarmId = (uint)Math.Pow(2, 25) + treeNode.SystemAlarmNode.Id;
                setVariableConfiguration(nodeId, "SystemAlarm",
                    new UACacheAddress
                    {
                        StructureId = structureId,
                        ValueId = alarmId
                    });

                if (simulationSupport)
                {
                    valueCache.TryAdd(alarmId, new DataValue(new Variant(false)));
                }
                else
                {
                    valueCache.TryAdd(alarmId, new DataValue(new StatusCode(StatusCodes.BadWaitingForInitialData)));
                }
            }
            else
            {
                throw new Exception(String.Format("range violation of alarm id: tree node caption: \"{0}\", structure id: {1}, treeNode id: {2}, type: {3}, alarm id: {4}",
                        treeNode.Caption, structureId, treeNode.Id, treeNode.GetType(), treeNode.SystemAlarmNode.Id));
            }
        }

        /// <summary>
        /// Passes through to the node manager, which creates an object instance of the given type.
        /// The callers treat a null return as "not created" and skip the node's statics.
        /// </summary>
        private ObjectNode createNode(string fullName, string shortName, string description, uint typeId, NodeId parentNodeId)
        {
            return nodeMng.createNode(fullName, shortName, description, typeId, parentNodeId);
        }

        /// <summary>
        /// Finds a node by its dot-joined full name. The string is used as the identifier in the
        /// instance namespace.
        /// </summary>
        private Node findNode(string name)
        {
            NodeId nodeId = new NodeId(name, nodeMng.InstanceNamespaceIndex);
            return nodeMng.FindInMemoryNode(nodeId);
        }

        /// <summary>
        /// Finds a node whose id is already known, for example one just returned by createNode.
        /// </summary>
        private Node findNode(NodeId nodeId)
        {
            return nodeMng.FindInMemoryNode(nodeId);
        }

        /// <summary>
        /// Creates a scalar, read-only variable under parentNodeId with a HasComponent reference,
        /// using fullName as its string node id and shortName as its browse and display name. The
        /// result is not returned, so callers find the variable again by name.
        /// </summary>
        private void createVariable(string fullName, string shortName, NodeId parentNodeId,
            NodeId dataType, NodeId typeDefinitionId, uint valueType, string description, Variant value)
        {

            // ParentAsOwner ties the variable to its parent. Both the requested node id and the
            // browse name use the default namespace index.
            CreateVariableSettings variableSettings = new CreateVariableSettings
            {
                ParentNodeId = parentNodeId,
                ReferenceTypeId = ReferenceTypeIds.HasComponent,
                RequestedNodeId = new NodeId(fullName, nodeMng.DefaultNamespaceIndex),
                BrowseName = new QualifiedName(shortName, nodeMng.DefaultNamespaceIndex),
                DisplayName = shortName,
                Description = description,
                AccessLevel = AccessLevels.CurrentRead,
                DataType = dataType,
                ValueRank = ValueRanks.Scalar,
                MinimumSamplingInterval = 0.0,
                Historizing = false,
                TypeDefinitionId = typeDefinitionId,
                ParentAsOwner = true,
                ValueType = valueType,
                Value = value
            };

            nodeMng.CreateVariable(nodeMng.Server.DefaultRequestContext, variableSettings);
        }

        /// <summary>
        /// Binds the given variable itself to a cache address, so reads are served from that cache
        /// slot.
        /// </summary>
        private void setVariableConfiguration(NodeId variableId, UACacheAddress cacheAddress)
        {
            nodeMng.SetVariableConfiguration(variableId, 2, cacheAddress);
        }

        /// <summary>
        /// Binds the child with browseName, a type-namespace name, under the node named fullName in
        /// the instance namespace.
        /// </summary>
        private void setVariableConfiguration(string fullName, string browseName, UACacheAddress cacheAddress)
        {
            nodeMng.SetVariableConfiguration(new NodeId(fullName, nodeMng.InstanceNamespaceIndex),
                new QualifiedName(browseName, nodeMng.TypeNamespaceIndex), 2, cacheAddress);
        }

        /// <summary>
        /// Binds the child with browseName under a node whose id is already known.
        /// </summary>
        private void setVariableConfiguration(NodeId nodeId, string browseName, UACacheAddress cacheAddress)
        {
            nodeMng.SetVariableConfiguration(nodeId,
                new QualifiedName(browseName, nodeMng.TypeNamespaceIndex), 2, cacheAddress);
        }

        /// <summary>
        /// Writes a value into the child browseName of the node given by its full name.
        /// </summary>
        private void setVariableValue(string fullName, string browseName, Variant value)
        {
            nodeMng.setVariableValue(fullName, browseName, value);
        }

        /// <summary>
        /// Writes a value into the child browseName of the node given by its id.
        /// </summary>
        private void setVariableValue(NodeId nodeId, string browseName, Variant value)
        {
            nodeMng.setVariableValue(nodeId, browseName, value);
        }

        /// <summary>
        /// Writes a value directly into the variable with the given id.
        /// </summary>
        private void setVariableValue(NodeId nodeId, Variant value)
        {
            nodeMng.setVariableValue(nodeId, value);
        }
    }

}
