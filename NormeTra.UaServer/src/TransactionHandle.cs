using System;
using System.Collections.Generic;

namespace NormeTra.UaServer
{
    #region TransactionHandle Class

    /// <summary>
    /// Stores information about the transaction being executed.
    /// </summary>
    public class TransactionHandle
    {
        #region Constructor
        /// <summary>
        /// Initializes the object with the transaction information.
        /// </summary>
        public TransactionHandle(
            RequestContext context,
            TransactionType transactionType,
            Delegate callback,
            Object callbackData)
        {
            // The callback is stored untyped, so the caller must cast it to the delegate type that
            // matches transactionType.
            Context = context;
            TransactionType = transactionType;
            Callback = callback;
            CallbackData = callbackData;
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// The context for the transaction.
        /// </summary>
        public RequestContext Context { get; private set; }

        /// <summary>
        /// The type of transaction.
        /// </summary>
        public TransactionType TransactionType { get; private set; }

        /// <summary>
        /// The callback to invoke when the transaction is complete.
        /// </summary>
        public Delegate Callback { get; private set; }

        /// <summary>
        /// The data to pass to the callback.
        /// </summary>
        public Object CallbackData { get; private set; }

        /// <summary>
        /// Set to true by the caller when the transaction is complete.
        /// </summary>
        public bool Done { get; set; }

        /// <summary>
        /// The number of items expected to be processed while the transaction is executing.
        /// </summary>
        public uint ExpectedItemCount { get; set; }
        #endregion

        #region Public Methods

        /// <summary>
        /// Adds a parameter to the dynamically typed data dictionary.
        /// </summary>
        public void Add<T>(T parameter)
        {
            // The dictionary is created on first use, so transactions without parameters allocate
            // nothing.
            if (m_parameters == null)
            {
                m_parameters = new Dictionary<string, object>();
            }

            // The key is the type's full name, so one list is kept per parameter type. Two types
            // with the same full name from different assemblies would share a key, and the cast
            // would then fail.
            string key = typeof(T).FullName;

            object value = null;

            if (!m_parameters.TryGetValue(key, out value))
            {
                // ExpectedItemCount only sets the starting capacity; a value above int.MaxValue
                // turns negative here and makes the List constructor throw.
                List<T> list = new List<T>((int)ExpectedItemCount);
                list.Add(parameter);
                m_parameters[key] = list;
                return;
            }

            ((List<T>)value).Add(parameter);
        }

        /// <summary>
        /// Retrieves a parameter from the dynamically typed data dictionary.
        /// </summary>
        public List<T> GetList<T>()
        {
            // The result is null, not an empty list, when nothing of type T was added.
            if (m_parameters != null)
            {
                string key = typeof(T).FullName;

                object value = null;

                if (m_parameters.TryGetValue(key, out value))
                {
                    return (List<T>)value;
                }
            }

            return null;
        }

        #endregion

        #region Private Fields
        private Dictionary<string, object> m_parameters;
        #endregion
    }
    #endregion
}
