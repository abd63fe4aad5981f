// Stand-in for the SDK base (NormeTra.UaBase): the attributes that tie model classes and their members to OPC UA types and instance declarations.
using System;

namespace NormeTra.UaBase
{
    /// <summary>
    /// Marks a class as the model of an OPC UA type. Properties whose type carries this attribute
    /// are mapped as child nodes with their own members.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class UaTypeDefinitionAttribute : Attribute
    {
        /// <summary>
        /// The numeric identifier of the type node.
        /// </summary>
        public uint NodeId { get; set; }

        /// <summary>
        /// The namespace of the type node.
        /// </summary>
        public string NamespaceUri { get; set; }
    }

    /// <summary>
    /// Marks a property as an instance declaration of its model's type: by default the value of
    /// the child node named like the property; with IsValue the Value of the node itself; with
    /// another AttributeId that attribute of the node itself.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public class UaInstanceDeclarationAttribute : Attribute
    {
        public UaInstanceDeclarationAttribute()
        {
            AttributeId = Attributes.Value;
        }

        /// <summary>
        /// The attribute the property holds.
        /// </summary>
        public uint AttributeId { get; set; }

        /// <summary>
        /// True if the property holds the Value of the node the model is mapped to.
        /// </summary>
        public bool IsValue { get; set; }

        /// <summary>
        /// The namespace of the browse name of the child node (namespace 0 if not set).
        /// </summary>
        public string NamespaceUri { get; set; }
    }
}
