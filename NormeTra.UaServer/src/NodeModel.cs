/*
 * Defines server-side OPC UA models: the Server object, the subscription diagnostics variable, and
 * event-argument types for trust-list operations. ServerModel copies itself from a template, then
 * binds selected browse paths to callbacks when GetModelHandle runs. Those callbacks build a fresh
 * DataValue on each read, from the ServerManager given at construction and from the model instance
 * last passed to GetModelHandle. DispatchMethod sends the supported standard methods to an
 * IServerMethods implementation and copies their out parameters into the output list.
 * SubscriptionDiagnosticsModel turns its counters into a SubscriptionDiagnosticsDataType on
 * demand; the event-args classes carry inputs to handlers and results back.
 */
#region Using Directives
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NormeTra.UaBase;
#endregion

namespace NormeTra.UaServer
{
    #region ServerModel Class

    /// <remarks />
    [UaTypeDefinition(NodeId = 2004U, NamespaceUri = "http://opcfoundation.org/UA/")]
    public class ServerModel : BaseObjectModel, IMethodDispatcher
    {
        /// <summary>
        /// Chains through the parameterless constructor, which passes a null template, so the five
        /// default child models are created before the server reference is stored. The
        /// NamespaceArray and ServerArray callbacks read m_server, and only this constructor sets
        /// it.
        /// </summary>
        public ServerModel(ServerManager server) : this()
        {
            m_server = server;
        }

        /// <summary>
        /// Initializes a new instance with default child models.
        /// </summary>
        public ServerModel() : this((ServerModel)null)
        {
        }

        /// <summary>
        /// Initializes a new instance as a copy of the template.
        /// </summary>
        /// <param name="template">The template to copy.</param>
        public ServerModel(ServerModel template) : base(template)
        {
            // A null template means a fresh instance: the five child models get default instances,
            // and the copy steps below are skipped. Other properties keep their type defaults.
            if (template == null)
            {
                ServerCapabilities = new ServerCapabilitiesModel();
                ServerDiagnostics = new ServerDiagnosticsModel();
                ServerRedundancy = new ServerRedundancyModel();
                ServerStatus = new ServerStatusModel();
                VendorServerInfo = new VendorServerInfoModel();
                return;
            }

            // The value-type members Auditing and ServiceLevel copy directly. Reference members
            // are cloned or rebuilt below so the copy does not share arrays or child models with
            // the template.
            Auditing = template.Auditing;

            // When the template has no value, the property keeps its default of null, so the
            // result is the same as copying it.
            if (template.EstimatedReturnTime.HasValue)
            {
                EstimatedReturnTime = template.EstimatedReturnTime;
            }

            // Clone gives the copy its own array, so changing an element in one model does not
            // change the other. A null array stays null.
            NamespaceArray = template.NamespaceArray == null ? null : template.NamespaceArray.Clone() as string[];

            // Namespaces is copied only when present, so a template without it yields a copy whose
            // Namespaces is null.
            if (template.Namespaces != null)
            {
                Namespaces = new NamespacesModel(template.Namespaces);
            }

            ServerArray = template.ServerArray == null ? null : template.ServerArray.Clone() as string[];
            // Each child goes to its model's copy constructor as it stands, even when the
            // template's child is null; what happens then is up to that constructor.
            ServerCapabilities = new ServerCapabilitiesModel(template.ServerCapabilities);
            ServerDiagnostics = new ServerDiagnosticsModel(template.ServerDiagnostics);
            ServerRedundancy = new ServerRedundancyModel(template.ServerRedundancy);
            ServerStatus = new ServerStatusModel(template.ServerStatus);
            ServiceLevel = template.ServiceLevel;
            VendorServerInfo = new VendorServerInfoModel(template.VendorServerInfo);
        }

        /// <summary>
        /// Recursively replaces the model with an identical model in which any missing instance declarations defined in ModelMapping have been instantiated.
        /// </summary>
        /// <param name="namespaceUris">The namespace table.</param>
        /// <param name="instance">The instance being mapped.</param>
        /// <returns>An identical model in which any missing instance declarations defined in ModelMapping have been instantiated.</returns>
        public override ModelHandle GetModelHandle(StringTable namespaceUris, object instance)
        {
            // Stores the instance being mapped in a field. GetServerStatus and GetBuildInfo read
            // ServerStatus from that object, not from this one, so they work only after this
            // method has run. A later call with another ServerModel redirects all callbacks
            // already handed out.
            m_model = instance as ServerModel;

            // Returns no handle when the instance is not a ServerModel. m_model has already been
            // set to null at this point.
            if (m_model == null)
            {
                return null;
            }

            // load the model handle.
            ModelHandle handle = ModelMapper.GetModelHandle(namespaceUris, m_model);

            // set get value handles.
            if (handle.Mappings.Count > 0)
            {
                // Matches each mapping by browse path and attaches one read callback as its
                // MappingData. Unmatched mappings keep whatever ModelMapper gave them. The
                // conditions cannot overlap for one mapping, because they need different path
                // lengths or different names.
                foreach (ModelMapping mapping in handle.Mappings)
                {
                    // A one-element path is a direct child of the Server object. An exact name
                    // match routes reads of that child to GetNamespaceArray.
                    if (mapping.BrowsePath.Length == 1 && mapping.BrowsePath[0] == "NamespaceArray")
                    {
                        mapping.MappingData = new Delegate[] { new ModelMappingGetValueHandler(GetNamespaceArray) };
                    }

                    // Same rule for ServerArray, which reads the live server URI table through
                    // m_server.
                    if (mapping.BrowsePath.Length == 1 && mapping.BrowsePath[0] == "ServerArray")
                    {
                        mapping.MappingData = new Delegate[] { new ModelMappingGetValueHandler(GetServerArray) };
                    }

                    // The whole ServerStatus variable gets a callback that assembles a complete
                    // ServerStatusDataType on every read.
                    if (mapping.BrowsePath.Length == 1 && mapping.BrowsePath[0] == "ServerStatus")
                    {
                        mapping.MappingData = new Delegate[] { new ModelMappingGetValueHandler(GetServerStatus) };
                    }

                    // For two-element paths only the second element is checked, so any child named
                    // BuildInfo is bound, under whatever parent. For example, the path
                    // ServerStatus then BuildInfo matches here, while the path ServerStatus alone
                    // matched the branch above.
                    if (mapping.BrowsePath.Length == 2 && mapping.BrowsePath[1] == "BuildInfo")
                    {
                        mapping.MappingData = new Delegate[] { new ModelMappingGetValueHandler(GetBuildInfo) };
                    }

                    // As with BuildInfo, any second-level child named CurrentTime gets the clock
                    // callback, whatever its parent.
                    if (mapping.BrowsePath.Length == 2 && mapping.BrowsePath[1] == "CurrentTime")
                    {
                        mapping.MappingData = new Delegate[] { new ModelMappingGetValueHandler(GetCurrentTime) };
                    }
                }
            }

            // Returns the handle with the callbacks attached, even when there were no mappings to
            // bind.
            return handle;
        }

        /// <summary>
        /// Returns the NamespaceArray.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns>The NamespaceArray.</returns>
        DataValue GetNamespaceArray(IMapperContext context)
        {
            // Reads the server's namespace table at call time, so namespaces added after startup
            // show up on the next read. DateTime.UtcNow is called once per timestamp, so the two
            // timestamps can differ by a few ticks.
            return new DataValue()
            {
                WrappedValue = new Variant(m_server.NamespaceUris.ToArray(), TypeInfo.Arrays.String),
                SourceTimestamp = DateTime.UtcNow,
                ServerTimestamp = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Returns the ServerArray.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns>The ServerArray.</returns>
        DataValue GetServerArray(IMapperContext context)
        {
            // Takes the server URIs from the server's message context when the read happens, not
            // from the ServerArray property copied in the constructor.
            return new DataValue()
            {
                WrappedValue = new Variant(m_server.MessageContext.ServerUris.ToArray(), TypeInfo.Arrays.String),
                SourceTimestamp = DateTime.UtcNow,
                ServerTimestamp = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Returns the CurrentTime.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns>The CurrentTime.</returns>
        DataValue GetCurrentTime(IMapperContext context)
        {
            // The value and both timestamps each call DateTime.UtcNow separately, so they are
            // close to each other but not guaranteed equal.
            return new DataValue()
            {
                WrappedValue = new Variant(DateTime.UtcNow, TypeInfo.Scalars.DateTime),
                SourceTimestamp = DateTime.UtcNow,
                ServerTimestamp = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Returns the ServerStatus.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns>The ServerStatus.</returns>
        DataValue GetServerStatus(IMapperContext context)
        {
            // get build info.
            BuildInfo buildInfo = new BuildInfo()
            {
                ProductUri = m_model.ServerStatus.BuildInfo.ProductUri,
                ManufacturerName = m_model.ServerStatus.BuildInfo.ManufacturerName,
                ProductName = m_model.ServerStatus.BuildInfo.ProductName,
                SoftwareVersion = m_model.ServerStatus.BuildInfo.SoftwareVersion,
                BuildNumber = m_model.ServerStatus.BuildInfo.BuildNumber,
                BuildDate = m_model.ServerStatus.BuildInfo.BuildDate
            };

            // get status.
            ServerStatusDataType status = new ServerStatusDataType()
            {
                StartTime = m_model.ServerStatus.StartTime,
                CurrentTime = DateTime.UtcNow,
                State = m_model.ServerStatus.State,
                BuildInfo = buildInfo,
                SecondsTillShutdown = m_model.ServerStatus.SecondsTillShutdown,
                ShutdownReason =  m_model.ServerStatus.ShutdownReason
            };

            // return value.
            return new DataValue()
            {
                WrappedValue = new Variant(status, TypeInfo.Scalars.ExtensionObject),
                SourceTimestamp = DateTime.UtcNow,
                ServerTimestamp = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Returns the BuildInfo.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns>The BuildInfo.</returns>
        DataValue GetBuildInfo(IMapperContext context)
        {
            // get build info.
            BuildInfo buildInfo = new BuildInfo()
            {
                ProductUri = m_model.ServerStatus.BuildInfo.ProductUri,
                ManufacturerName = m_model.ServerStatus.BuildInfo.ManufacturerName,
                ProductName = m_model.ServerStatus.BuildInfo.ProductName,
                SoftwareVersion = m_model.ServerStatus.BuildInfo.SoftwareVersion,
                BuildNumber = m_model.ServerStatus.BuildInfo.BuildNumber,
                BuildDate = m_model.ServerStatus.BuildInfo.BuildDate
            };

            // return value.
            return new DataValue()
            {
                WrappedValue = new Variant(buildInfo, TypeInfo.Scalars.ExtensionObject),
                SourceTimestamp = DateTime.UtcNow,
                ServerTimestamp = DateTime.UtcNow
            };
        }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public bool Auditing { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public DateTime? EstimatedReturnTime { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public string[] NamespaceArray { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public NamespacesModel Namespaces { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public string[] ServerArray { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public ServerCapabilitiesModel ServerCapabilities { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public ServerDiagnosticsModel ServerDiagnostics { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public ServerRedundancyModel ServerRedundancy { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public ServerStatusModel ServerStatus { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public byte ServiceLevel { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public VendorServerInfoModel VendorServerInfo { get; set; }

        /// <summary>
        /// Returns the handler used to dispatch method calls.
        /// </summary>
        public virtual CallMethodEventHandler GetMethodDispatcher(RequestContext context, NodeId objectId, NodeId methodId)
        {
            // Ignores the object and method ids and returns a new delegate to DispatchMethod each
            // time, so every call on this object goes through the id checks there.
            return new CallMethodEventHandler(DispatchMethod);
        }

        /// <summary>
        /// Dispatches a method call to the server methods implementation.
        /// </summary>
        public virtual StatusCode DispatchMethod(
            RequestContext context,
            MethodHandle methodHandle,
            IList<Variant> inputArguments,
            List<StatusCode> inputArgumentResults,
            List<Variant> outputArguments)
        {
            // A ServerMethods implementation, when set, takes priority. Otherwise a subclass that
            // implements IServerMethods itself handles the calls.
            IServerMethods methods = ServerMethods;

            if (methods == null)
            {
                methods = this as IServerMethods;
            }

            // With neither source available, every method call is refused with BadUserAccessDenied
            // before any method id is checked.
            if (methods == null)
            {
                return new StatusCode(StatusCodes.BadUserAccessDenied);
            }

            // Each branch turns a standard declaration id into a NodeId with this request's
            // namespace table before comparing, because namespace indexes can differ between
            // servers. Input arguments are read by position, and this code does not check how many
            // were supplied.
            if (methodHandle.MethodDeclarationId.Equals(new ExpandedNodeId(11489U, "http://opcfoundation.org/UA/").ToNodeId(context.NamespaceUris)))
            {
                uint[] serverHandles;
                uint[] clientHandles;

                // The first input is the subscription id. The two handle arrays come back as out
                // parameters.
                StatusCode result = methods.GetMonitoredItems(context, this, inputArguments[0].ToUInt32(), out serverHandles, out clientHandles);

                // Output slots 0 and 1 are filled only on success. On failure they keep whatever
                // the caller put there, and only the status code is returned.
                if (result.IsGood())
                {
                    outputArguments[0] = new Variant(serverHandles);
                    outputArguments[1] = new Variant(clientHandles);
                }

                return result;
            }

            if (methodHandle.MethodDeclarationId.Equals(new ExpandedNodeId(12883U, "http://opcfoundation.org/UA/").ToNodeId(context.NamespaceUris)))
            {
                // Converts five inputs in order: state, estimated return time, seconds till
                // shutdown, reason and restart flag. The state conversion is given Running as its
                // fallback value. This method has no outputs, so its status is returned as it is.
                return methods.RequestServerStateChange(
                    context,
                    this,
                    inputArguments[0].GetValue<ServerState>(ServerState.Running),
                    inputArguments[1].ToDateTime(),
                    inputArguments[2].ToUInt32(),
                    inputArguments[3].ToLocalizedText(),
                    inputArguments[4].ToBoolean());
            }

            if (methodHandle.MethodDeclarationId.Equals(new ExpandedNodeId(12871U, "http://opcfoundation.org/UA/").ToNodeId(context.NamespaceUris)))
            {
                // Passes only the first input, a subscription id, and returns that call's status
                // unchanged.
                return methods.ResendData(context, this, inputArguments[0].ToUInt32());
            }

            if (methodHandle.MethodDeclarationId.Equals(new ExpandedNodeId(12746U, "http://opcfoundation.org/UA/").ToNodeId(context.NamespaceUris)))
            {
                uint revisedLifetimeInHours;

                // The inputs are a subscription id and a requested lifetime in hours. The callee
                // returns the lifetime it actually grants through revisedLifetimeInHours.
                StatusCode result = methods.SetSubscriptionDurable(context, this, inputArguments[0].ToUInt32(), inputArguments[1].ToUInt32(), out revisedLifetimeInHours);

                // The granted lifetime goes into output slot 0 only when the call succeeds.
                if (result.IsGood())
                {
                    outputArguments[0] = new Variant(revisedLifetimeInHours);
                }

                return result;
            }

            // A method id that matches none of the four branches gives BadMethodInvalid, and no
            // IServerMethods member is called.
            return new StatusCode(StatusCodes.BadMethodInvalid);
        }

        /// <summary>
        /// The implementation of the server methods.
        /// </summary>
        public IServerMethods ServerMethods { get; set; }

        #region Private Fields
        /// <summary>
        /// Set only by the ServerManager constructor. A copy made from a template does not carry it
        /// over.
        /// </summary>
        private ServerManager m_server;
        /// <summary>
        /// Written by GetModelHandle and read by the ServerStatus and BuildInfo callbacks.
        /// </summary>
        private ServerModel m_model;
        #endregion
    }
    #endregion

    #region SubscriptionDiagnosticsModel Class

    /// <remarks />
    [UaTypeDefinition(NodeId = 2172U, NamespaceUri = "http://opcfoundation.org/UA/")]
    public class SubscriptionDiagnosticsModel : BaseDataVariableModel
    {
        /// <summary>
        /// Chains to the parameterless constructor so the null-template path runs first, then
        /// stores the server.
        /// </summary>
        public SubscriptionDiagnosticsModel(ServerManager server) : this()
        {
            m_server = server;
        }

        /// <summary>
        /// Initializes a new instance with default values.
        /// </summary>
        public SubscriptionDiagnosticsModel() : this((SubscriptionDiagnosticsModel)null)
        {
        }

        /// <summary>
        /// Initializes a new instance as a copy of the template.
        /// </summary>
        /// <param name="template">The template to copy.</param>
        public SubscriptionDiagnosticsModel(SubscriptionDiagnosticsModel template) : base(template)
        {
            // With a null template every counter stays at its type default, zero or false.
            // Otherwise all diagnostic values are copied one by one.
            if (template != null)
            {
                CurrentKeepAliveCount = template.CurrentKeepAliveCount;
                CurrentLifetimeCount = template.CurrentLifetimeCount;
                DataChangeNotificationsCount = template.DataChangeNotificationsCount;
                DisableCount = template.DisableCount;
                DisabledMonitoredItemCount = template.DisabledMonitoredItemCount;
                DiscardedMessageCount = template.DiscardedMessageCount;
                EnableCount = template.EnableCount;
                EventNotificationsCount = template.EventNotificationsCount;
                EventQueueOverFlowCount = template.EventQueueOverFlowCount;
                LatePublishRequestCount = template.LatePublishRequestCount;
                MaxKeepAliveCount = template.MaxKeepAliveCount;
                MaxLifetimeCount = template.MaxLifetimeCount;
                MaxNotificationsPerPublish = template.MaxNotificationsPerPublish;
                ModifyCount = template.ModifyCount;
                MonitoredItemCount = template.MonitoredItemCount;
                MonitoringQueueOverflowCount = template.MonitoringQueueOverflowCount;
                NextSequenceNumber = template.NextSequenceNumber;
                NotificationsCount = template.NotificationsCount;
                Priority = template.Priority;
                PublishingEnabled = template.PublishingEnabled;
                PublishingInterval = template.PublishingInterval;
                PublishRequestCount = template.PublishRequestCount;
                RepublishMessageCount = template.RepublishMessageCount;
                RepublishMessageRequestCount = template.RepublishMessageRequestCount;
                RepublishRequestCount = template.RepublishRequestCount;
                // The SessionId reference is cloned so the copy does not share it with the
                // template. The other members are value types or strings and copy directly.
                SessionId = template.SessionId == null ? null : template.SessionId.Clone() as NodeId;
                SubscriptionId = template.SubscriptionId;
                TransferredToAltClientCount = template.TransferredToAltClientCount;
                TransferredToSameClientCount = template.TransferredToSameClientCount;
                TransferRequestCount = template.TransferRequestCount;
                UnacknowledgedMessageCount = template.UnacknowledgedMessageCount;
            }
        }

        /// <summary>
        /// Returns the SubscriptionDiagnosticsDataType for a SubscriptionDiagnosticsModel.
        /// </summary>
        /// <param name="diagnostics">The diagnostics object.</param>
        /// <returns>The SubscriptionDiagnosticsDataType.</returns>
        public static SubscriptionDiagnosticsDataType GetSubscriptionDiagnostics(SubscriptionDiagnosticsModel diagnostics)
        {
            // A null argument gives a default-constructed data type rather than null, so callers
            // can always encode the result.
            SubscriptionDiagnosticsDataType value = new SubscriptionDiagnosticsDataType();

            if (diagnostics != null)
            {
                // Copies each counter into the transport structure. A counter added to the model
                // is reported only if it is also copied here.
                value.SessionId = diagnostics.SessionId;
                value.SubscriptionId = diagnostics.SubscriptionId;
                value.Priority = diagnostics.Priority;
                value.PublishingInterval = diagnostics.PublishingInterval;
                value.MaxKeepAliveCount = diagnostics.MaxKeepAliveCount;
                value.MaxLifetimeCount = diagnostics.MaxLifetimeCount;
                value.MaxNotificationsPerPublish = diagnostics.MaxNotificationsPerPublish;
                value.PublishingEnabled = diagnostics.PublishingEnabled;
                value.ModifyCount = diagnostics.ModifyCount;
                value.EnableCount = diagnostics.EnableCount;
                value.DisableCount = diagnostics.DisableCount;
                value.RepublishRequestCount = diagnostics.RepublishRequestCount;
                value.RepublishMessageRequestCount = diagnostics.RepublishMessageRequestCount;
                value.RepublishMessageCount = diagnostics.RepublishMessageCount;
                value.TransferRequestCount = diagnostics.TransferRequestCount;
                value.TransferredToAltClientCount = diagnostics.TransferredToAltClientCount;
                value.TransferredToSameClientCount = diagnostics.TransferredToSameClientCount;
                value.PublishRequestCount = diagnostics.PublishRequestCount;
                value.DataChangeNotificationsCount = diagnostics.DataChangeNotificationsCount;
                value.EventNotificationsCount = diagnostics.EventNotificationsCount;
                value.NotificationsCount = diagnostics.NotificationsCount;
                value.LatePublishRequestCount = diagnostics.LatePublishRequestCount;
                value.CurrentKeepAliveCount = diagnostics.CurrentKeepAliveCount;
                value.CurrentLifetimeCount = diagnostics.CurrentLifetimeCount;
                value.UnacknowledgedMessageCount = diagnostics.UnacknowledgedMessageCount;
                value.DiscardedMessageCount = diagnostics.DiscardedMessageCount;
                value.MonitoredItemCount = diagnostics.MonitoredItemCount;
                value.DisabledMonitoredItemCount = diagnostics.DisabledMonitoredItemCount;
                value.MonitoringQueueOverflowCount = diagnostics.MonitoringQueueOverflowCount;
                value.NextSequenceNumber = diagnostics.NextSequenceNumber;
                value.EventQueueOverFlowCount = diagnostics.EventQueueOverFlowCount;
            }

            return value;
        }

        /// <summary>
        /// Recursively replaces the model with an identical model in which any missing instance declarations defined in ModelMapping have been instantiated.
        /// </summary>
        /// <param name="namespaceUris">The namespace table.</param>
        /// <param name="instance">The instance being mapped.</param>
        /// <returns>An identical model in which any missing instance declarations defined in ModelMapping have been instantiated.</returns>
        public override ModelHandle GetModelHandle(StringTable namespaceUris, object instance)
        {
            // Maps only the instance that owns this method. Any other object gets no handle, which
            // keeps the callback below tied to the object whose counters it reads.
            if (instance != this)
            {
                return null;
            }

            // load the model handle.
            ModelHandle handle = ModelMapper.GetModelHandle(namespaceUris, instance);
            
            // set get value handles.
            if (handle.Mappings.Count > 0)
            {
                foreach (ModelMapping mapping in handle.Mappings)
                {
                    // An empty browse path is the variable itself. Its reads are bound to the
                    // instance callback, which builds a new value from the current counters on
                    // each read. Child mappings are left as ModelMapper returned them.
                    if (mapping.BrowsePath.Length == 0)
                    {
                        mapping.MappingData = new Delegate[] { new ModelMappingGetValueHandler(GetSubscriptionDiagnostics) };
                        continue;
                    }
                }
            }

            return handle;
        }

        /// <summary>
        /// Returns the SubscriptionDiagnosticsDataType.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns>The SubscriptionDiagnosticsDataType.</returns>
        DataValue GetSubscriptionDiagnostics(IMapperContext context)
        {
            // Calls the static converter with this instance, so the value reflects the counters at
            // the moment of the read, not a stored copy.
            var value = GetSubscriptionDiagnostics(this);

            // return value.
            return new DataValue()
            {
                WrappedValue = new Variant(value, TypeInfo.Scalars.ExtensionObject),
                SourceTimestamp = DateTime.UtcNow,
                ServerTimestamp = DateTime.UtcNow
            };
        }

        /// <remarks />
        [UaInstanceDeclaration(IsValue = true, NamespaceUri = "http://opcfoundation.org/UA/")]
        public new SubscriptionDiagnosticsDataType Value
        {
            // Hides the base Value with a typed view over the same storage. The cast throws if the
            // base holds a value of another type.
            get { return (SubscriptionDiagnosticsDataType)base.Value; }
            set { base.Value = value; }
        }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public uint CurrentKeepAliveCount { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public uint CurrentLifetimeCount { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public uint DataChangeNotificationsCount { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public uint DisableCount { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public uint DisabledMonitoredItemCount { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public uint DiscardedMessageCount { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public uint EnableCount { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public uint EventNotificationsCount { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public uint EventQueueOverFlowCount { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public uint LatePublishRequestCount { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public uint MaxKeepAliveCount { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public uint MaxLifetimeCount { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public uint MaxNotificationsPerPublish { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public uint ModifyCount { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public uint MonitoredItemCount { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public uint MonitoringQueueOverflowCount { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public uint NextSequenceNumber { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public uint NotificationsCount { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public byte Priority { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public bool PublishingEnabled { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public double PublishingInterval { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public uint PublishRequestCount { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public uint RepublishMessageCount { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public uint RepublishMessageRequestCount { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public uint RepublishRequestCount { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public NodeId SessionId { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public uint SubscriptionId { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public uint TransferredToAltClientCount { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public uint TransferredToSameClientCount { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public uint TransferRequestCount { get; set; }

        /// <remarks />
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public uint UnacknowledgedMessageCount { get; set; }

        #region Private Fields
        private ServerManager m_server;
        #endregion
    }
    #endregion

    #region ReadTrustListEventArgs Class
    /// <summary>
    /// Carries a trust-list read request to a handler. Model, Context and Masks are fixed at
    /// construction. The handler reports back through StatusCode and TrustList.
    /// </summary>
    public class ReadTrustListEventArgs : System.EventArgs
    {
        /// <summary>
        /// Stores the three inputs unchanged. Nothing here checks them for null.
        /// </summary>
        public ReadTrustListEventArgs(TrustListModel model, RequestContext context, TrustListMasks masks)
        {
            Model = model;
            Context = context;
            Masks = masks;
        }

        /// <summary>
        /// The model for the TrustListType being modified.
        /// </summary>
        public TrustListModel Model { get; private set; }

        /// <summary>
        /// The context for the request.
        /// </summary>
        public RequestContext Context { get; private set; }

        /// <summary>
        /// The masks to use for the operation.
        /// </summary>
        public TrustListMasks Masks { get; private set; }

        /// <summary>
        /// set the StatusCode to indicate whether the operation completed.
        /// </summary>
        public StatusCode StatusCode { get; set; }

        /// <summary>
        /// return the TrustList desired by the TrustListServer.
        /// </summary>
        public TrustListDataType TrustList { get; set; }
    }
    #endregion

    #region WriteTrustListEventArgs Class
    /// <summary>
    /// Carries a trust list to be written. The inputs are read-only, and the handler sets
    /// StatusCode and RestartRequired to report the result.
    /// </summary>
    public class WriteTrustListEventArgs : System.EventArgs
    {
        /// <summary>
        /// Stores the inputs as given, without copying the trust list.
        /// </summary>
        public WriteTrustListEventArgs(TrustListModel model, RequestContext context, TrustListDataType trustList)
        {
            Model = model;
            Context = context;
            TrustList = trustList;
        }

        /// <summary>
        /// The model for the TrustListType being modified.
        /// </summary>
        public TrustListModel Model { get; private set; }

        /// <summary>
        /// The context for the request.
        /// </summary>
        public RequestContext Context { get; private set; }

        /// <summary>
        /// The trust list to write.
        /// </summary>
        public TrustListDataType TrustList { get; private set; }

        /// <summary>
        /// set the StatusCode to indicate whether the operation completed.
        /// </summary>
        public StatusCode StatusCode { get; set; }

        /// <summary>
        /// set the RestartRequired to indicate whether the server must be restarted for the changes to take effect.
        /// </summary>
        public bool RestartRequired { get; set; }
    }
    #endregion

    #region CertificateAddedEventArgs Class
    /// <summary>
    /// Describes one certificate being added. IsTrusted chooses between the trusted list and the
    /// issuer list, and the handler reports the result in StatusCode.
    /// </summary>
    public class CertificateAddedEventArgs : System.EventArgs
    {
        /// <summary>
        /// Stores all four inputs as read-only properties.
        /// </summary>
        public CertificateAddedEventArgs(TrustListModel model, RequestContext context, ICertificate certificate, bool isTrusted)
        {
            Model = model;
            Context = context;
            Certificate = certificate;
            IsTrusted = isTrusted;
        }

        /// <summary>
        /// The model for the TrustListType being modified.
        /// </summary>
        public TrustListModel Model { get; private set; }

        /// <summary>
        /// The context for the request.
        /// </summary>
        public RequestContext Context { get; private set; }
        /// <summary>
        /// The certificate to use in the operation.
        /// </summary>
        public ICertificate Certificate { get; private set; }

        /// <summary>
        /// TRUE if the certificate is a trusted certificate; FALSE if it is an issuer certificate.
        /// </summary>
        public bool IsTrusted { get; private set; }

        /// <summary>
        /// set the StatusCode to indicate whether the operation completed.
        /// </summary>
        public StatusCode StatusCode { get; set; }
    }
    #endregion

    #region RemoveCertificateEventArgs Class
    /// <summary>
    /// Describes a certificate removal by thumbprint. IsTrusted chooses which list is searched, and
    /// StatusCode holds the handler's result.
    /// </summary>
    public class RemoveCertificateEventArgs : System.EventArgs
    {
        /// <summary>
        /// Stores the thumbprint string exactly as given, without trimming or case normalisation.
        /// </summary>
        public RemoveCertificateEventArgs(TrustListModel model, RequestContext context, string thumbprint, bool isTrusted)
        {
            Model = model;
            Context = context;
            Thumbprint = thumbprint;
            IsTrusted = isTrusted;
        }

        /// <summary>
        /// The model for the TrustListType being modified.
        /// </summary>
        public TrustListModel Model { get; private set; }

        /// <summary>
        /// The context for the request.
        /// </summary>
        public RequestContext Context { get; private set; }
        /// <summary>
        /// The thumbprint of the certificate to delete.
        /// </summary>
        public string Thumbprint { get; private set; }

        /// <summary>
        /// TRUE if the certificate is in the trusted certificate list; FALSE if it is in the issuer certificate list.
        /// </summary>
        public bool IsTrusted { get; private set; }

        /// <summary>
        /// set the StatusCode to indicate whether the operation completed.
        /// </summary>
        public StatusCode StatusCode { get; set; }
    }
    #endregion
}
