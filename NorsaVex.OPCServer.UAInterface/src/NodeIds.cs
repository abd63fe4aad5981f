namespace NorsaVex.OPCServer.UAInterface
{
    using System.CodeDom.Compiler;
    using NormeTra.UaBase;
    
    /// <summary> 
    /// A class that declares constants for all Variables in the model.
    /// </summary>
    [GeneratedCodeAttribute("UaModeler", "1.5.2")]
    public static class VariableIds
    {
        /// <summary> 
        /// The identifier for the OPCExportChannelNodeType_ChannelUnit Variable in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportChannelNodeType_ChannelUnit = new ExpandedNodeId(6048, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportChannelNodeType_MountingAngle Variable in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportChannelNodeType_MountingAngle = new ExpandedNodeId(6050, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportChannelNodeType_Name Variable in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportChannelNodeType_Name = new ExpandedNodeId(6012, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportChannelNodeType_ZeroOffset Variable in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportChannelNodeType_ZeroOffset = new ExpandedNodeId(6053, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportMachineGroupNodeType_Name Variable in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportMachineGroupNodeType_Name = new ExpandedNodeId(6015, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportMachineNodeType_MachineState Variable in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportMachineNodeType_MachineState = new ExpandedNodeId(6094, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportMachineNodeType_Name Variable in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportMachineNodeType_Name = new ExpandedNodeId(6016, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportPlantNodeType_Name Variable in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportPlantNodeType_Name = new ExpandedNodeId(6018, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportAlarmNodeType_Limit Variable in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportAlarmNodeType_Limit = new ExpandedNodeId(6034, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportMeasurementNodeType_AlertHigh Variable in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportMeasurementNodeType_AlertHigh = new ExpandedNodeId(6066, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportMeasurementNodeType_AlertHigh_Limit Variable in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportMeasurementNodeType_AlertHigh_Limit = new ExpandedNodeId(6067, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportMeasurementNodeType_AlertLow Variable in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportMeasurementNodeType_AlertLow = new ExpandedNodeId(6068, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportMeasurementNodeType_AlertLow_Limit Variable in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportMeasurementNodeType_AlertLow_Limit = new ExpandedNodeId(6069, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportMeasurementNodeType_DangerHigh Variable in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportMeasurementNodeType_DangerHigh = new ExpandedNodeId(6070, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportMeasurementNodeType_DangerHigh_Limit Variable in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportMeasurementNodeType_DangerHigh_Limit = new ExpandedNodeId(6071, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportMeasurementNodeType_DangerLow Variable in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportMeasurementNodeType_DangerLow = new ExpandedNodeId(6072, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportMeasurementNodeType_DangerLow_Limit Variable in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportMeasurementNodeType_DangerLow_Limit = new ExpandedNodeId(6073, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportMeasurementNodeType_DetectorType Variable in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportMeasurementNodeType_DetectorType = new ExpandedNodeId(6075, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportMeasurementNodeType_LowerScale Variable in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportMeasurementNodeType_LowerScale = new ExpandedNodeId(6006, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportMeasurementNodeType_MeasurementType Variable in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportMeasurementNodeType_MeasurementType = new ExpandedNodeId(6076, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportMeasurementNodeType_MeasurementUnit Variable in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportMeasurementNodeType_MeasurementUnit = new ExpandedNodeId(6003, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportMeasurementNodeType_Name Variable in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportMeasurementNodeType_Name = new ExpandedNodeId(6014, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportMeasurementNodeType_ReferenceValue Variable in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportMeasurementNodeType_ReferenceValue = new ExpandedNodeId(6078, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportMeasurementNodeType_SystemAlarm Variable in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportMeasurementNodeType_SystemAlarm = new ExpandedNodeId(6080, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportMeasurementNodeType_SystemAlarm_ChannelDataQualityIsBad Variable in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportMeasurementNodeType_SystemAlarm_ChannelDataQualityIsBad = new ExpandedNodeId(6088, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportMeasurementNodeType_SystemAlarm_CVMConnectionLost Variable in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportMeasurementNodeType_SystemAlarm_CVMConnectionLost = new ExpandedNodeId(6027, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportMeasurementNodeType_SystemAlarm_CVMSystemAlarm Variable in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportMeasurementNodeType_SystemAlarm_CVMSystemAlarm = new ExpandedNodeId(6084, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportMeasurementNodeType_SystemAlarm_DataConnectionLost Variable in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportMeasurementNodeType_SystemAlarm_DataConnectionLost = new ExpandedNodeId(6081, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportMeasurementNodeType_SystemAlarm_SensorFailureDetected Variable in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportMeasurementNodeType_SystemAlarm_SensorFailureDetected = new ExpandedNodeId(6086, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportMeasurementNodeType_UpperScale Variable in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportMeasurementNodeType_UpperScale = new ExpandedNodeId(6005, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportSystemAlarmNodeType_ChannelDataQualityIsBad Variable in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportSystemAlarmNodeType_ChannelDataQualityIsBad = new ExpandedNodeId(6137, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportSystemAlarmNodeType_CVMConnectionLost Variable in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportSystemAlarmNodeType_CVMConnectionLost = new ExpandedNodeId(6004, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportSystemAlarmNodeType_CVMSystemAlarm Variable in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportSystemAlarmNodeType_CVMSystemAlarm = new ExpandedNodeId(6133, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportSystemAlarmNodeType_DataConnectionLost Variable in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportSystemAlarmNodeType_DataConnectionLost = new ExpandedNodeId(6128, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportSystemAlarmNodeType_SensorFailureDetected Variable in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportSystemAlarmNodeType_SensorFailureDetected = new ExpandedNodeId(6135, "http://www.norsavex.com/OPCServer/");
    }
    
    /// <summary> 
    /// A class that declares constants for all VariableTypes in the model.
    /// </summary>
    [GeneratedCodeAttribute("UaModeler", "1.5.2")]
    public static class VariableTypeIds
    {
        public static readonly NodeId PropertyType = NormeTra.UaBase.VariableTypeIds.PropertyType, BaseVariableType = NormeTra.UaBase.VariableTypeIds.BaseVariableType; // the SDK's ids this class hides
        /// <summary> 
        /// The identifier for the OPCExportAlarmNodeType VariableType in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportAlarmNodeType = new ExpandedNodeId(2003, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportMeasurementNodeType VariableType in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportMeasurementNodeType = new ExpandedNodeId(2004, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportSystemAlarmNodeType VariableType in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportSystemAlarmNodeType = new ExpandedNodeId(2002, "http://www.norsavex.com/OPCServer/");
    }
    
    /// <summary> 
    /// A class that declares constants for all ObjectTypes in the model.
    /// </summary>
    [GeneratedCodeAttribute("UaModeler", "1.5.2")]
    public static class ObjectTypeIds
    {
        public static readonly NodeId FolderType = NormeTra.UaBase.ObjectTypeIds.FolderType; // the SDK's id this class hides
        /// <summary> 
        /// The identifier for the OPCExportChannelNodeType ObjectType in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportChannelNodeType = new ExpandedNodeId(1007, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportMachineGroupNodeType ObjectType in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportMachineGroupNodeType = new ExpandedNodeId(1011, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportMachineNodeType ObjectType in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportMachineNodeType = new ExpandedNodeId(1005, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportMachineStateNodeType ObjectType in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportMachineStateNodeType = new ExpandedNodeId(1010, "http://www.norsavex.com/OPCServer/");
        
        /// <summary> 
        /// The identifier for the OPCExportPlantNodeType ObjectType in the model.
        /// </summary>
        public static readonly ExpandedNodeId OPCExportPlantNodeType = new ExpandedNodeId(1003, "http://www.norsavex.com/OPCServer/");
    }
}
