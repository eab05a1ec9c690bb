using System;
using System.Threading.Tasks;

namespace Garmerio.Core.Services
{
	public partial class DataService<S>
	{
		public Task SaveActivity(int activityType, Guid? entityId, Guid? userId)
		{
			throw new NotImplementedException();
		}
	}
}
