/*
 * Models a build-information variable whose value is typed as BuildInfo and which also carries its
 * build details (date, numbers, names, URI, version) as separate members. The copy constructor
 * lets the base chain run, then copies each of those members from the template: the date is a
 * value type and is copied directly, and the strings go through string.Clone, which returns the
 * same immutable instance. The typed Value is a casting view over the inherited object-typed
 * Value.
 */
using System.Xml.Serialization;
using System;
using NormeTra.UaBase;
using NormeTra.UaModel;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
    [UaTypeDefinition(NodeId = 3051, NamespaceUri = "http://opcfoundation.org/UA/")]
    public class BuildInfoModel : BaseDataVariableModel
    {
        [UaInstanceDeclaration(IsValue = true, NamespaceUri = "http://opcfoundation.org/UA/")]
        public BuildInfo Value
        {
            get
            {
                return (BuildInfo)base.Value;
            }

            set
            {
                base.Value = value;                
            }
        }

        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public System.DateTime BuildDate {get; set;}

        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public string BuildNumber {get; set;}

        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public string ManufacturerName {get; set;}

        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public string ProductName {get; set;}

        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public string ProductUri {get; set;}

        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public string SoftwareVersion {get; set;}

        #region Constructors
        public BuildInfoModel()
        :
            this(null)
        {
        }

        public BuildInfoModel(BuildInfoModel template) 
        :
            base(template)
        {                     
            if (template != null)
            {
                BuildDate = template.BuildDate;
                // A null template string stays null; otherwise the clone is the same string, which
                // is harmless because strings cannot change.
                BuildNumber = (string)((template.BuildNumber != null)?template.BuildNumber.Clone():null);
                ManufacturerName = (string)((template.ManufacturerName != null)?template.ManufacturerName.Clone():null);
                ProductName = (string)((template.ProductName != null)?template.ProductName.Clone():null);
                ProductUri = (string)((template.ProductUri != null)?template.ProductUri.Clone():null);
                SoftwareVersion = (string)((template.SoftwareVersion != null)?template.SoftwareVersion.Clone():null);
            }
        }
        #endregion
    }
}
