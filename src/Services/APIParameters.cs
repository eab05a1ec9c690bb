/*
 * Reads paging, sorting and publishing parameters from an HTTP request and turns the paging and
 * sort values into a ListSettings object. Each accessor returns the raw string, or null when the
 * key is absent. GetListSettings calls six accessors and parses their values together.
 */
using Microsoft.AspNetCore.Http;
using Garmerio.Shared.Services;
using Halide;
using System;
using System.Web;
using System.ComponentModel.DataAnnotations;

namespace Garmerio.API.Services
{
    public static class APIParameters
    {
        public static string Start(HttpContext context) => (string)context.Request.Query["start"];

        public static string Total(HttpContext context) => (string)context.Request.Query["total"];

        public static string Skip(HttpContext context) => (string)context.Request.Query["skip"];

        public static string Take(HttpContext context) => (string)context.Request.Query["take"];

        public static string Sort(HttpContext context) => (string)context.Request.Query["sort"];

        public static string SortDir(HttpContext context) => (string)context.Request.Query["sortdir"];

        public static string Levels(HttpContext context) => (string)context.Request.Query["levels"];

        /// <summary>
        /// Unlike the other accessors, this one and PublishCount read request headers instead of
        /// the query string.
        /// </summary>
        public static string PublishDates(HttpContext context) => (string)context.Request.Headers["publishdates"];

        public static string PublishCount(HttpContext context) => (string)context.Request.Headers["publishcount"];


        public static Core.Models.ListSettings GetListSettings(HttpContext context)
        {
            var start = APIParameters.Start(context);
            var total = APIParameters.Total(context);
            var sort = APIParameters.Sort(context);
            var sortdir = APIParameters.SortDir(context);
            var skip = APIParameters.Skip(context);
            var take = APIParameters.Take(context);

            // Numbers that parse are clamped to at least zero, and absent or unparsable ones fall
            // back to defaults. For example, total=-5 gives PageSize 0, total=abc gives 1000, and
            // a missing take leaves Take null. Sorting is ascending unless sortdir is present and
            // not "asc" in any letter case, so sortdir=DESC gives SortAsc false.
            return new Core.Models.ListSettings()
            {
                PageSize = total.HasValue() && int.TryParse(total, out int totalNum) ? (totalNum < 0 ? 0 : totalNum) : 1000,
                Start = start.HasValue() && int.TryParse(start, out int startNum) ? (startNum < 0 ? 0 : startNum) : 0,
                Sort = sort,
                SortAsc = !sortdir.HasValue() || sortdir.ToLower() == "asc",
                Skip = skip.HasValue() && int.TryParse(skip, out int skipNum) ? (skipNum < 0 ? 0 : skipNum) : 0,
                Take = take.HasValue() && int.TryParse(take, out int takeNum) ? (takeNum < 0 ? 0 : takeNum) : (int?)null,
            };
        }


    }
}
