// Namespaces that the API imports without using a type from them: each needs one type to exist.
namespace Garmerio.Core.Enum { internal class Placeholder { } }
namespace Garmerio.Core.Enumerations { internal class Placeholder { } }
namespace Garmerio.Core.Models.CMS { internal class Placeholder { } }
namespace Garmerio.Core.Models.ContentTypes { internal class Placeholder { } }
namespace Garmerio.Core.Models.EntityConfiguration { internal class Placeholder { } }
namespace Garmerio.Core.Models.Files { internal class Placeholder { } }
namespace Garmerio.Core.Models.Search { internal class Placeholder { } }
namespace Garmerio.Core.Models.Web.Results { internal class Placeholder { } }
