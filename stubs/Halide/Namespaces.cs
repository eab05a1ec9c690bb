// Stand-in for the Halide utility library: only the members the API calls.
// Some API files import Halide.Objects and Halide.Web but use nothing from them. A namespace exists only
// if it holds a type, so each gets one internal placeholder. (The Objects class with Clone/Package/UnPackage
// is in Core: a class Halide.Objects would clash with this namespace.)

namespace Halide.Objects
{
    internal static class Placeholder
    {
    }
}

namespace Halide.Web
{
    internal static class Placeholder
    {
    }
}
