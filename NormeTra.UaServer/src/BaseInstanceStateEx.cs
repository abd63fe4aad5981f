#region Using Directives

using System;
using System.Security.Cryptography.X509Certificates;
using NormeTra.UaBase;

#endregion

namespace NormeTra.UaServer
{
    /// <summary>
    /// Defines settings used when creating a new variable type.
    /// </summary>
    public class CreateVariableTypeSettings : CreateTypeSettings
    {
        #region Public Constructor
        /// <summary>
        /// Initializes the node attributes and the settings.
        /// </summary>
        public CreateVariableTypeSettings()
        {
            // The same attributes object is set in both the base settings and the base field, so
            // the typed properties below and the base settings read and write one instance.
            Settings.Attributes = base.Attributes = new VariableTypeAttributes();
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets a flag indicating whether node is abstract.
        /// </summary>
        public bool IsAbstract
        {
            // An attribute counts only while its mask bit is set; a value stored with the bit
            // cleared reads as the default.
            get { return ((Attributes.SpecifiedAttributes & (uint)NodeAttributesMask.IsAbstract) != 0) && Attributes.IsAbstract; }
            // Setting false clears the mask bit, so false is sent as "not specified", not as an
            // explicit false.
            set { if (value) { Attributes.SpecifiedAttributes |= (uint)NodeAttributesMask.IsAbstract; } else { Attributes.SpecifiedAttributes &= ~(uint)NodeAttributesMask.IsAbstract; } Attributes.IsAbstract = value; }
        }

        /// <summary>
        /// Gets or sets the value for the initial value.
        /// </summary>
        public Variant Value
        {
            // Setting a null variant clears the mask bit, so the value is left out.
            get { return ((Attributes.SpecifiedAttributes & (uint)NodeAttributesMask.Value) != 0) ? Attributes.Value : Variant.Null; }
            set { if (!value.IsNull) { Attributes.SpecifiedAttributes |= (uint)NodeAttributesMask.Value; } else { Attributes.SpecifiedAttributes &= ~(uint)NodeAttributesMask.Value; } Attributes.Value = value; }
        }

        /// <summary>
        /// Gets or sets the node data type.
        /// </summary>
        public NodeId DataType
        {
            get { return ((Attributes.SpecifiedAttributes & (uint)NodeAttributesMask.DataType) != 0) ? Attributes.DataType : null; }
            set { if (value != null) { Attributes.SpecifiedAttributes |= (uint)NodeAttributesMask.DataType; } else { Attributes.SpecifiedAttributes &= ~(uint)NodeAttributesMask.DataType; } Attributes.DataType = value; }
        }

        /// <summary>
        /// Gets or sets the initial value ranking.
        /// </summary>
        public int ValueRank
        {
            // -2 marks "not specified": setting -2 clears the bit, and reading with the bit clear
            // returns -2.
            get { return ((Attributes.SpecifiedAttributes & (uint)NodeAttributesMask.ValueRank) != 0) ? Attributes.ValueRank : -2; }
            set { if (value != -2) { Attributes.SpecifiedAttributes |= (uint)NodeAttributesMask.ValueRank; } else { Attributes.SpecifiedAttributes &= ~(uint)NodeAttributesMask.ValueRank; } Attributes.ValueRank = value; }
        }

        /// <summary>
        /// Gets or sets the initial array dimensions.
        /// </summary>
        public UInt32Collection ArrayDimensions
        {
            // Setting null clears the mask bit, so no array dimensions are sent.
            get { return ((Attributes.SpecifiedAttributes & (uint)NodeAttributesMask.ArrayDimensions) != 0) ? Attributes.ArrayDimensions : null; }
            set { if (value != null) { Attributes.SpecifiedAttributes |= (uint)NodeAttributesMask.ArrayDimensions; } else { Attributes.SpecifiedAttributes &= ~(uint)NodeAttributesMask.ArrayDimensions; } Attributes.ArrayDimensions = value; }
        }
        #endregion

        #region Private Properties ...
        /// <summary>
        /// Gets the node attributes.
        /// </summary>
        internal VariableTypeAttributes Attributes
        {
            // The cast holds only because the constructor stored a VariableTypeAttributes in the
            // base field.
            get { return (VariableTypeAttributes)base.Attributes; }
        }
        #endregion
    }

    /// <summary>
    /// Defines settings used when creating a new data type.
    /// </summary>
    public class CreateDataTypeSettings : CreateTypeSettings
    {
        #region Public Constructor
        /// <summary>
        /// Initializes the node attributes and the settings.
        /// </summary>
        public CreateDataTypeSettings()
        {
            // As with variable types, one attributes object is shared between the base settings
            // and the base field.
            Settings.Attributes = base.Attributes = new DataTypeAttributes();
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets or sets a flag indicating whether node is abstract.
        /// </summary>
        public bool IsAbstract
        {
            get { return ((Attributes.SpecifiedAttributes & (uint)NodeAttributesMask.IsAbstract) != 0) && Attributes.IsAbstract; }
            set { if (value) { Attributes.SpecifiedAttributes |= (uint)NodeAttributesMask.IsAbstract; } else { Attributes.SpecifiedAttributes &= ~(uint)NodeAttributesMask.IsAbstract; } Attributes.IsAbstract = value; }
        }
        #endregion

        #region Private Properties ...
        /// <summary>
        /// Gets the node attributes.
        /// </summary>
        internal DataTypeAttributes Attributes
        {
            get { return (DataTypeAttributes)base.Attributes; }
        }
        #endregion
    }

    /// <summary>
    /// Defines settings used when creating a new reference type.
    /// </summary>
    public class CreateReferenceTypeSettings : CreateTypeSettings
    {
        #region Public Constructor
        /// <summary>
        /// Initializes the node attributes and the settings.
        /// </summary>
        public CreateReferenceTypeSettings()
        {
            Settings.Attributes = base.Attributes = new ReferenceTypeAttributes();
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets or sets a flag indicating whether node is abstract.
        /// </summary>
        public bool IsAbstract
        {
            get { return ((Attributes.SpecifiedAttributes & (uint)NodeAttributesMask.IsAbstract) != 0) && Attributes.IsAbstract; }
            set { if (value) { Attributes.SpecifiedAttributes |= (uint)NodeAttributesMask.IsAbstract; } else { Attributes.SpecifiedAttributes &= ~(uint)NodeAttributesMask.IsAbstract; } Attributes.IsAbstract = value; }
        }

        /// <summary>
        /// Gets or sets a flag indicating whether node is symmetric.
        /// </summary>
        public bool Symmetric
        {
            // As with IsAbstract, false clears the bit instead of sending an explicit false.
            get { return ((Attributes.SpecifiedAttributes & (uint)NodeAttributesMask.Symmetric) != 0) && Attributes.Symmetric; }
            set { if (value) { Attributes.SpecifiedAttributes |= (uint)NodeAttributesMask.Symmetric; } else { Attributes.SpecifiedAttributes &= ~(uint)NodeAttributesMask.Symmetric; } Attributes.Symmetric = value; }
        }

        /// <summary>
        /// Gets or sets the initial localized text.
        /// </summary>
        public LocalizedText InverseName
        {
            // Setting null clears the mask bit, so no inverse name is sent.
            get { return ((Attributes.SpecifiedAttributes & (uint)NodeAttributesMask.InverseName) != 0) ? Attributes.InverseName : null; }
            set { if (value != null) { Attributes.SpecifiedAttributes |= (uint)NodeAttributesMask.InverseName; } else { Attributes.SpecifiedAttributes &= ~(uint)NodeAttributesMask.InverseName; } Attributes.InverseName = value; }
        }
        #endregion

        #region Private Properties ...
        /// <summary>
        /// Gets the node attributes.
        /// </summary>
        internal ReferenceTypeAttributes Attributes
        {
            get { return (ReferenceTypeAttributes)base.Attributes; }
        }
        #endregion
    }

    /// <summary>
    /// Defines NodeId generation settings.
    /// </summary>
    public class NodeIdGenerationSettings
    {
        #region Public Constructor
        /// <summary>
        /// Initializes the object.
        /// </summary>
        public NodeIdGenerationSettings()
        {
            // set default values.
            NextNumericId = 1;
            // By default new ids are GUIDs, so the numeric counter is used only when this is
            // switched to a numeric type.
            AutogeneratedIdType = IdType.Guid;
            ComponentDelimiter = '.';
            // The first delimiter is kept apart from the others so the text after the parent id
            // can use a different separator than between later components; both start as '.'.
            FirstComponentDelimiter = '.';
        }

        #endregion

        #region Public Properties
        /// <summary>
        /// Gets or sets the next numeric id.
        /// </summary>
        public uint NextNumericId { get; set; }

        /// <summary>
        /// Gets or sets the automatically generated id type.
        /// </summary>
        public IdType AutogeneratedIdType { get; set; }

        /// <summary>
        /// Gets or sets the component delimiter.
        /// </summary>
        public char ComponentDelimiter { get; set; }

        /// <summary>
        /// Gets or sets the first component delimiter.
        /// </summary>
        public char FirstComponentDelimiter { get; set; }
        #endregion
    }
}
