using System;
using System.Collections.Generic;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    /// <summary>
    /// The aggregates the server supports: the factory of each registered aggregate function and
    /// the default aggregate configuration of the variables.
    /// </summary>
    public class AggregateManager : IDisposable
    {
        #region Constructors
        public AggregateManager(ServerManager server)
        {
            m_server = server;
            m_factories = new Dictionary<NodeId, AggregatorFactory>();
        }
        #endregion

        #region IDisposable Members
        public void Dispose()
        {
            lock (m_lock)
            {
                m_factories.Clear();
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Registers (or replaces) the factory of an aggregate function.
        /// </summary>
        public void RegisterFactory(NodeId aggregateId, AggregatorFactory factory)
        {
            lock (m_lock)
            {
                m_factories[aggregateId] = factory;
            }
        }

        /// <summary>
        /// True if a factory is registered for the aggregate function.
        /// </summary>
        public bool IsSupported(NodeId aggregateId)
        {
            if (NodeId.IsNull(aggregateId))
            {
                return false;
            }

            lock (m_lock)
            {
                return m_factories.ContainsKey(aggregateId);
            }
        }

        /// <summary>
        /// Creates a calculator for the aggregate function; null if it is not supported.
        /// </summary>
        public IAggregateCalculator CreateCalculator(
            NodeId aggregateId,
            DateTime startTime,
            DateTime endTime,
            double processingInterval,
            bool stepped,
            AggregateConfiguration configuration)
        {
            AggregatorFactory factory = null;

            if (NodeId.IsNull(aggregateId))
            {
                return null;
            }

            lock (m_lock)
            {
                if (!m_factories.TryGetValue(aggregateId, out factory))
                {
                    return null;
                }
            }

            return factory(aggregateId, startTime, endTime, processingInterval, stepped, configuration);
        }

        /// <summary>
        /// Returns the aggregate configuration of a variable: the values its "HA Configuration"
        /// object sets in its AggregateConfiguration, the server defaults for the others.
        /// </summary>
        public AggregateConfiguration GetDefaultConfiguration(NodeId variableId)
        {
            RequestContext context = m_server.DefaultRequestContext;
            ServerInternalClient client = m_server.InternalClient;

            return new AggregateConfiguration()
            {
                UseServerCapabilitiesDefaults = false,
                TreatUncertainAsBad = client.ReadValue<bool>(context, variableId, ConfigurationPath("TreatUncertainAsBad"), true),
                PercentDataBad = client.ReadValue<byte>(context, variableId, ConfigurationPath("PercentDataBad"), 100),
                PercentDataGood = client.ReadValue<byte>(context, variableId, ConfigurationPath("PercentDataGood"), 100),
                UseSlopedExtrapolation = client.ReadValue<bool>(context, variableId, ConfigurationPath("UseSlopedExtrapolation"), false)
            };
        }
        #endregion

        #region Private Methods
        private static QualifiedName[] ConfigurationPath(string name)
        {
            return new QualifiedName[] { new QualifiedName("HA Configuration"), new QualifiedName("AggregateConfiguration"), new QualifiedName(name) };
        }
        #endregion

        #region Private Fields
        private readonly object m_lock = new object();
        private readonly ServerManager m_server;
        private readonly Dictionary<NodeId, AggregatorFactory> m_factories;
        #endregion
    }
}
