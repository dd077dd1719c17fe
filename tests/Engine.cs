using System;
using System.IO;
using Daldarix.Common.Interfaces.Raytrace.Data;
using Daldarix.Raytrace.Iray.Adapter.Api;
using Xunit;

// The engine is one process-wide state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Daldarix.Raytrace.Iray.Adapter.Tests
{
    /// <summary>Starts the engine as a host does, and reads what reached it.</summary>
    internal static class Engine
    {
        public static IrayApi Start(Configuration configuration = null)
        {
            var api = new IrayApi();
            api.Configure(configuration ?? new Configuration { CpuEnabled = true });
            api.Initialize();
            api.Start(false);
            return api;
        }

        /// <summary>The committed database as the engine exports it.</summary>
        public static string Export(IrayApi api)
        {
            string file = Path.GetTempFileName();
            using (var transaction = api.CreateTransaction())
                transaction.ExportToMI(file, "world", "camera-instance", "options");
            string text = File.ReadAllText(file);
            File.Delete(file);
            return text;
        }
    }
}
