/*
 * Records that a member has signed an entity by saving a Signature, and looks up that signature
 * again by member and entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Garmerio.API.Models.Content;
using Garmerio.Core.Models;
using Garmerio.Core.Models.Exceptions;
using Garmerio.Core.Services;

namespace Garmerio.API.Services
{
	public class SignatureService : ISignatureService
	{
		private readonly IEntityService entityService;

		public SignatureService(IEntityService entityService)
		{
			this.entityService = entityService;
		}

		public async Task SignEntity(Guid entityId, User user)
		{
			// user.Id must have a value; a null Id throws InvalidOperationException before
			// anything is saved.
			Signature signature = new Signature
			{
				MemberId = user.Id.Value,
				EntityId = entityId
			};

			await entityService.Save(signature, depth: 0);
		}

		public async Task<Signature> GetSignature(Guid entityId, Guid userId)
		{
			ListResult<Signature> signatures = await entityService.GetAll<Signature>
			(
				queryParameters: new List<QueryParameter>
				{
					new QueryParameter
					{
						Field = "MemberId",
						Operator = QueryOperator.EqualTo,
						Value = userId
					},
					new QueryParameter
					{
						Field = "EntityId",
						Operator = QueryOperator.EqualTo,
						Value = entityId
					}
				}
			);

			// Both filters must match. With no match or a null Content list the result is null,
			// and when several rows match, the first one returned is used.
			return signatures.Content?.FirstOrDefault();
		}
	}
}
