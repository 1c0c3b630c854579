/*
 * Builds fixed GUIDs for the sample restaurant's entities and loads a fresh front per test,
 * applying a plug-in's settings before the load.
 */
using System;
using System.IO;
using System.Reflection;
using Brarovo.Front.Api.Stand;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FrontPluginTests
{
    /// <summary>The sample restaurant of the runner, loaded afresh for each test, and the plug-ins' settings.</summary>
    static class TestFront
    {
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Kind fills the first group as eight hex digits and number the last as twelve decimals,
        /// so Id(5, 3) gives 00000005-0000-0000-0000-000000000003; a negative number cannot be
        /// parsed.
        /// </summary>
        public static Guid Id(int kind, int number) => Guid.Parse($"{kind:x8}-0000-0000-0000-{number:D12}");

        public static Guid Table(int number) => Id(1, number);
        public static Guid Group(int number) => Id(4, number);
        public static Guid Product(int number) => Id(5, number);
        public static Guid Reserve(int number) => Id(7, number);

        public static Front Load(Assembly plugin, string config)
        {
            Front.ApplySettings(plugin, Path.Combine(Dir, config));
            // A new GUID-named PluginData folder per load keeps each test's plug-in data apart.
            return Front.Load(Path.Combine(Dir, "restaurant.json"), Path.Combine(Dir, "PluginData", Guid.NewGuid().ToString()));
        }
    }
}
