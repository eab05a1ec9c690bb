using Garmerio.Core.Services;
using Garmerio.Shared.Services;
using Halide;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;

namespace Garmerio.API.Services
{
    /// <summary>
    /// A collection of services given to all controllers
    /// </summary>
    public class ControllerServiceCollection : IControllerServiceCollection
    {
        /// <summary>
        /// Holds every service a controller may need, so controllers take one dependency instead of
        /// many. Each property is filled once from the constructor by dependency injection. The
        /// setters are public, so any holder can replace a service afterwards.
        /// </summary>
        public IWebHostEnvironment Environment { get; set; }
        /// <summary>
        /// API caching service
        /// </summary>
        public Halide.ICacheService CacheService { get; set; }
        /// <summary>
        /// API settings service
        /// </summary>
        public ISettingsService Settings { get; set; }
        /// <summary>
        /// Core settings service
        /// </summary>
        public Garmerio.Core.Services.ISettingsService CoreSettings { get; set; }
        /// <summary>
        /// Core content service
        /// </summary>
        public Garmerio.Core.Services.IContentService ContentService { get; set; }
        /// <summary>
        /// Core published content service
        /// </summary>
        public Garmerio.Core.Services.IContentService PublishedContentService { get; set; }
        /// <summary>
        /// Core entity service
        /// </summary>
        public Garmerio.Core.Services.IEntityService EntityService { get; set; }
        /// <summary>
        /// Core published entity service
        /// </summary>
        public Garmerio.Core.Services.IPublishedEntityService PublishedEntityService { get; set; }
        /// <summary>
        /// Contains routing, error, paging and authentication responses
        /// </summary>
        public IResponseService ResponseService { get; set; }
        /// <summary>
        /// The content caching service
        /// </summary>
        public IContentCacheService ContentCacheService { get; set; }
        /// <summary>
        /// Core courses service
        /// </summary>
        public ICourseStatusService CourseStatusService { get; set; }
        /// <summary>
        /// Quiz service
        /// </summary>
        public IQuizService QuizService { get; set; }
        /// <summary>
        /// Community service
        /// </summary>
        public ICommunityService CommunityService { get; set; }
        /// <summary>
        /// Assignment service
        /// </summary>
        public IAssignmentService AssignmentService { get; set; }
        /// <summary>
        /// Core role service
        /// </summary>
        public Garmerio.Core.Services.IRoleService RoleService { get; set; }
        /// <summary>
        /// Core user service
        /// </summary>
        public Garmerio.Core.Services.IUserService UserService { get; set; }
        /// <summary>
        /// Core media service
        /// </summary>
        public Garmerio.Core.Services.IMediaService MediaService { get; set; }
        /// <summary>
        /// Purchase service
        /// </summary>
        public IPurchaseService PurchaseService { get; set; }
        /// <summary>
        /// Signature service
        /// </summary>
        public ISignatureService SignatureService { get; set; }
        /// <summary>
        /// Notification service
        /// </summary>
        public INotificationService NotificationService { get; set; }
        /// <summary>
        /// Email service
        /// </summary>
        public IEmailService EmailService { get; set; }
        /// <summary>
        /// Report service
        /// </summary>
        public IReportService ReportService { get; set; }
        /// <summary>
        /// Ingest service
        /// </summary>
        public IIngestService IngestService { get; set; }
        /// <summary>
        /// The configuration and client routes are passed through exactly as they were injected.
        /// </summary>
        public IConfiguration Configuration { get; set; }
        public IClientRoutes ClientRoutes { get; set; }

        /// <summary>
        /// ControllerServiceCollection constructor
        /// </summary>
        /// <param name="environment"></param>
        /// <param name="cacheService"></param>
        /// <param name="settings"></param>
        /// <param name="coreSettings"></param>
        /// <param name="contentService"></param>
        /// <param name="publishedContentService"></param>
        /// <param name="entityService"></param>
        /// <param name="publishedEntityService"></param>
        /// <param name="response"></param>
        /// <param name="role"></param>
        /// <param name="user"></param>
        /// <param name="contentCache"></param>
        /// <param name="courseStatus"></param>
        /// <param name="quizService"></param>
        /// <param name="community"></param>
        /// <param name="assign"></param>
        /// <param name="media"></param>
        /// <param name="purchase"></param>
        /// <param name="signature"></param>
        /// <param name="notification"></param>
        /// <param name="email"></param>
        /// <param name="reportService"></param>
        /// <param name="ingest"></param>
        /// <param name="configuration"></param>
        /// <param name="clientRoutes"></param>
        public ControllerServiceCollection(
            IWebHostEnvironment environment, 
            Halide.ICacheService cacheService, 
            ISettingsService settings, 
            Garmerio.Core.Services.ISettingsService coreSettings,
            Garmerio.Core.Services.IContentService contentService,
            Garmerio.Core.Services.IPublishedContentService publishedContentService,
            Garmerio.Core.Services.IEntityService entityService,
            Garmerio.Core.Services.IPublishedEntityService publishedEntityService,
            IResponseService response, 
            Garmerio.Core.Services.IRoleService role, 
            Garmerio.Core.Services.IUserService user, 
            IContentCacheService contentCache,
            ICourseStatusService courseStatus,
            IQuizService quizService,
            ICommunityService community,
            IAssignmentService assign,
            Garmerio.Core.Services.IMediaService media,
            IPurchaseService purchase,
            ISignatureService signature,
            INotificationService notification,
            IEmailService email,
            IReportService reportService,
            IIngestService ingest,
            IConfiguration configuration,
            IClientRoutes clientRoutes)
        {
            // Each constructor parameter maps to exactly one property, and the order of assignment
            // has no effect. When adding a service, a parameter, a property and an assignment are
            // all needed. A missing assignment leaves the property null for every controller.
            // PublishedContentService is declared as IContentService but receives an
            // IPublishedContentService, which compiles only because that type converts to
            // IContentService. The Settings and CoreSettings properties share a name but come from
            // different namespaces, so the core one is fully qualified to keep them apart.
            Environment = environment;
            CacheService = cacheService;
            Settings = settings;
            CoreSettings = coreSettings;
            ContentService = contentService;
            PublishedContentService = publishedContentService;
            EntityService = entityService;
            PublishedEntityService = publishedEntityService;
            ResponseService = response;
            ContentCacheService = contentCache;
            CourseStatusService = courseStatus;
            QuizService = quizService;
            CommunityService = community;
            AssignmentService = assign;
            RoleService = role;
            UserService = user;
            MediaService = media;
            PurchaseService = purchase;
            SignatureService = signature;
            NotificationService = notification;
            EmailService = email;
            ReportService = reportService;
            IngestService = ingest;
            Configuration = configuration;
            ClientRoutes = clientRoutes;
        }
    }
}
