// Namespaces that the controllers and services import without using a type from them; each needs one type to exist.
namespace Garmerio.API.Models.Lms { internal class Placeholder { } }
namespace Garmerio.API.Models.Lxp { internal class Placeholder { } }
namespace Garmerio.API.Models.Payment { internal class Placeholder { } }
namespace Garmerio.API.Models.Upload { internal class Placeholder { } }
namespace Garmerio.API.Models.Request { internal class Placeholder { } }
namespace Garmerio.API.Models.History { internal class Placeholder { } }
namespace Garmerio.API.Models.Registration { internal class Placeholder { } }
namespace Garmerio.API.Models.Forum { internal class Placeholder { } }
namespace Garmerio.API.Models.Report { internal class Placeholder { } }
