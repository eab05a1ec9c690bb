/*
 * Pairs each writable service with a published variant. EntityService and ContentService pass
 * published false to DataService, and their Published subclasses reach the protected constructor
 * with true. SettingsService.ConfigureServices registers each class as a singleton of its own.
 */
using Garmerio.Core.Models;
using Halide;

namespace Garmerio.Core.Services
{
    public partial class EntityService : DataService<DataEntity>, IEntityService
    {
        public EntityService(ICacheService cache) : this(cache, false) { }

        /// <summary>
        /// Protected, so only a subclass can ask for the published flag.
        /// </summary>
        protected EntityService(ICacheService cache, bool published) : base(cache, published) { }
    }

    public class PublishedEntityService : EntityService, IPublishedEntityService
    {
        public PublishedEntityService(ICacheService cache) : base(cache, true) { }
    }

    public partial class ContentService : DataService<Content>, IContentService
    {
        public ContentService(ICacheService cache) : this(cache, false) { }

        protected ContentService(ICacheService cache, bool published) : base(cache, published) { }
    }

    public class PublishedContentService : ContentService, IPublishedContentService
    {
        public PublishedContentService(ICacheService cache) : base(cache, true) { }
    }
}
