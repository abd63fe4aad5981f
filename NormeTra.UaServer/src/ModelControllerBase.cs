using System.Data;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    /// <summary>
    /// Base type which support mapping between instances and variables.
    /// </summary>
    public class ModelControllerBase : IModelMapper
    {
        /// <summary>
        /// Gets or sets the model handle.
        /// </summary>
        /// <value>The model handle.</value>
        public ModelHandle ModelHandle { get; set; }

        /// <summary>
        /// Gets or sets the user data.
        /// </summary>
        /// <value>The user data.</value>
        public object UserData { get; set; }

        /// <summary>
        /// Gets the model handle.
        /// </summary>
        /// <param name="namespaceUris">The namespace uris.</param>
        /// <param name="instance">The instance.</param>
        /// <returns>The model handle.</returns>
        public virtual ModelHandle GetModelHandle(StringTable namespaceUris, object instance)
        {
            // Default mapping only; derived controllers override this to attach custom getters to
            // particular mappings.
            return ModelMapper.GetModelHandle(namespaceUris, instance);
        }

        /// <summary>
        /// Gets the value of a mapped property.
        /// </summary>
        /// <remarks>
        /// Mappings are generally used to map object members to nodes. This method retrives
        /// the value of a mapped property.
        /// </remarks>
        /// <param name="context">The operation context.</param>
        /// <param name="mapping">The mapping.</param>
        /// <returns>
        /// A Value that represents the current value of the object.
        /// </returns>
        /// <exception cref="System.Data.ConstraintException">Thrown if the data could not be marshaled to
        /// value. This may be because either the mapping or the object definition is incorrect.</exception>
        public virtual DataValue GetValue(IMapperContext context, ModelMapping mapping)
        {
            // Delegates to ModelMapper, which may throw ConstraintException when the member and
            // the node definition do not match.
            return ModelMapper.GetValue(context, mapping);
        }

        /// <summary>
        /// Sets the value of a mapped property.
        /// </summary>
        /// <remarks>
        /// Mappings are generally used to map object members to nodes. This method updates
        /// the value of a mapped property.
        /// </remarks>
        /// <param name="context">The context.</param>
        /// <param name="mapping">The mapping.</param>
        /// <param name="value">The value.</param>
        /// <returns>
        /// <c>true</c> if the value was updated; <c>false</c> otherwise.
        /// </returns>
        /// <exception cref="System.Data.ConstraintException">Thrown if the data could not be marshaled to
        /// value. This may be because either the mapping or the object definition is incorrect.</exception>
        public virtual bool SetValue(IMapperContext context, ModelMapping mapping, DataValue value)
        {
            // The return value reports whether the mapped member was actually updated, not only
            // whether the call succeeded.
            return ModelMapper.SetValue(context, mapping, value);
        }
    }
}
