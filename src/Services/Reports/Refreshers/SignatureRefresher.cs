/*
 * Rebuilds the signature report with one row per member and assigned article, along with the due
 * date and when the member signed it. The article can be assigned directly or reached as an item
 * of an assigned collection.
 */
using Garmerio.API.Services;
using Garmerio.API.Models.Reports;
using Garmerio.Core.Models;
using Garmerio.Core.Services;
using Garmerio.API.Models.Content;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using Garmerio.Core.Models.System;

namespace Garmerio.API.Services.Reports.Refreshers {
    public class SignatureRefresher : IReportRefresher {
        
        /// <summary>
        /// No course tables are joined, so collection items that are courses never resolve to an
        /// article and are removed by the filter.
        /// </summary>
        public async Task Refresh(IControllerServiceCollection services) {
            // A collection item resolves to an article only when a non-deleted article exists at
            // its latest version. The filter then drops assignments that name neither an article
            // nor a collection yielding one, such as course-only assignments. DateSigned is null
            // when no signature by that member matches the article, and DISTINCT removes duplicate
            // rows from the joins.
            ListResult<SignatureReport> signatures = await services.EntityService.GetData<SignatureReport>(false, $@"
                    DISTINCT
	                assignment.[MemberId],
	                (
		                CASE
			                WHEN assignment.[ArticleId] IS NOT NULL
			                THEN assignment.[ArticleId]
			                ELSE article.[Id]
		                END
	                ) [ArticleId],
                    assignment.[DueDate],
                    signature.[DateSigned]
                    ",
                    $@"
	                    {services.ReportService.TableFromType(typeof(Assignment))} assignment
	                    INNER JOIN {services.ReportService.TableFromType(typeof(Status))} assignmentstatus ON assignmentstatus.[EntityId] = assignment.[Id] AND assignmentstatus.[Deleted] = 0
	                    LEFT JOIN {services.ReportService.TableFromType(typeof(Status))} collectionstatus ON collectionstatus.[EntityId] = assignment.[CollectionId] AND collectionstatus.[Deleted] = 0
	                    LEFT JOIN {services.ReportService.TableFromType(typeof(Collection))} collection ON collectionstatus.[EntityId] = collection.[Id] AND collectionstatus.[LatestVersion] = collection.[Version]
	                    LEFT JOIN {services.ReportService.TableFromType(typeof(Relationship))} collectionrelation ON collectionrelation.[ParentId] = collection.[Id] AND collectionrelation.[ParentProperty] = 'Items'
	                    LEFT JOIN {services.ReportService.TableFromType(typeof(Status))} articlestatus ON articlestatus.[EntityId] = collectionrelation.[ChildId] AND articlestatus.[Deleted] = 0
	                    LEFT JOIN {services.ReportService.TableFromType(typeof(Article))} article ON articlestatus.[EntityId] = article.[Id] AND articlestatus.[LatestVersion] = article.[Version]
	                    LEFT JOIN {services.ReportService.TableFromType(typeof(Signature))} signature ON signature.[MemberId] = assignment.[MemberId] AND (assignment.[ArticleId] = signature.[EntityId] OR article.[Id] = signature.[EntityId])
                        ",
                    $@"assignment.[ArticleId] IS NOT NULL OR (assignment.[CollectionId] IS NOT NULL AND article.[Id] IS NOT NULL)");

            // The list is passed to UpdateReport in one call.
            await services.EntityService.UpdateReport<SignatureReport>(signatures.Content.ToList());
        }

    }



}
