using System;
using System.Text;

namespace NormeTra.UaServer
{
    #region OperationHandle Class

    /// <summary>
    /// Provides a base class for all operation handles.
    /// </summary>
    public class OperationHandle : IFormattable
    {
        #region Public Properties

        /// <summary>
        /// Gets the handle for transaction that the operation is part off.
        /// </summary>
        /// <value>
        /// The transaction handle.
        /// </value>
        public TransactionHandle Transaction { get; set; }

        /// <summary>
        /// The index of the operation within the request.
        /// </summary>
        /// <value>
        /// The index of the request.
        /// </value>
        public int Index { get; set; }

        /// <summary>
        /// The data to assigned to the operation by the node manager.
        /// </summary>
        /// <value>
        /// The user data.
        /// </value>
        public Object UserData { get; set; }
        #endregion

        #region Overridden Methods

        /// <summary>
        /// Returns a <see cref="string" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="string" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return ToString(null, null);
        }

        /// <summary>
        /// Formats the value as a string.
        /// </summary>
        /// <param name="format">The format string.</param>
        /// <param name="formatProvider">The format provider.</param>
        /// <returns>A <see cref="System.String"/> that represents the formatted value.</returns>
        public virtual string ToString(string format, IFormatProvider formatProvider)
        {
            // The result has the form "[3][MethodOperationHandle]", built from the index and the
            // runtime type name; the format and provider arguments are ignored.
            StringBuilder buffer = new StringBuilder();

            buffer.Append("[");
            buffer.Append(Index);
            buffer.Append("]");

            buffer.Append("[");
            buffer.Append(this.GetType().Name);
            buffer.Append("]");

            return buffer.ToString();
        }
        #endregion
    }
    #endregion
}
