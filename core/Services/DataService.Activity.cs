using System;
using System.Threading.Tasks;
using Garmerio.Core.Models.System;

namespace Garmerio.Core.Services
{
    public partial class DataService<S>
    {
        /// <summary>Logs one event (codes: 3 view, 5 sign-up, 6 sign-in, others from the client), dated now (UTC).</summary>
        public Task SaveActivity(int activityType, Guid? entityId, Guid? userId)
        {
            return Sql.Execute($"INSERT INTO {Sql.Table(typeof(ActivityLog))} ([Id], [EntityId], [UserId], [ActivityType], [ActivityDate]) "
                + "VALUES (@id, @entity, @user, @type, @date)",
                ("@id", Guid.NewGuid()), ("@entity", entityId), ("@user", userId), ("@type", activityType), ("@date", DateTime.UtcNow));
        }
    }
}
