using Garmerio.API.Models.Reports;
using Garmerio.Core.Models;
using Garmerio.Core.Services;
using Halide;
using Xunit;

namespace Garmerio.Tests.Core
{
    public class ReportDataTests
    {
        private readonly EntityService service = new EntityService(new CacheService());

        public ReportDataTests()
        {
            TestStore.Init();
        }

        /// <summary>A row of a report that no refresher stores, so its table is the test's own.</summary>
        private static MemberSignInsReport Row(string date, int signIns)
        {
            return new MemberSignInsReport { Date = DateTime.Parse(date), NumSignins = signIns };
        }

        [Fact]
        public async Task UpdateReportReplacesTheStoredRows()
        {
            await service.UpdateReport(new List<MemberSignInsReport> { Row("2024-01-01", 1), Row("2024-01-02", 2) });
            // An average read into an integer is truncated, as SQL Server's integer AVG is.
            Assert.Equal(1, (await service.GetData<MemberSignInsReport>(true, "AVG(main.[NumSignins]) [NumSignins]")).Content.Single().NumSignins);
            await service.UpdateReport(new List<MemberSignInsReport> { Row("2024-01-03", 3) });

            ListResult<MemberSignInsReport> rows = await service.GetData<MemberSignInsReport>(true, "main.[Date], main.[NumSignins]");

            Assert.Equal("2024-01-03 3", rows.Content.Select(r => $"{r.Date:yyyy-MM-dd} {r.NumSignins}").Single());
            Assert.Equal(1, rows.TotalResults);
        }
    }
}
