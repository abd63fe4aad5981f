// Stand-in for the SDK base (NormeTra.UaBase): maps the members of model objects to attributes of nodes found by browse path.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace NormeTra.UaBase
{
    /// <summary>
    /// The context of a call into a model mapper (a request or a session).
    /// </summary>
    public interface IMapperContext
    {
    }

    /// <summary>
    /// Returns the value of a mapping instead of the mapped member.
    /// </summary>
    public delegate DataValue ModelMappingGetValueHandler(IMapperContext context);

    /// <summary>
    /// Maps a model object to nodes and reads and writes the mapped members.
    /// </summary>
    public interface IModelMapper
    {
        ModelHandle GetModelHandle(StringTable namespaceUris, object instance);
        DataValue GetValue(IMapperContext context, ModelMapping mapping);
        bool SetValue(IMapperContext context, ModelMapping mapping, DataValue value);
    }

    /// <summary>
    /// The mappings of one model object.
    /// </summary>
    public class ModelHandle
    {
        public ModelHandle()
        {
            Mappings = new List<ModelMapping>();
        }

        public List<ModelMapping> Mappings { get; private set; }

        /// <summary>
        /// Data the user of the handle attaches to it.
        /// </summary>
        public object UserData { get; set; }
    }

    /// <summary>
    /// One member of a model object and the node attribute it stands for. The node is found by
    /// following BrowsePath (hierarchical references) from the node the model is linked to.
    /// </summary>
    public class ModelMapping
    {
        /// <summary>
        /// The browse names from the linked node to the mapped node (empty for the linked node itself).
        /// </summary>
        public QualifiedName[] BrowsePath { get; set; }

        public uint AttributeId { get; set; }

        /// <summary>
        /// The object that holds the mapped member.
        /// </summary>
        public object Instance { get; set; }

        /// <summary>
        /// The node found for the browse path.
        /// </summary>
        public NodeId NodeId { get; set; }

        public StatusCode StatusCode { get; set; }

        /// <summary>
        /// Delegates that replace the member: a ModelMappingGetValueHandler supplies the value.
        /// </summary>
        public object MappingData { get; set; }

        internal PropertyInfo Property { get; set; }
    }

    /// <summary>
    /// The default mapper: maps the properties marked with UaInstanceDeclaration.
    /// </summary>
    public class ModelMapper : IModelMapper
    {
        #region IModelMapper Members
        ModelHandle IModelMapper.GetModelHandle(StringTable namespaceUris, object instance)
        {
            return GetModelHandle(namespaceUris, instance);
        }

        DataValue IModelMapper.GetValue(IMapperContext context, ModelMapping mapping)
        {
            return GetValue(context, mapping);
        }

        bool IModelMapper.SetValue(IMapperContext context, ModelMapping mapping, DataValue value)
        {
            return SetValue(context, mapping, value);
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Returns the mappings of the instance's declared members. Members of child models are
        /// mapped below the child's browse name; a child model that is null is left out, and so is
        /// a member whose namespace is not in the table.
        /// </summary>
        public static ModelHandle GetModelHandle(StringTable namespaceUris, object instance)
        {
            ModelHandle handle = new ModelHandle();

            if (instance != null)
            {
                CollectMappings(namespaceUris, instance, new List<QualifiedName>(), handle.Mappings, new HashSet<object>());
            }

            return handle;
        }

        /// <summary>
        /// Returns the current value of the mapped member, or of its handler if one is set.
        /// </summary>
        public static DataValue GetValue(IMapperContext context, ModelMapping mapping)
        {
            ModelMappingGetValueHandler handler = FindHandler(mapping);

            if (handler != null)
            {
                return handler(context);
            }

            if (mapping.Property == null || mapping.Instance == null || !mapping.Property.CanRead)
            {
                return new DataValue() { StatusCode = StatusCodes.BadNotReadable };
            }

            object value = mapping.Property.GetValue(mapping.Instance, null);

            // enumerations are Int32 values in OPC UA.
            if (value != null && value.GetType().IsEnum)
            {
                value = Convert.ToInt32(value);
            }

            DateTime now = DateTime.UtcNow;

            return new DataValue()
            {
                WrappedValue = (value != null) ? new Variant(value) : Variant.Null,
                SourceTimestamp = now,
                ServerTimestamp = now
            };
        }

        /// <summary>
        /// Writes the value into the mapped member. Returns false if the member cannot be written.
        /// </summary>
        public static bool SetValue(IMapperContext context, ModelMapping mapping, DataValue value)
        {
            if (mapping.Property == null || mapping.Instance == null || !mapping.Property.CanWrite)
            {
                return false;
            }

            object converted = ConvertTo(mapping.Property.PropertyType, value.Value);
            mapping.Property.SetValue(mapping.Instance, converted, null);
            return true;
        }
        #endregion

        #region Private Methods
        private static void CollectMappings(StringTable namespaceUris, object instance, List<QualifiedName> path, List<ModelMapping> mappings, HashSet<object> visited)
        {
            if (!visited.Add(instance))
            {
                return;
            }

            foreach (PropertyInfo property in GetDeclaredProperties(instance.GetType()))
            {
                UaInstanceDeclarationAttribute declaration = (UaInstanceDeclarationAttribute)Attribute.GetCustomAttribute(property, typeof(UaInstanceDeclarationAttribute), true);

                if (declaration.IsValue || declaration.AttributeId != Attributes.Value)
                {
                    // an attribute of the node the instance is mapped to.
                    mappings.Add(CreateMapping(path, declaration.IsValue ? Attributes.Value : declaration.AttributeId, instance, property));
                    continue;
                }

                int namespaceIndex = namespaceUris.IndexOf(declaration.NamespaceUri ?? Namespaces.OpcUa);

                if (namespaceIndex < 0)
                {
                    continue;
                }

                List<QualifiedName> childPath = new List<QualifiedName>(path);
                childPath.Add(new QualifiedName(property.Name, (ushort)namespaceIndex));

                if (property.PropertyType.IsDefined(typeof(UaTypeDefinitionAttribute), true))
                {
                    // a child model: its own declarations lie below the child node.
                    object child = property.CanRead ? property.GetValue(instance, null) : null;

                    if (child != null)
                    {
                        CollectMappings(namespaceUris, child, childPath, mappings, visited);
                    }

                    continue;
                }

                // the value of a child node.
                mappings.Add(CreateMapping(childPath, Attributes.Value, instance, property));
            }
        }

        /// <summary>
        /// Returns the declared properties; a property hidden with 'new' in a derived class is
        /// replaced by the derived one.
        /// </summary>
        private static List<PropertyInfo> GetDeclaredProperties(Type type)
        {
            Dictionary<string, PropertyInfo> properties = new Dictionary<string, PropertyInfo>();

            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.GetIndexParameters().Length > 0 || !Attribute.IsDefined(property, typeof(UaInstanceDeclarationAttribute), true))
                {
                    continue;
                }

                PropertyInfo existing;

                if (properties.TryGetValue(property.Name, out existing) && !property.DeclaringType.IsSubclassOf(existing.DeclaringType))
                {
                    continue;
                }

                properties[property.Name] = property;
            }

            return new List<PropertyInfo>(properties.Values);
        }

        private static ModelMapping CreateMapping(List<QualifiedName> path, uint attributeId, object instance, PropertyInfo property)
        {
            return new ModelMapping()
            {
                BrowsePath = path.ToArray(),
                AttributeId = attributeId,
                Instance = instance,
                Property = property,
                StatusCode = StatusCodes.Good
            };
        }

        private static ModelMappingGetValueHandler FindHandler(ModelMapping mapping)
        {
            IEnumerable delegates = mapping.MappingData as IEnumerable;

            if (delegates != null)
            {
                foreach (object handler in delegates)
                {
                    if (handler is ModelMappingGetValueHandler)
                    {
                        return (ModelMappingGetValueHandler)handler;
                    }
                }
            }

            return mapping.MappingData as ModelMappingGetValueHandler;
        }

        /// <summary>
        /// Converts a written value to the type of the member.
        /// </summary>
        private static object ConvertTo(Type type, object value)
        {
            if (value == null)
            {
                if (type.IsValueType && Nullable.GetUnderlyingType(type) == null)
                {
                    throw new StatusException(StatusCodes.BadTypeMismatch);
                }

                return null;
            }

            Type target = Nullable.GetUnderlyingType(type) ?? type;

            if (target.IsInstanceOfType(value))
            {
                return value;
            }

            if (value is ExtensionObject && target.IsInstanceOfType(((ExtensionObject)value).Body))
            {
                return ((ExtensionObject)value).Body;
            }

            if (target.IsEnum && value is int)
            {
                return Enum.ToObject(target, value);
            }

            if (target.IsArray && value is Array)
            {
                Array source = (Array)value;
                Array array = Array.CreateInstance(target.GetElementType(), source.Length);

                for (int ii = 0; ii < source.Length; ii++)
                {
                    array.SetValue(ConvertTo(target.GetElementType(), source.GetValue(ii)), ii);
                }

                return array;
            }

            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
            {
                try
                {
                    return Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture);
                }
                catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException)
                {
                    throw new StatusException(StatusCodes.BadTypeMismatch);
                }
            }

            throw new StatusException(StatusCodes.BadTypeMismatch);
        }
        #endregion
    }
}
