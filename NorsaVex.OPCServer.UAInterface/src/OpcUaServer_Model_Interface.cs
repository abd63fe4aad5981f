#region Using Directives

using NormeTra.UaBase;

#endregion
    
namespace NorsaVex.OPCServer.UAInterface {
    #region Namespaces

    /// <summary>
    /// A class that declares constants for all namespaces referenced by the model design.
    /// </summary>
    public static class Namespaces
    {
        /// <summary>
        /// The URI for the OpcUa namespace (.NET code namespace is 'Opc.Ua').
        /// </summary>
        public const string OpcUa = "http://opcfoundation.org/UA/";

        /// <summary>
        /// The XML namespace for the OpcUa namespace (.NET code namespace is 'Opc.Ua').
        /// </summary>
        public const string OpcUaXsd = "http://opcfoundation.org/UA/2008/02/Types.xsd";

        /// <summary>
        /// The URI for the UAInterface namespace (.NET code namespace is 'NorsaVex.OPCServer.UAInterface').
        /// </summary>
        public const string UAInterface = "http://www.norsavex.com/OPCServer/";

        /// <summary>
        /// The XML namespace for the UAInterface namespace (.NET code namespace is 'NorsaVex.OPCServer.UAInterface').
        /// </summary>
        public const string UAInterfaceXsd = "http://www.norsavex.com/OPCServer/Types.xsd";
    }

    #endregion Namespaces
}

    
namespace NorsaVex.OPCServer.UAInterface {
    #region ObjectType Node Identifiers

    /// <summary>
    /// A class that declares constants for all ObjectTypes in the design.
    /// </summary>
	/// <remarks>
	/// Every constant is a numeric identifier for an ObjectType in the model design.
	/// These constants are used as the NodeId.Identifier for an instance of the ObjectType.
	/// </remarks>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("UaModeler", "1.5.2")]
    public static class ObjectTypes
    {
        /// <summary>The identifier for the OPCExportChannelNodeType ObjectType.</summary>
        public const uint OPCExportChannelNodeType = 1007u;

        /// <summary>The identifier for the OPCExportMachineGroupNodeType ObjectType.</summary>
        public const uint OPCExportMachineGroupNodeType = 1011u;

        /// <summary>The identifier for the OPCExportMachineNodeType ObjectType.</summary>
        public const uint OPCExportMachineNodeType = 1005u;

        /// <summary>The identifier for the OPCExportMachineStateNodeType ObjectType.</summary>
        public const uint OPCExportMachineStateNodeType = 1010u;

        /// <summary>The identifier for the OPCExportPlantNodeType ObjectType.</summary>
        public const uint OPCExportPlantNodeType = 1003u;
    }

    #endregion ObjectType Node Identifiers
}

    
namespace NorsaVex.OPCServer.UAInterface {
    #region Variable Node Identifiers

    /// <summary>
    /// A class that declares constants for all Variables in the design.
    /// </summary>
	/// <remarks>
	/// Every constant is a numeric identifier for an Variable in the model design.
	/// These constants are used as the NodeId.Identifier for an instance of the Variable.
	/// </remarks>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("UaModeler", "1.5.2")]
    public static class Variables
    {
        /// <summary>The identifier for the OPCExportChannelNodeType_ChannelUnit Variable.</summary>
        public const uint OPCExportChannelNodeType_ChannelUnit = 6048u;

        /// <summary>The identifier for the OPCExportChannelNodeType_MountingAngle Variable.</summary>
        public const uint OPCExportChannelNodeType_MountingAngle = 6050u;

        /// <summary>The identifier for the OPCExportChannelNodeType_Name Variable.</summary>
        public const uint OPCExportChannelNodeType_Name = 6012u;

        /// <summary>The identifier for the OPCExportChannelNodeType_ZeroOffset Variable.</summary>
        public const uint OPCExportChannelNodeType_ZeroOffset = 6053u;

        /// <summary>The identifier for the OPCExportMachineGroupNodeType_Name Variable.</summary>
        public const uint OPCExportMachineGroupNodeType_Name = 6015u;

        /// <summary>The identifier for the OPCExportMachineNodeType_MachineState Variable.</summary>
        public const uint OPCExportMachineNodeType_MachineState = 6094u;

        /// <summary>The identifier for the OPCExportMachineNodeType_Name Variable.</summary>
        public const uint OPCExportMachineNodeType_Name = 6016u;

        /// <summary>The identifier for the OPCExportPlantNodeType_Name Variable.</summary>
        public const uint OPCExportPlantNodeType_Name = 6018u;

        /// <summary>The identifier for the OPCExportAlarmNodeType_Limit Variable.</summary>
        public const uint OPCExportAlarmNodeType_Limit = 6034u;

        /// <summary>The identifier for the OPCExportMeasurementNodeType_AlertHigh Variable.</summary>
        public const uint OPCExportMeasurementNodeType_AlertHigh = 6066u;

        /// <summary>The identifier for the OPCExportMeasurementNodeType_AlertHigh_Limit Variable.</summary>
        public const uint OPCExportMeasurementNodeType_AlertHigh_Limit = 6067u;

        /// <summary>The identifier for the OPCExportMeasurementNodeType_AlertLow Variable.</summary>
        public const uint OPCExportMeasurementNodeType_AlertLow = 6068u;

        /// <summary>The identifier for the OPCExportMeasurementNodeType_AlertLow_Limit Variable.</summary>
        public const uint OPCExportMeasurementNodeType_AlertLow_Limit = 6069u;

        /// <summary>The identifier for the OPCExportMeasurementNodeType_DangerHigh Variable.</summary>
        public const uint OPCExportMeasurementNodeType_DangerHigh = 6070u;

        /// <summary>The identifier for the OPCExportMeasurementNodeType_DangerHigh_Limit Variable.</summary>
        public const uint OPCExportMeasurementNodeType_DangerHigh_Limit = 6071u;

        /// <summary>The identifier for the OPCExportMeasurementNodeType_DangerLow Variable.</summary>
        public const uint OPCExportMeasurementNodeType_DangerLow = 6072u;

        /// <summary>The identifier for the OPCExportMeasurementNodeType_DangerLow_Limit Variable.</summary>
        public const uint OPCExportMeasurementNodeType_DangerLow_Limit = 6073u;

        /// <summary>The identifier for the OPCExportMeasurementNodeType_DetectorType Variable.</summary>
        public const uint OPCExportMeasurementNodeType_DetectorType = 6075u;

        /// <summary>The identifier for the OPCExportMeasurementNodeType_LowerScale Variable.</summary>
        public const uint OPCExportMeasurementNodeType_LowerScale = 6006u;

        /// <summary>The identifier for the OPCExportMeasurementNodeType_MeasurementType Variable.</summary>
        public const uint OPCExportMeasurementNodeType_MeasurementType = 6076u;

        /// <summary>The identifier for the OPCExportMeasurementNodeType_MeasurementUnit Variable.</summary>
        public const uint OPCExportMeasurementNodeType_MeasurementUnit = 6003u;

        /// <summary>The identifier for the OPCExportMeasurementNodeType_Name Variable.</summary>
        public const uint OPCExportMeasurementNodeType_Name = 6014u;

        /// <summary>The identifier for the OPCExportMeasurementNodeType_ReferenceValue Variable.</summary>
        public const uint OPCExportMeasurementNodeType_ReferenceValue = 6078u;

        /// <summary>The identifier for the OPCExportMeasurementNodeType_SystemAlarm Variable.</summary>
        public const uint OPCExportMeasurementNodeType_SystemAlarm = 6080u;

        /// <summary>The identifier for the OPCExportMeasurementNodeType_SystemAlarm_ChannelDataQualityIsBad Variable.</summary>
        public const uint OPCExportMeasurementNodeType_SystemAlarm_ChannelDataQualityIsBad = 6088u;

        /// <summary>The identifier for the OPCExportMeasurementNodeType_SystemAlarm_CVMConnectionLost Variable.</summary>
        public const uint OPCExportMeasurementNodeType_SystemAlarm_CVMConnectionLost = 6027u;

        /// <summary>The identifier for the OPCExportMeasurementNodeType_SystemAlarm_CVMSystemAlarm Variable.</summary>
        public const uint OPCExportMeasurementNodeType_SystemAlarm_CVMSystemAlarm = 6084u;

        /// <summary>The identifier for the OPCExportMeasurementNodeType_SystemAlarm_DataConnectionLost Variable.</summary>
        public const uint OPCExportMeasurementNodeType_SystemAlarm_DataConnectionLost = 6081u;

        /// <summary>The identifier for the OPCExportMeasurementNodeType_SystemAlarm_SensorFailureDetected Variable.</summary>
        public const uint OPCExportMeasurementNodeType_SystemAlarm_SensorFailureDetected = 6086u;

        /// <summary>The identifier for the OPCExportMeasurementNodeType_UpperScale Variable.</summary>
        public const uint OPCExportMeasurementNodeType_UpperScale = 6005u;

        /// <summary>The identifier for the OPCExportSystemAlarmNodeType_ChannelDataQualityIsBad Variable.</summary>
        public const uint OPCExportSystemAlarmNodeType_ChannelDataQualityIsBad = 6137u;

        /// <summary>The identifier for the OPCExportSystemAlarmNodeType_CVMConnectionLost Variable.</summary>
        public const uint OPCExportSystemAlarmNodeType_CVMConnectionLost = 6004u;

        /// <summary>The identifier for the OPCExportSystemAlarmNodeType_CVMSystemAlarm Variable.</summary>
        public const uint OPCExportSystemAlarmNodeType_CVMSystemAlarm = 6133u;

        /// <summary>The identifier for the OPCExportSystemAlarmNodeType_DataConnectionLost Variable.</summary>
        public const uint OPCExportSystemAlarmNodeType_DataConnectionLost = 6128u;

        /// <summary>The identifier for the OPCExportSystemAlarmNodeType_SensorFailureDetected Variable.</summary>
        public const uint OPCExportSystemAlarmNodeType_SensorFailureDetected = 6135u;
    }

    #endregion Variable Node Identifiers
}

    
namespace NorsaVex.OPCServer.UAInterface {
    #region VariableType Node Identifiers

    /// <summary>
    /// A class that declares constants for all VariableTypes in the design.
    /// </summary>
	/// <remarks>
	/// Every constant is a numeric identifier for an VariableType in the model design.
	/// These constants are used as the NodeId.Identifier for an instance of the VariableType.
	/// </remarks>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("UaModeler", "1.5.2")]
    public static class VariableTypes
    {
        /// <summary>The identifier for the OPCExportAlarmNodeType VariableType.</summary>
        public const uint OPCExportAlarmNodeType = 2003u;

        /// <summary>The identifier for the OPCExportMeasurementNodeType VariableType.</summary>
        public const uint OPCExportMeasurementNodeType = 2004u;

        /// <summary>The identifier for the OPCExportSystemAlarmNodeType VariableType.</summary>
        public const uint OPCExportSystemAlarmNodeType = 2002u;
    }

    #endregion VariableType Node Identifiers
}

    
namespace NorsaVex.OPCServer.UAInterface {
    #region BrowseNames

    /// <summary>
    /// A class that declares constants for all BrowseNames in the design.
    /// </summary>
	/// <remarks>
	/// Every constant is a string containing a BrowseName in the model design.
	/// </remarks>
    public static class BrowseNames
    {
        /// <summary>The BrowseName for the 'AlertHigh' Variable.</summary>
        public const string AlertHigh = "AlertHigh";

        /// <summary>The BrowseName for the 'AlertLow' Variable.</summary>
        public const string AlertLow = "AlertLow";

        /// <summary>The BrowseName for the 'CVMConnectionLost' Variable.</summary>
        public const string CVMConnectionLost = "CVMConnectionLost";

        /// <summary>The BrowseName for the 'CVMSystemAlarm' Variable.</summary>
        public const string CVMSystemAlarm = "CVMSystemAlarm";

        /// <summary>The BrowseName for the 'ChannelDataQualityIsBad' Variable.</summary>
        public const string ChannelDataQualityIsBad = "ChannelDataQualityIsBad";

        /// <summary>The BrowseName for the 'ChannelUnit' Variable.</summary>
        public const string ChannelUnit = "ChannelUnit";

        /// <summary>The BrowseName for the 'DangerHigh' Variable.</summary>
        public const string DangerHigh = "DangerHigh";

        /// <summary>The BrowseName for the 'DangerLow' Variable.</summary>
        public const string DangerLow = "DangerLow";

        /// <summary>The BrowseName for the 'DataConnectionLost' Variable.</summary>
        public const string DataConnectionLost = "DataConnectionLost";

        /// <summary>The BrowseName for the 'DetectorType' Variable.</summary>
        public const string DetectorType = "DetectorType";

        /// <summary>The BrowseName for the 'Limit' Variable.</summary>
        public const string Limit = "Limit";

        /// <summary>The BrowseName for the 'LowerScale' Variable.</summary>
        public const string LowerScale = "LowerScale";

        /// <summary>The BrowseName for the 'MachineState' Variable.</summary>
        public const string MachineState = "MachineState";

        /// <summary>The BrowseName for the 'MeasurementType' Variable.</summary>
        public const string MeasurementType = "MeasurementType";

        /// <summary>The BrowseName for the 'MeasurementUnit' Variable.</summary>
        public const string MeasurementUnit = "MeasurementUnit";

        /// <summary>The BrowseName for the 'MountingAngle' Variable.</summary>
        public const string MountingAngle = "MountingAngle";

        /// <summary>The BrowseName for the 'Name' Variable.</summary>
        public const string Name = "Name";

        /// <summary>The BrowseName for the 'OPCExportAlarmNodeType' VariableType.</summary>
        public const string OPCExportAlarmNodeType = "OPCExportAlarmNodeType";

        /// <summary>The BrowseName for the 'OPCExportChannelNodeType' ObjectType.</summary>
        public const string OPCExportChannelNodeType = "OPCExportChannelNodeType";

        /// <summary>The BrowseName for the 'OPCExportMachineGroupNodeType' ObjectType.</summary>
        public const string OPCExportMachineGroupNodeType = "OPCExportMachineGroupNodeType";

        /// <summary>The BrowseName for the 'OPCExportMachineNodeType' ObjectType.</summary>
        public const string OPCExportMachineNodeType = "OPCExportMachineNodeType";

        /// <summary>The BrowseName for the 'OPCExportMachineStateNodeType' ObjectType.</summary>
        public const string OPCExportMachineStateNodeType = "OPCExportMachineStateNodeType";

        /// <summary>The BrowseName for the 'OPCExportMeasurementNodeType' VariableType.</summary>
        public const string OPCExportMeasurementNodeType = "OPCExportMeasurementNodeType";

        /// <summary>The BrowseName for the 'OPCExportPlantNodeType' ObjectType.</summary>
        public const string OPCExportPlantNodeType = "OPCExportPlantNodeType";

        /// <summary>The BrowseName for the 'OPCExportSystemAlarmNodeType' VariableType.</summary>
        public const string OPCExportSystemAlarmNodeType = "OPCExportSystemAlarmNodeType";

        /// <summary>The BrowseName for the 'ReferenceValue' Variable.</summary>
        public const string ReferenceValue = "ReferenceValue";

        /// <summary>The BrowseName for the 'SensorFailureDetected' Variable.</summary>
        public const string SensorFailureDetected = "SensorFailureDetected";

        /// <summary>The BrowseName for the 'SystemAlarm' Variable.</summary>
        public const string SystemAlarm = "SystemAlarm";

        /// <summary>The BrowseName for the 'UpperScale' Variable.</summary>
        public const string UpperScale = "UpperScale";

        /// <summary>The BrowseName for the 'ZeroOffset' Variable.</summary>
        public const string ZeroOffset = "ZeroOffset";
    }

    #endregion BrowseNames
}
