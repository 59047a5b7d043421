/*
 * Exposes a credential from the server as a REST entity. The setters for user name, custom user
 * name and password set Dirty only when the value actually changes, and the owner can clear the
 * flag. ToDeployCredential decrypts the stored password with the zone's device key, and
 * GetUserName fills the user name template from the session identity.
 */
using System;
using System.Collections.Generic;
using Galdezo.API.Server.V2;
using Galdezo.API.Server.V2.Agent;
using Galdezo.API.Server.V2.Common;
using Galdezo.Deploy;
using Galdezo.Rest;
using Galdezo.Rest.Annotations;
using VariableSet = Galdezo.Deploy.VariableSet;

namespace Galdezo.Agent.BLL
{
    public class Credential : Entity<Guid>
    {
        private readonly RefreshCredentialResponse m_Credential;
        /// <summary>
        /// Set by a setter that changes a value or by the deploy-credential constructor; cleared
        /// only through Dirty.
        /// </summary>
        private bool m_Dirty;

        [RestProperty]
        public override Guid ID => m_Credential.credentialId;
        internal CredentialType Type => m_Credential.type;
        [RestProperty]
        public bool RequireUsername => m_Credential.requireUsername;
        [RestProperty]
        public string Name => m_Credential.name;
        [RestProperty]
        public string UserName
        {
            get => m_Credential.username;
            internal set
            {
                // string.Equals treats two nulls as equal, so assigning null over null leaves
                // Dirty unchanged.
                if (string.Equals(m_Credential.username, value) == false)
                    m_Dirty = true;
                m_Credential.username = value;
            }
        }
        [RestProperty]
        public string CustomUserName
        {
            get => m_Credential.customUsername;
            set
            {
                if (string.Equals(m_Credential.customUsername, value) == false)
                    m_Dirty = true;
                m_Credential.customUsername = value;
            }
        }
        /// <summary>
        /// Holds the encrypted form, which ToDeployCredential decrypts.
        /// </summary>
        internal string Password
        {
            get => m_Credential.password;
            set
            {
                if (string.Equals(m_Credential.password, value) == false)
                    m_Dirty = true;
                m_Credential.password = value;
            }
        }
        internal bool Dirty
        {
            get => m_Dirty;
            set => m_Dirty = value;
        }

        internal Credential(RefreshCredentialResponse credential)
        {
            m_Credential = credential;
        }
        /// <summary>
        /// Builds a response from a deploy credential with no name and type EncryptedTrueType; an
        /// explicit password replaces the credential's own.
        /// </summary>
        internal Credential(Galdezo.Deploy.Credential credential, string password = null) : this(new RefreshCredentialResponse()
        {
            credentialId = credential.ID,
            name = null,
            password = password ?? credential.Password,
            customUsername = credential.CustomUserName,
            requireUsername = credential.RequireUserName,
            username = credential.UserName,
            type = CredentialType.EncryptedTrueType
        })
        {
            // Unlike the response-based constructor, this one marks the credential dirty at once.
            Dirty = true;
        }

        protected override IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request)
        {
            if (request.Metadata == ODataMetadataLevel.full)
            {
                yield return new RestBooleanAnnotation("PrincipalVantage.OData.RestServices.V5.Computed", false);
                yield return new RestBooleanAnnotation("PrincipalVantage.OData.RestServices.V5.Immutable", false);
            }
            yield break;
        }

        internal Galdezo.Deploy.Credential ToDeployCredential(ZoneContext context)
        {
            // Decrypts with the zone's device key id and key, and takes the user name from
            // GetUserName, so identity variables are already filled in.
            return new Galdezo.Deploy.Credential(ID, GetUserName(context), Encryption.Decrypt(context.ZoneInfo.DeviceKeyId, context.ZoneInfo.DeviceKey, m_Credential.password), Name)
            {
                CustomUserName = m_Credential.customUsername,
                RequireUserName = m_Credential.requireUsername
            };
        }
        internal string GetUserName(ZoneContext context)
        {
            // Without a Deploy.Identity on the session, or with a blank UserName, UserName is
            // returned unchanged.
            if (context.Session?.Identity is Deploy.Identity identity)
            {
                if (string.IsNullOrWhiteSpace(UserName) == false)
                {
                    // The identity's name, source, principal name, id, display name and mail
                    // become variables that set.Parse fills into the UserName template.
                    VariableSet set = new VariableSet();
                    set.Set("identity.username", identity.Name);
                    set.Set("identity.provider", identity.Source);
                    set.Set("identity.principal", identity.UserPrincipalName);
                    set.Set("identity.identity", identity.ID);
                    set.Set("identity.display", identity.DisplayName);
                    set.Set("identity.mail", identity.Mail);

                    // masterusername comes from the credential's custom user name, not from the
                    // identity.
                    set.Set("identity.masterusername", m_Credential.customUsername);

                    return set.Parse(UserName);
                }
                else
                    return UserName;
            }
            else
                return UserName;
        }
    }
}
