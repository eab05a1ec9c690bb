/*
 * Bundles every service a controller needs into one injected object, so each controller
 * constructor takes a single parameter and passes it on to its base. RootController reads the
 * cache, user and role services from it to resolve the bearer token. Entity controllers pick their
 * data services from its properties.
 */
using Garmerio.API.Models.User;
using Garmerio.Core.Services;
using Garmerio.Shared.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using SignatureService = Garmerio.API.Services.SignatureService;

namespace Garmerio.API.Services {
  public interface IControllerServiceCollection {
    IWebHostEnvironment Environment { get; set; }

    /// <summary>
    /// Holds the userid- and user- keyed entries that RootController keeps for a day for each
    /// token.
    /// </summary>
    Halide.ICacheService CacheService { get; set; }

    ISettingsService Settings { get; set; }

    Core.Services.ISettingsService CoreSettings { get; set; }

    /// <summary>
    /// Content and published content share one service type. Which one a controller reads from
    /// depends only on which property it passes, and TopicController passes both.
    /// </summary>
    Core.Services.IContentService ContentService { get; set; }

    Core.Services.IContentService PublishedContentService { get; set; }

    Core.Services.IEntityService EntityService { get; set; }

    Core.Services.IPublishedEntityService PublishedEntityService { get; set; }

    IResponseService ResponseService { get; set; }

    IContentCacheService ContentCacheService { get; set; }

    ICourseStatusService CourseStatusService { get; set; }

    IQuizService QuizService { get; set; }

    ICommunityService CommunityService { get; set; }

    IAssignmentService AssignmentService { get; set; }

    Core.Services.IRoleService RoleService { get; set; }

    Core.Services.IUserService UserService { get; set; }

    Core.Services.IMediaService MediaService { get; set; }

    IPurchaseService PurchaseService { get; set; }

    ISignatureService SignatureService { get; set; }

    INotificationService NotificationService { get; set; }

    IEmailService EmailService { get; set; }

    IReportService ReportService { get; set; }

    IIngestService IngestService { get; set; }

    IConfiguration Configuration { get; set; }

    IClientRoutes ClientRoutes { get; set; }
  }
}
