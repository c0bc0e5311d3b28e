/*
 * Adds a system user to a security role or removes it, through the systemuserroles_association
 * relationship. Both methods reject a null user. If the user carries no role information, they
 * first fetch the user's role identifiers again. They send the request only when membership would
 * change, so calling either one twice is harmless.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Renlerio.MPC.Common.Integration.MSCrm;
using Renlerio.MSCrm.Core.Sdk.CrmPreview.Properties;
using Renlerio.MSCrm.Core.Sys;
using System;

namespace Renlerio.MSCrm.Core.Sdk.CrmPreview.Sys
{
    public sealed class SystemUserWorkerImpl
		: ISystemUserWorker
	{
		void ISystemUserWorker.AssociateUserWithSecurityRole(ICrmServiceProxy proxy, CrmWhoAmI user, Guid securityRoleId)
		{
			if (user == null)
				throw new ArgumentNullException(nameof(user));

			//fetch again and verify role info is available
			if (!user.HasRoleInformation) {
				user = proxy.Helper.WhoAmI(user.UserId, CrmWhoAmIFlags.RoleIdentifiers);
			}
			// Already in the role: nothing is sent.
			if (user.HasRole(securityRoleId))
				return;

			var associateRequest = new AssociateRequest {
				Target = new EntityReference((string)CrmName.systemuser, user.UserId),
				Relationship = new Relationship("systemuserroles_association"),
				RelatedEntities = new EntityReferenceCollection { new EntityReference("role", securityRoleId) }
			};
			proxy.Execute(associateRequest);
		}

		void ISystemUserWorker.DisassociateUserFromSecurityRole(ICrmServiceProxy proxy, CrmWhoAmI user, Guid securityRoleId)
		{
			if (user == null)
				throw new ArgumentNullException(nameof(user));

			
			//fetch again and verify role info is available
			if (!user.HasRoleInformation) {
				user = proxy.Helper.WhoAmI(user.UserId, CrmWhoAmIFlags.RoleIdentifiers);
			}

			// Not in the role: there is nothing to remove, so no request is sent.
			if (!user.HasRole(securityRoleId))
				return;

			var disassociateRequest = new DisassociateRequest {
				Target = new EntityReference((string)CrmName.systemuser, user.UserId),
				Relationship = new Relationship("systemuserroles_association"),
				RelatedEntities = new EntityReferenceCollection { new EntityReference("role", securityRoleId) }
			};
			proxy.Execute(disassociateRequest);
		}

	}
}
