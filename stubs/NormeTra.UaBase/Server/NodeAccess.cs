// Stand-in for the SDK base (NormeTra.UaBase): the access rights of nodes, granted to scopes (a user scope, a group scope, everyone).
using System;
using System.Collections.Generic;

namespace NormeTra.UaBase
{
    /// <summary>
    /// The access rights of a node.
    /// </summary>
    public interface INodeAccessInfo
    {
        /// <summary>
        /// True when a channel of the security mode may reach the node at all.
        /// </summary>
        bool HasAccess(MessageSecurityMode securityMode);

        /// <summary>
        /// True when one of the scopes, or everyone, holds the permissions and the security mode is enough.
        /// </summary>
        bool HasAccess(PermissionType permissions, IList<uint> scopeIds, MessageSecurityMode securityMode);

        /// <summary>
        /// The same with the rights as bits of the server's user access mask (1 ReadAttribute, 2 Read, 4 Write,
        /// 8 Browse, 0x10 ReadHistory, 0x20 InsertHistory, 0x40 UpdateHistory, 0x80 DeleteHistory, 0x200 WriteAttribute).
        /// </summary>
        bool HasAccess(uint accessMask, IList<uint> scopeIds, MessageSecurityMode securityMode);
    }

    /// <summary>
    /// Turns the access rights of a nodeset file into the access rights of nodes.
    /// </summary>
    public interface INodeAccessInfoFactory
    {
        INodeAccessInfo NodeAccessInfoFromShema(NormeTra.UaSchema.NodeAccessInfo nodeAccessInfo);
    }

    /// <summary>
    /// Maps users and groups to scope ids.
    /// </summary>
    public interface IScopeMapper
    {
        /// <summary>
        /// The scopes of the administrators: the user scope and the group scope.
        /// </summary>
        void GetAdministratorScopes(out uint userScopeId, out uint groupScopeId);
    }

    /// <summary>
    /// The scope mapper of a server without a user database: administrators are user scope 1 and group scope 2.
    /// </summary>
    public class DefaultScopeMapper : IScopeMapper
    {
        public void GetAdministratorScopes(out uint userScopeId, out uint groupScopeId)
        {
            userScopeId = 1;
            groupScopeId = 2;
        }
    }

    /// <summary>
    /// Access rights packed in one word: bits 0-9 the rights of everyone, bits 10-19 the rights of the user scope,
    /// bits 20-29 the rights of the group scope (each as user access mask bits), bit 30 signing required, bit 31
    /// encryption required.
    /// </summary>
    public class NodeAccessInfo : INodeAccessInfo
    {
        private const uint FieldMask = 0x3FF;
        private const uint SigningBit = 0x40000000;
        private const uint EncryptionBit = 0x80000000;

        // User access mask bits of the permission types; ReceiveEvents and Call share the one spare bit.
        private const uint ReadAttributeBit = 0x1;
        private const uint ReadBit = 0x2;
        private const uint WriteBit = 0x4;
        private const uint BrowseBit = 0x8;
        private const uint EventsAndCallBit = 0x100;
        private const uint WriteAttributeBit = 0x200;

        private uint m_everyone;
        private uint m_user;
        private uint m_group;
        private uint m_userScopeId;
        private uint m_groupScopeId;

        /// <summary>
        /// Access rights from a packed word and the two scopes it names.
        /// </summary>
        public NodeAccessInfo(uint packedPermissions, uint userScopeId, uint groupScopeId)
        {
            m_everyone = packedPermissions & FieldMask;
            m_user = (packedPermissions >> 10) & FieldMask;
            m_group = (packedPermissions >> 20) & FieldMask;
            SigningRequired = (packedPermissions & SigningBit) != 0;
            EncrytionRequired = (packedPermissions & EncryptionBit) != 0;
            m_userScopeId = userScopeId;
            m_groupScopeId = groupScopeId;
        }

        /// <summary>
        /// Access rights of the user scope, the group scope and everyone.
        /// </summary>
        public NodeAccessInfo(PermissionType userPermissions, PermissionType groupPermissions, PermissionType everyonePermissions, uint userScopeId, uint groupScopeId)
        {
            m_user = ToMask(userPermissions);
            m_group = ToMask(groupPermissions);
            m_everyone = ToMask(everyonePermissions);
            m_userScopeId = userScopeId;
            m_groupScopeId = groupScopeId;
        }

        /// <summary>
        /// Access rights read from a nodeset file: the permissions (user access mask bits) of its first user entry and
        /// of its first group entry. The scope mapper names only the administrator scopes, so these entries apply to them.
        /// </summary>
        public NodeAccessInfo(NormeTra.UaSchema.NodeAccessInfo nodeAccessInfo, IScopeMapper scopeMapper)
        {
            if (nodeAccessInfo == null) throw new ArgumentNullException("nodeAccessInfo");
            if (scopeMapper == null) throw new ArgumentNullException("scopeMapper");

            scopeMapper.GetAdministratorScopes(out m_userScopeId, out m_groupScopeId);

            if (nodeAccessInfo.User != null && nodeAccessInfo.User.Length > 0)
            {
                m_user = nodeAccessInfo.User[0].Permissions & FieldMask;
            }

            if (nodeAccessInfo.Group != null && nodeAccessInfo.Group.Length > 0)
            {
                m_group = nodeAccessInfo.Group[0].Permissions & FieldMask;
            }
        }

        public bool SigningRequired { get; set; }

        public bool EncrytionRequired { get; set; }

        public bool HasAccess(MessageSecurityMode securityMode)
        {
            if (EncrytionRequired && securityMode != MessageSecurityMode.SignAndEncrypt)
            {
                return false;
            }

            if (SigningRequired && securityMode != MessageSecurityMode.Sign && securityMode != MessageSecurityMode.SignAndEncrypt)
            {
                return false;
            }

            return true;
        }

        public bool HasAccess(PermissionType permissions, IList<uint> scopeIds, MessageSecurityMode securityMode)
        {
            return HasAccess(ToMask(permissions), scopeIds, securityMode);
        }

        public bool HasAccess(uint accessMask, IList<uint> scopeIds, MessageSecurityMode securityMode)
        {
            if (!HasAccess(securityMode))
            {
                return false;
            }

            accessMask &= FieldMask;

            if ((m_everyone & accessMask) == accessMask)
            {
                return true;
            }

            if (scopeIds == null)
            {
                return false;
            }

            if (m_userScopeId != 0 && scopeIds.Contains(m_userScopeId) && (m_user & accessMask) == accessMask)
            {
                return true;
            }

            return m_groupScopeId != 0 && scopeIds.Contains(m_groupScopeId) && (m_group & accessMask) == accessMask;
        }

        private static uint ToMask(PermissionType permissions)
        {
            uint mask = 0;

            if ((permissions & PermissionType.Browse) != 0) mask |= BrowseBit;
            if ((permissions & PermissionType.Read) != 0) mask |= ReadBit | ReadAttributeBit;
            if ((permissions & PermissionType.Write) != 0) mask |= WriteBit | WriteAttributeBit;
            if ((permissions & (PermissionType.ReceiveEvents | PermissionType.Call)) != 0) mask |= EventsAndCallBit;

            return mask;
        }
    }
}
