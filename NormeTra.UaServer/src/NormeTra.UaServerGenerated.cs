using System;
using System.Collections.Generic;
using System.Linq;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    #region BaseObjectModel Class
    /// <summary>
    /// The node that represents the type.
    /// </summary>
    [UaTypeDefinitionAttribute(NodeId = 58, NamespaceUri = "http://opcfoundation.org/UA/")]
    public class BaseObjectModel : ModelControllerBase
    {
        #region Constructors
        /// <summary>
        /// Initializes the object.
        /// </summary>
        public BaseObjectModel() : this(null)
        {
        }

        /// <summary>
        /// Makes a copy of a node.
        /// </summary>
        /// <param name="template">The node being copied.</param>
        public BaseObjectModel(BaseObjectModel template)
        {
        }
        #endregion
    }
    #endregion

    #region AggregateConfigurationModel Class
    /// <summary>
    /// The node that represents the type.
    /// </summary>
    [UaTypeDefinitionAttribute(NodeId = 11187, NamespaceUri = "http://opcfoundation.org/UA/")]
    public class AggregateConfigurationModel : BaseObjectModel
    {
        #region Constructors
        /// <summary>
        /// Initializes the object.
        /// </summary>
        public AggregateConfigurationModel() : this(null)
        {
        }

        /// <summary>
        /// Makes a copy of a node.
        /// </summary>
        /// <param name="template">The node being copied.</param>
        public AggregateConfigurationModel(AggregateConfigurationModel template) : base(template)
        {
            // A null template leaves every setting at its default value: 0 percent for both byte
            // fields and false for both flags.
            if (template != null)
            {
                PercentDataBad = template.PercentDataBad;
                PercentDataGood = template.PercentDataGood;
                TreatUncertainAsBad = template.TreatUncertainAsBad;
                UseSlopedExtrapolation = template.UseSlopedExtrapolation;
            }
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// A percentage of data exposed in an interval, which is allowed to have Bad status but is still associated with a Good value.
        /// </summary>
        [UaInstanceDeclarationAttribute(NamespaceUri = "http://opcfoundation.org/UA/")]
        public byte PercentDataBad
        {
            get;
            set;
        }

        /// <summary>
        /// A percetage of data exposed in an interval, which is required to have Good status and is otherwise associated with an invalid value.
        /// </summary>
        [UaInstanceDeclarationAttribute(NamespaceUri = "http://opcfoundation.org/UA/")]
        public byte PercentDataGood
        {
            get;
            set;
        }

        /// <summary>
        /// When calculating the percentage of good, does Uncertain data count as bad.
        /// </summary>
        [UaInstanceDeclarationAttribute(NamespaceUri = "http://opcfoundation.org/UA/")]
        public bool TreatUncertainAsBad
        {
            get;
            set;
        }

        /// <summary>
        /// If value cannot be calculated at the end of an interval, determines if the server can calculate from extrapolating previous data.
        /// </summary>
        [UaInstanceDeclarationAttribute(NamespaceUri = "http://opcfoundation.org/UA/")]
        public bool UseSlopedExtrapolation
        {
            get;
            set;
        }
        #endregion
    }
    #endregion

    #region AggregateFunctionModel Class
    /// <summary>
    /// The node that represents the type.
    /// </summary>
    [UaTypeDefinitionAttribute(NodeId = 2340, NamespaceUri = "http://opcfoundation.org/UA/")]
    public class AggregateFunctionModel : BaseObjectModel
    {
        #region Constructors
        /// <summary>
        /// Initializes the object.
        /// </summary>
        public AggregateFunctionModel() : this(null)
        {
        }

        /// <summary>
        /// Makes a copy of a node.
        /// </summary>
        /// <param name="template">The node being copied.</param>
        public AggregateFunctionModel(AggregateFunctionModel template) : base(template)
        {
        }
        #endregion
    }
    #endregion

    #region BaseConditionClassModel Class
    /// <summary>
    /// The node that represents the type.
    /// </summary>
    [UaTypeDefinitionAttribute(NodeId = 11163, NamespaceUri = "http://opcfoundation.org/UA/")]
    public class BaseConditionClassModel : BaseObjectModel
    {
        #region Constructors
        /// <summary>
        /// Initializes the object.
        /// </summary>
        public BaseConditionClassModel() : this(null)
        {
        }

        /// <summary>
        /// Makes a copy of a node.
        /// </summary>
        /// <param name="template">The node being copied.</param>
        public BaseConditionClassModel(BaseConditionClassModel template) : base(template)
        {
        }
        #endregion
    }
    #endregion

    #region MaintenanceConditionClassModel Class
    /// <summary>
    /// The node that represents the type.
    /// </summary>
    [UaTypeDefinitionAttribute(NodeId = 11165, NamespaceUri = "http://opcfoundation.org/UA/")]
    public class MaintenanceConditionClassModel : BaseConditionClassModel
    {
        #region Constructors
        /// <summary>
        /// Initializes the object.
        /// </summary>
        public MaintenanceConditionClassModel() : this(null)
        {
        }

        /// <summary>
        /// Makes a copy of a node.
        /// </summary>
        /// <param name="template">The node being copied.</param>
        public MaintenanceConditionClassModel(MaintenanceConditionClassModel template) : base(template)
        {
        }
        #endregion
    }
    #endregion

    #region ProcessConditionClassModel Class
    /// <summary>
    /// The node that represents the type.
    /// </summary>
    [UaTypeDefinitionAttribute(NodeId = 11164, NamespaceUri = "http://opcfoundation.org/UA/")]
    public class ProcessConditionClassModel : BaseConditionClassModel
    {
        #region Constructors
        /// <summary>
        /// Initializes the object.
        /// </summary>
        public ProcessConditionClassModel() : this(null)
        {
        }

        /// <summary>
        /// Makes a copy of a node.
        /// </summary>
        /// <param name="template">The node being copied.</param>
        public ProcessConditionClassModel(ProcessConditionClassModel template) : base(template)
        {
        }
        #endregion
    }
    #endregion

    #region SystemConditionClassModel Class
    /// <summary>
    /// The node that represents the type.
    /// </summary>
    [UaTypeDefinitionAttribute(NodeId = 11166, NamespaceUri = "http://opcfoundation.org/UA/")]
    public class SystemConditionClassModel : BaseConditionClassModel
    {
        #region Constructors
        /// <summary>
        /// Initializes the object.
        /// </summary>
        public SystemConditionClassModel() : this(null)
        {
        }

        /// <summary>
        /// Makes a copy of a node.
        /// </summary>
        /// <param name="template">The node being copied.</param>
        public SystemConditionClassModel(SystemConditionClassModel template) : base(template)
        {
        }
        #endregion
    }
    #endregion

    #region CertificateModel Class
    /// <summary>
    /// The node that represents the type.
    /// </summary>
    [UaTypeDefinitionAttribute(NodeId = 12556, NamespaceUri = "http://opcfoundation.org/UA/")]
    public class CertificateModel : BaseObjectModel
    {
        #region Constructors
        /// <summary>
        /// Initializes the object.
        /// </summary>
        public CertificateModel() : this(null)
        {
        }

        /// <summary>
        /// Makes a copy of a node.
        /// </summary>
        /// <param name="template">The node being copied.</param>
        public CertificateModel(CertificateModel template) : base(template)
        {
        }
        #endregion
    }
    #endregion

    #region ApplicationCertificateModel Class
    /// <summary>
    /// The node that represents the type.
    /// </summary>
    [UaTypeDefinitionAttribute(NodeId = 12557, NamespaceUri = "http://opcfoundation.org/UA/")]
    public class ApplicationCertificateModel : CertificateModel
    {
        #region Constructors
        /// <summary>
        /// Initializes the object.
        /// </summary>
        public ApplicationCertificateModel() : this(null)
        {
        }

        /// <summary>
        /// Makes a copy of a node.
        /// </summary>
        /// <param name="template">The node being copied.</param>
        public ApplicationCertificateModel(ApplicationCertificateModel template) : base(template)
        {
        }
        #endregion
    }
    #endregion

    #region RsaMinApplicationCertificateModel Class
    /// <summary>
    /// The node that represents the type.
    /// </summary>
    [UaTypeDefinitionAttribute(NodeId = 12559, NamespaceUri = "http://opcfoundation.org/UA/")]
    public class RsaMinApplicationCertificateModel : ApplicationCertificateModel
    {
        #region Constructors
        /// <summary>
        /// Initializes the object.
        /// </summary>
        public RsaMinApplicationCertificateModel() : this(null)
        {
        }

        /// <summary>
        /// Makes a copy of a node.
        /// </summary>
        /// <param name="template">The node being copied.</param>
        public RsaMinApplicationCertificateModel(RsaMinApplicationCertificateModel template) : base(template)
        {
        }
        #endregion
    }
    #endregion

    #region RsaSha256ApplicationCertificateModel Class
    /// <summary>
    /// The node that represents the type.
    /// </summary>
    [UaTypeDefinitionAttribute(NodeId = 12560, NamespaceUri = "http://opcfoundation.org/UA/")]
    public class RsaSha256ApplicationCertificateModel : ApplicationCertificateModel
    {
        #region Constructors
        /// <summary>
        /// Initializes the object.
        /// </summary>
        public RsaSha256ApplicationCertificateModel() : this(null)
        {
        }

        /// <summary>
        /// Makes a copy of a node.
        /// </summary>
        /// <param name="template">The node being copied.</param>
        public RsaSha256ApplicationCertificateModel(RsaSha256ApplicationCertificateModel template) : base(template)
        {
        }
        #endregion
    }
    #endregion

    #region HttpsCertificateModel Class
    /// <summary>
    /// The node that represents the type.
    /// </summary>
    [UaTypeDefinitionAttribute(NodeId = 12558, NamespaceUri = "http://opcfoundation.org/UA/")]
    public class HttpsCertificateModel : CertificateModel
    {
        #region Constructors
        /// <summary>
        /// Initializes the object.
        /// </summary>
        public HttpsCertificateModel() : this(null)
        {
        }

        /// <summary>
        /// Makes a copy of a node.
        /// </summary>
        /// <param name="template">The node being copied.</param>
        public HttpsCertificateModel(HttpsCertificateModel template) : base(template)
        {
        }
        #endregion
    }
    #endregion

    #region DataTypeEncodingModel Class
    /// <summary>
    /// The node that represents the type.
    /// </summary>
    [UaTypeDefinitionAttribute(NodeId = 76, NamespaceUri = "http://opcfoundation.org/UA/")]
    public class DataTypeEncodingModel : BaseObjectModel
    {
        #region Constructors
        /// <summary>
        /// Initializes the object.
        /// </summary>
        public DataTypeEncodingModel() : this(null)
        {
        }

        /// <summary>
        /// Makes a copy of a node.
        /// </summary>
        /// <param name="template">The node being copied.</param>
        public DataTypeEncodingModel(DataTypeEncodingModel template) : base(template)
        {
        }
        #endregion
    }
    #endregion

    #region DataTypeSystemModel Class
    /// <summary>
    /// The node that represents the type.
    /// </summary>
    [UaTypeDefinitionAttribute(NodeId = 75, NamespaceUri = "http://opcfoundation.org/UA/")]
    public class DataTypeSystemModel : BaseObjectModel
    {
        #region Constructors
        /// <summary>
        /// Initializes the object.
        /// </summary>
        public DataTypeSystemModel() : this(null)
        {
        }

        /// <summary>
        /// Makes a copy of a node.
        /// </summary>
        /// <param name="template">The node being copied.</param>
        public DataTypeSystemModel(DataTypeSystemModel template) : base(template)
        {
        }
        #endregion
    }
    #endregion

    #region AddressSpaceFileModel Class
    /// <summary>
    /// The node that represents the type.
    /// </summary>
    [UaTypeDefinitionAttribute(NodeId = 11595, NamespaceUri = "http://opcfoundation.org/UA/")]
    public class AddressSpaceFileModel : FileModel, IMethodDispatcher
    {
        #region Constructors
        /// <summary>
        /// Initializes the object.
        /// </summary>
        public AddressSpaceFileModel() : this(null)
        {
        }

        /// <summary>
        /// Makes a copy of a node.
        /// </summary>
        /// <param name="template">The node being copied.</param>
        public AddressSpaceFileModel(AddressSpaceFileModel template) : base(template)
        {
        }
        #endregion

        #region IMethodDispatcher Methods
        /// <summary>
        /// Returns the delegate used to dispatch method calls.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="objectId">The id of the object on which the method is being invoked.</param>
        /// <param name="methodId">The id of the method being invoked.</param>
        /// <returns>The delegate to use to handle the method call.</returns>
        public override CallMethodEventHandler GetMethodDispatcher(RequestContext context, NodeId objectId, NodeId methodId)
        {
            return this.DispatchMethod;
        }

        /// <summary>
        /// Dispatches the method call.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="methodHandle">The method handle.</param>
        /// <param name="inputArguments">The input arguments.</param>
        /// <param name="inputArgumentResults">The results for the input arguments.</param>
        /// <param name="outputArguments">The output arguments.</param>
        /// <returns>The result of the method call.</returns>
        public override StatusCode DispatchMethod(
            RequestContext context,
            MethodHandle methodHandle,
            IList<Variant> inputArguments,
            List<StatusCode> inputArgumentResults,
            List<Variant> outputArguments)
        {
            // A separately assigned FileMethods implementation takes precedence, and the model
            // itself is used only when that is absent or does not implement
            // IAddressSpaceFileMethods.
            IAddressSpaceFileMethods methods = this.FileMethods as IAddressSpaceFileMethods;
            
            if (methods == null)
            {
                methods = this as IAddressSpaceFileMethods;
            }

            // With no implementation available, an ExportNamespace call is rejected as access
            // denied, while the inherited file methods are still passed to the base class.
            if (methods == null && methodHandle.MethodDeclarationId.Equals(new ExpandedNodeId(11615, "http://opcfoundation.org/UA/").ToNodeId(context.NamespaceUris)))
            {
                return StatusCodes.BadUserAccessDenied;
            }

            // AddressSpaceFile.ExportNamespace
            if (methodHandle.MethodDeclarationId.Equals(new ExpandedNodeId(11615, "http://opcfoundation.org/UA/").ToNodeId(context.NamespaceUris)))
            {
                StatusCode error = methods.ExportNamespace(context, this);
                // The result of IsGood is discarded; the status is returned unchanged whether it
                // is good or bad.
                error.IsGood();

                return error;
            }
            // Any other method is passed to the file model base class to handle.
            return base.DispatchMethod(context, methodHandle, inputArguments, inputArgumentResults, outputArguments);
        }
        #endregion
    }
    #endregion

    #region FolderModel Class
    /// <summary>
    /// The node that represents the type.
    /// </summary>
    [UaTypeDefinitionAttribute(NodeId = 61, NamespaceUri = "http://opcfoundation.org/UA/")]
    public class FolderModel : BaseObjectModel
    {
        #region Constructors
        /// <summary>
        /// Initializes the object.
        /// </summary>
        public FolderModel() : this(null)
        {
        }

        /// <summary>
        /// Makes a copy of a node.
        /// </summary>
        /// <param name="template">The node being copied.</param>
        public FolderModel(FolderModel template) : base(template)
        {
        }
        #endregion
    }
    #endregion

    #region CertificateGroupFolderModel Class
    /// <summary>
    /// The node that represents the type.
    /// </summary>
    [UaTypeDefinitionAttribute(NodeId = 13813, NamespaceUri = "http://opcfoundation.org/UA/")]
    public class CertificateGroupFolderModel : FolderModel
    {
        #region Constructors
        /// <summary>
        /// Initializes the object.
        /// </summary>
        public CertificateGroupFolderModel() : this(null)
        {
        }

        /// <summary>
        /// Makes a copy of a node.
        /// </summary>
        /// <param name="template">The node being copied.</param>
        public CertificateGroupFolderModel(CertificateGroupFolderModel template) : base(template)
        {
            // A new folder built without a template always has a default application group but
            // leaves the https and user token groups null.
            if (template == null)
            {
                DefaultApplicationGroup = new CertificateGroupModel();

                return;
            }

            // Unlike the optional groups, this is copied without a null check; a null group on the
            // template is passed to the copy constructor as null and produces a fresh default
            // group.
            DefaultApplicationGroup = new CertificateGroupModel(template.DefaultApplicationGroup);

            if (template.DefaultHttpsGroup != null)
            {
                DefaultHttpsGroup = new CertificateGroupModel(template.DefaultHttpsGroup);
            }

            if (template.DefaultUserTokenGroup != null)
            {
                DefaultUserTokenGroup = new CertificateGroupModel(template.DefaultUserTokenGroup);
            }
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// The default application certificate group.
        /// </summary>
        [UaInstanceDeclarationAttribute(NamespaceUri = "http://opcfoundation.org/UA/")]
        public CertificateGroupModel DefaultApplicationGroup
        {
            get;
            set;
        }

        /// <summary>
        /// The default https certificate group.
        /// </summary>
        [UaInstanceDeclarationAttribute(NamespaceUri = "http://opcfoundation.org/UA/")]
        public CertificateGroupModel DefaultHttpsGroup
        {
            get;
            set;
        }

        /// <summary>
        /// The default user token certificate group.
        /// </summary>
        [UaInstanceDeclarationAttribute(NamespaceUri = "http://opcfoundation.org/UA/")]
        public CertificateGroupModel DefaultUserTokenGroup
        {
            get;
            set;
        }
        #endregion
    }
    #endregion

    #region HistoricalDataConfigurationModel Class
    /// <summary>
    /// The node that represents the type.
    /// </summary>
    [UaTypeDefinitionAttribute(NodeId = 2318, NamespaceUri = "http://opcfoundation.org/UA/")]
    public class HistoricalDataConfigurationModel : BaseObjectModel
    {
        #region Constructors
        /// <summary>
        /// Initializes the object.
        /// </summary>
        public HistoricalDataConfigurationModel() : this(null)
        {
        }

        /// <summary>
        /// Makes a copy of a node.
        /// </summary>
        /// <param name="template">The node being copied.</param>
        public HistoricalDataConfigurationModel(HistoricalDataConfigurationModel template) : base(template)
        {
            // Without a template only the aggregate configuration is created; every optional
            // member stays null and Stepped stays false.
            if (template == null)
            {
                AggregateConfiguration = new AggregateConfigurationModel();

                return;
            }

            // Always deep-copied; a null source configuration yields one with default settings.
            AggregateConfiguration = new AggregateConfigurationModel(template.AggregateConfiguration);

            if (template.AggregateFunctions != null)
            {
                AggregateFunctions = new FolderModel(template.AggregateFunctions);
            }

            if (template.Definition != null)
            {
                // string.Clone returns the same instance, so the copy shares the template's
                // string, which is harmless because strings are immutable.
                Definition = template.Definition.Clone() as string;
            }

            // The nullable values are copied only when set, so an unset value stays null on the
            // copy instead of turning into a default value.
            if (template.ExceptionDeviation != null)
            {
                ExceptionDeviation = template.ExceptionDeviation;
            }

            if (template.ExceptionDeviationFormat != null)
            {
                ExceptionDeviationFormat = template.ExceptionDeviationFormat;
            }

            if (template.MaxTimeInterval != null)
            {
                MaxTimeInterval = template.MaxTimeInterval;
            }

            if (template.MinTimeInterval != null)
            {
                MinTimeInterval = template.MinTimeInterval;
            }

            if (template.StartOfArchive != null)
            {
                StartOfArchive = template.StartOfArchive;
            }

            if (template.StartOfOnlineArchive != null)
            {
                StartOfOnlineArchive = template.StartOfOnlineArchive;
            }

            // Stepped is not nullable, so it is always copied, including a false value.
            Stepped = template.Stepped;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// The aggregate properties associated with the historical data.
        /// </summary>
        [UaInstanceDeclarationAttribute(NamespaceUri = "http://opcfoundation.org/UA/")]
        public AggregateConfigurationModel AggregateConfiguration
        {
            get;
            set;
        }

        /// <summary>
        /// The aggregate functions supported by the historian.
        /// </summary>
        [UaInstanceDeclarationAttribute(NamespaceUri = "http://opcfoundation.org/UA/")]
        public FolderModel AggregateFunctions
        {
            get;
            set;
        }

        /// <summary>
        /// The definition for the calculated data.
        /// </summary>
        [UaInstanceDeclarationAttribute(NamespaceUri = "http://opcfoundation.org/UA/")]
        public string Definition
        {
            get;
            set;
        }

        /// <summary>
        /// The percentage deviation from previous value by which to store.
        /// </summary>
        [UaInstanceDeclarationAttribute(NamespaceUri = "http://opcfoundation.org/UA/")]
        public double? ExceptionDeviation
        {
            get;
            set;
        }

        /// <summary>
        /// The format for the exception deviation.
        /// </summary>
        [UaInstanceDeclarationAttribute(NamespaceUri = "http://opcfoundation.org/UA/")]
        public ExceptionDeviationFormat? ExceptionDeviationFormat
        {
            get;
            set;
        }

        /// <summary>
        /// The longest time interval between time stamps in the history.
        /// </summary>
        [UaInstanceDeclarationAttribute(NamespaceUri = "http://opcfoundation.org/UA/")]
        public double? MaxTimeInterval
        {
            get;
            set;
        }

        /// <summary>
        /// The shortest time interval between time stamps in the history.
        /// </summary>
        [UaInstanceDeclarationAttribute(NamespaceUri = "http://opcfoundation.org/UA/")]
        public double? MinTimeInterval
        {
            get;
            set;
        }

        /// <summary>
        /// The start of the archive.
        /// </summary>
        [UaInstanceDeclarationAttribute(NamespaceUri = "http://opcfoundation.org/UA/")]
        public DateTime? StartOfArchive
        {
            get;
            set;
        }

        /// <summary>
        /// The start of the online archive.
        /// </summary>
        [UaInstanceDeclarationAttribute(NamespaceUri = "http://opcfoundation.org/UA/")]
        public DateTime? StartOfOnlineArchive
        {
            get;
            set;
        }

        /// <summary>
        /// If a step line is to be used to represent value.
        /// </summary>
        [UaInstanceDeclarationAttribute(NamespaceUri = "http://opcfoundation.org/UA/")]
        public bool Stepped
        {
            get;
            set;
        }
        #endregion
    }
    #endregion

}
