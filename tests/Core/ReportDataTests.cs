using Garmerio.Core.Data;
using Garmerio.Core.Models;
using Garmerio.Core.Models.Attributes;
using Garmerio.Core.Services;
using Halide;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Garmerio.Tests.Core
{
    [Report]
    public class SampleViewsReport
    {
        public string Name { get; set; }
        public int Views { get; set; }
        public DateTime Date { get; set; }
    }

    public class ReportDataTests
    {
        private readonly EntityService service = new EntityService(new CacheService());

        public ReportDataTests()
        {
            TestStore.Init();
        }

        private static SampleViewsReport Row(string name, int views, string date)
        {
            return new SampleViewsReport { Name = name, Views = views, Date = DateTime.Parse(date) };
        }

        [Fact]
        public async Task GetDataRunsSqlServerSqlWithGroupsAndPages()
        {
            await service.UpdateReport(new List<SampleViewsReport>
            {
                Row("a1", 5, "2024-03-01 10:00"), Row("a2", 9, "2024-03-01 15:00"), Row("b1", 1, "2024-03-02 08:00"),
                Row("c1", 4, "2024-03-04 09:00"), Row("old", 7, "2024-02-01 09:00")
            });
            string day = "CONVERT(date, main.[Date])";
            string fields = $@"{day} [Date], SUM(main.[Views]) [Views],
                (SELECT TOP 1 best.[Name] FROM {{SampleViewsReport}} best WHERE CONVERT(date, best.[Date]) = {day} ORDER BY best.[Views] DESC) [Name]";
            string filters = "main.[Date] >= DATEADD(day, -5, '2024-03-04 00:00:00')";

            ListResult<SampleViewsReport> first = await service.GetData<SampleViewsReport>(true, fields, null, filters, day, day, day + " DESC", 0, 2);
            ListResult<SampleViewsReport> second = await service.GetData<SampleViewsReport>(true, fields, null, filters, day, day, day + " DESC", start: 2, total: 2);

            Assert.IsAssignableFrom<List<SampleViewsReport>>(first.Content);
            Assert.Equal(new[] { "2024-03-04 c1 4", "2024-03-02 b1 1" }, first.Content.Select(r => $"{r.Date:yyyy-MM-dd} {r.Name} {r.Views}"));
            Assert.Equal(new[] { "2024-03-01 a2 14" }, second.Content.Select(r => $"{r.Date:yyyy-MM-dd} {r.Name} {r.Views}"));
            Assert.Equal(3, first.TotalResults);
            Assert.Equal(3, second.TotalResults);
        }

        [Fact]
        public async Task UpdateReportReplacesTheStoredRows()
        {
            await service.UpdateReport(new List<SampleViewsReport> { Row("a", 1, "2024-01-01"), Row("b", 2, "2024-01-02") });
            // An average read into an integer is truncated, as SQL Server's integer AVG is.
            Assert.Equal(1, (await service.GetData<SampleViewsReport>(true, "AVG(main.[Views]) [Views]")).Content.Single().Views);
            await service.UpdateReport(new List<SampleViewsReport> { Row("only", 3, "2024-01-03") });

            ListResult<SampleViewsReport> rows = await service.GetData<SampleViewsReport>(true, "main.[Name], main.[Views]");

            Assert.Equal("only 3", rows.Content.Select(r => $"{r.Name} {r.Views}").Single());
            Assert.Equal(1, rows.TotalResults);
        }

        [Fact]
        public async Task GetActivityCountsByDay()
        {
            Guid user = Guid.NewGuid(), entity = Guid.NewGuid();
            await service.SaveActivity(6, entity, user);
            await service.SaveActivity(6, entity, user);
            await service.SaveActivity(3, entity, user);
            using (SqliteConnection connection = Database.Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "INSERT INTO [ActivityLog] ([Id], [EntityId], [UserId], [ActivityType], [ActivityDate]) VALUES (@id, @entity, @user, 6, @date)";
                command.Parameter("@id", Guid.NewGuid());
                command.Parameter("@entity", entity);
                command.Parameter("@user", user);
                command.Parameter("@date", DateTime.UtcNow.AddDays(-1));
                command.ExecuteNonQuery();
            }
            DateTime today = DateTime.UtcNow.Date;

            ActivityResult all = await service.GetActivity(new List<int> { 3, 6 }, null, null, null, ActivityInterval.Day, user);
            ActivityResult signInsToday = await service.GetActivity(new List<int> { 6 }, null, today, today, ActivityInterval.Day, user);

            string Text(ActivityResult result) => string.Join(", ", result.Counts.Select(c => $"{(today - c.Date).Days}:{c.ActivityType}x{c.Count}"));
            Assert.Equal("1:6x1, 0:3x1, 0:6x2", Text(all));
            Assert.Equal("0:6x2", Text(signInsToday));
        }
    }
}
