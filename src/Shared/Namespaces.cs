// Namespaces that SettingsService imports without using a type from them; each needs one type to exist.
namespace Garmerio.Shared.Models { internal class Placeholder { } }
namespace Garmerio.Shared.Responses { internal class Placeholder { } }
