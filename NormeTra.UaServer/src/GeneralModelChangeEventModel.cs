/*
 * Models an event type with node 2133 in the standard OPC UA namespace that adds a list of
 * changes, as an array of ModelChangeStructureDataType, to BaseModelChangeEventModel. Copies made
 * from a template get a cloned array and share the template's field handle cache. UpdateEvent
 * fills the base fields first. It then gets the Changes handle once and writes the array, wrapped
 * in a Variant, if that field is subscribed.
 */
namespace NormeTra.UaServer
{
    #region Using Directives

    using NormeTra.UaBase;
    #endregion
    
    #region GeneralModelChangeEventModel Class
    /// <summary>
    /// Describes general changes to address space.
    /// </summary>
    [UaTypeDefinitionAttribute(
        NodeId=2133,
        NamespaceUri="http://opcfoundation.org/UA/")]
    public class GeneralModelChangeEventModel : BaseModelChangeEventModel
    {
        /// <summary>
        /// Handle cache for Changes; it is separate from the private cache that
        /// BaseModelChangeEventModel keeps.
        /// </summary>
        private FieldHandle m_FieldHandles;
        #region Constructors
        /// <summary>
        /// Initializes the object.
        /// </summary>
        public GeneralModelChangeEventModel() :
            this(template: null)
        {
            // do nothing
        }

        /// <summary>
        /// initializes the object with a template
        /// </summary>
        /// <param name="template">the template.</param>
        public GeneralModelChangeEventModel(GeneralModelChangeEventModel template) :
            base(template)
        {
            // The cache object is shared by reference, so a handle created through either instance
            // serves both.
            m_FieldHandles = template != null ? template.m_FieldHandles : null;

            if (template != null)
            {
                // Array.Clone is shallow: the copy is a new array whose slots hold the same
                // elements as the template's, so replacing a slot in one array leaves the other
                // array alone.
                Changes = (template.Changes == null) ? null : template.Changes.Clone() as ModelChangeStructureDataType[];
            }
        }
        #endregion
        
        #region Public Properties
        [UaInstanceDeclarationAttribute(
            NamespaceUri = "http://opcfoundation.org/UA/")]
        public ModelChangeStructureDataType[] Changes { get; set; }
        #endregion
        
        #region Public Methods

        /// <summary>
        /// Initializes the specified event with instance values.
        /// </summary>
        public override void UpdateEvent(GenericEvent e)
        {
            base.UpdateEvent(e);

            // initialize handlers.
            if (m_FieldHandles == null)
            {
                m_FieldHandles = new FieldHandle();
            }

            #region Changes
            // Zero means no handle yet; the name lookup runs only on the first call per cache.
            if (m_FieldHandles.Changes == 0)
            {
                m_FieldHandles.Changes = e.Manager.CreateFieldHandle("Changes");
            }

            if (e.Manager.IsSubscribed(m_FieldHandles.Changes))
            {
                // The whole array goes into a single Variant; there is no null check, so a null
                // Changes is still wrapped and set when subscribed.
                e.Set(m_FieldHandles.Changes, new Variant(Changes));
            }
            #endregion
        }
        #endregion

        /// <summary>
        /// Single handle slot, zero until UpdateEvent fills it.
        /// </summary>
        private class FieldHandle
        {
            /// <summary>
            /// .ctor
            /// </summary>
            public FieldHandle() {}

            public int Changes;
        }
    }
    #endregion
}
