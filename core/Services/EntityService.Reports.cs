using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Garmerio.Core.Models;

namespace Garmerio.Core.Services
{
	public partial class EntityService
	{
		public Task<ActivityResult> GetActivity(List<int> types, Type entityType, DateTime? dateFrom, DateTime? dateTo, ActivityInterval interval, Guid? userId)
		{
			throw new NotImplementedException();
		}

		public Task<ListResult<T>> GetData<T>(bool loadAllData, string fields, string joins = null, string filters = null, string groupby = null,
			string countField = null, string sortby = null, int start = 0, int? total = null)
		{
			throw new NotImplementedException();
		}

		public Task UpdateReport<T>(List<T> rows)
		{
			throw new NotImplementedException();
		}

		public Task UpdateLastReportTime(Type reportType)
		{
			throw new NotImplementedException();
		}

		public Task<EntityList<ReportTime>> GetReportGenerationTimes()
		{
			throw new NotImplementedException();
		}
	}
}
