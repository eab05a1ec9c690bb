/*
 * Declares how API responses are built: empty, single entity, a page of entities with a total
 * count, errors, and authentication results, plus list query criteria.
 */
using Garmerio.API.Models.Response;
using Garmerio.Core.Enum;
using Garmerio.Core.Models;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Garmerio.API.Services
{
	public interface IResponseService
	{
		Task<APIResponse> CreateResponse();

		Task<APIResponse> CreateResponse<T>(HttpContext context, T entity);

		Task<APIResponse> CreateResponse<T>(HttpContext context,
			IEnumerable<T> entities, int totalRecords);

		Task<APIResponse> CreateErrorResponse(HttpContext context,
			Exception ex, string message = null);

		/// <summary>
		/// Accepts only AuthResult types whose payload derives from User.
		/// </summary>
		Task<APIResponse> CreateResponse<T>(AuthResult<T> result)
			where T : User;

		List<QueryParameter> GetListCriteria(Type type, HttpContext context, User currentUser);
    }
}
