/*
 * Declares report operations: mapping a report type to a table name, refreshing a report with
 * controller services, and exporting rows as bytes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Garmerio.API.Models.Reports;
using Garmerio.API.Models.Settings;
using Garmerio.API.Services.Reports;
using Garmerio.Core.Models;
using Halide;

namespace Garmerio.API.Services
{
    public interface IReportService
    {
        string TableFromType(Type type);

        Task RefreshReport(Type reportType, IControllerServiceCollection services);

        byte[] DownloadReport<T>(List<T> data, int utcOffset = 0,
            ContentNameSettings nameSettings = null);
    }
}
