/*
 * Gives the whole test run one fresh SQLite file: the static constructor points Database at it and
 * runs DataSynchronizer once, the first time TestStore is touched.
 */
using Garmerio.Core.Data;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Garmerio.Tests
{
    /// <summary>One SQLite file for the whole run, with every table made.</summary>
    public static class TestStore
    {
        public static readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "garmerio-tests-" + Guid.NewGuid().ToString("N") + ".db");

        static TestStore()
        {
            Database.ConnectionString = "Data Source=" + Path;
            new DataSynchronizer().Run();
        }

        /// <summary>
        /// Empty on purpose: calling it only makes sure the static constructor has run first.
        /// </summary>
        public static void Init()
        {
        }
    }
}
