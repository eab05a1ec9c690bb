// Stand-in for the Halide utility library: only the members the API calls.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.WebUtilities;

namespace Halide
{
    public static class HttpContextExtensions
    {
        /// <summary>
        /// The absolute URL of the current request with one query parameter set (replaced, or added
        /// at the end); the other parameters are kept in order.
        /// </summary>
        public static string SetUrlParameterValue(this HttpContext context, string name, string value)
        {
            HttpRequest request = context.Request;
            var query = QueryHelpers.ParseQuery(request.QueryString.Value);
            query[name] = value;
            return UriHelper.BuildAbsolute(request.Scheme, request.Host, request.PathBase, request.Path, QueryString.Create(query));
        }
    }
}
