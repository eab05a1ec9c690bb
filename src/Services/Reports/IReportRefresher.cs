/*
 * Declares a single report refresh step that receives the controller service collection.
 */
using System.Threading.Tasks;

namespace Garmerio.API.Services.Reports
{
    public interface IReportRefresher
    {
        Task Refresh(IControllerServiceCollection services);
    }
}
