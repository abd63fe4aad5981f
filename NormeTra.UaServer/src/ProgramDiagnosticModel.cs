/*
 * Models a program diagnostic variable whose value is a ProgramDiagnosticDataType and which also
 * exposes, as separate members, the details of the last method call, the creating session and
 * client, and the creation and transition times. The copy constructor runs the base chain and then
 * copies each of those members from the template. Value types are copied directly, strings are
 * shared as immutable instances, the session ids and return status go through their own Clone, and
 * the argument arrays get shallow array copies. The typed Value is a cast over the inherited
 * object-typed Value.
 */
using System.Xml.Serialization;
using System;
using NormeTra.UaBase;
using NormeTra.UaModel;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
    [UaTypeDefinition(NodeId = 2380, NamespaceUri = "http://opcfoundation.org/UA/")]
    public class ProgramDiagnosticModel : BaseDataVariableModel
    {
        [UaInstanceDeclaration(IsValue = true, NamespaceUri = "http://opcfoundation.org/UA/")]
        public ProgramDiagnosticDataType Value
        {
            get
            {
                // Plain cast of the stored object; a value of any other type throws
                // InvalidCastException.
                return (ProgramDiagnosticDataType)base.Value;
            }

            set
            {
                base.Value = value;                
            }
        }

        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public string CreateClientName {get; set;}

        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public NodeId CreateSessionId {get; set;}

        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public System.DateTime InvocationCreationTime {get; set;}

        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public string LastMethodCall {get; set;}

        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public System.DateTime LastMethodCallTime {get; set;}

        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public Argument[] LastMethodInputArguments {get; set;}

        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public Argument[] LastMethodOutputArguments {get; set;}

        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public StatusResult LastMethodReturnStatus {get; set;}

        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public NodeId LastMethodSessionId {get; set;}

        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public System.DateTime LastTransitionTime {get; set;}

        #region Constructors
        public ProgramDiagnosticModel()
        :
            this(null)
        {
        }

        public ProgramDiagnosticModel(ProgramDiagnosticModel template) 
        :
            base(template)
        {                     
            if (template != null)
            {
                // Each reference member follows the same rule: null stays null, otherwise Clone is
                // called; string.Clone returns the same instance.
                CreateClientName = (string)((template.CreateClientName != null)?template.CreateClientName.Clone():null);
                CreateSessionId = (NodeId)((template.CreateSessionId != null)?template.CreateSessionId.Clone():null);
                // DateTime members are value types, so assigning them makes an independent copy.
                InvocationCreationTime = template.InvocationCreationTime;
                LastMethodCall = (string)((template.LastMethodCall != null)?template.LastMethodCall.Clone():null);
                LastMethodCallTime = template.LastMethodCallTime;
                // Array.Clone is shallow: the arrays are separate, but the Argument objects in
                // them are shared with the template.
                LastMethodInputArguments = (Argument[])((template.LastMethodInputArguments != null)?template.LastMethodInputArguments.Clone():null);
                LastMethodOutputArguments = (Argument[])((template.LastMethodOutputArguments != null)?template.LastMethodOutputArguments.Clone():null);
                LastMethodReturnStatus = (StatusResult)((template.LastMethodReturnStatus != null)?template.LastMethodReturnStatus.Clone():null);
                LastMethodSessionId = (NodeId)((template.LastMethodSessionId != null)?template.LastMethodSessionId.Clone():null);
                LastTransitionTime = template.LastTransitionTime;
            }
        }
        #endregion
    }
}
