using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Daldarix.Common.Interfaces.Raytrace;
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

        /// <summary>
        /// A started engine with a committed scene "scene" whose camera has the backplate colour
        /// 0.2 0.4 0.6 1; renderers converge after maxSamples iterations.
        /// </summary>
        public static IrayApi StartWithScene(int maxSamples = 3)
        {
            var api = Start(new Configuration { CpuEnabled = true, RendererOptions = new() { ["progressive_rendering_max_samples"] = maxSamples } });
            using var t = api.CreateTransaction();
            t.DeclareCamera("cam", new Camera { ResolutionX = 4, ResolutionY = 2 });
            t.SetBackplateColor("cam", 0.2f, 0.4f, 0.6f, 1);
            t.DeclareInstance("cam-inst", new Instance { Attached = "cam" });
            t.DeclareGroup("world", new Group { Attached = new() { "cam-inst" } });
            t.DeclareScene("scene", new Scene { RootGroup = "world", CameraInstance = "cam-inst" });
            t.Commit();
            return api;
        }

        /// <summary>A 4x2 render target with the given canvases.</summary>
        public static IRenderTarget Target(IrayApi api, RenderTargetType type, RenderLayers layers)
        {
            var target = api.CreateRenderTarget(new RenderTargetOptions { Type = type });
            target.SetSize(4, 2);
            target.SetMultiCanvases(layers);
            return target;
        }

        public static byte[] Bytes(IntPtr data, int count)
        {
            var bytes = new byte[count];
            Marshal.Copy(data, bytes, 0, count);
            return bytes;
        }

        public static float[] Floats(IntPtr data, int count)
        {
            var floats = new float[count];
            Marshal.Copy(data, floats, 0, count);
            return floats;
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

    /// <summary>A render target that is not the adapter's own.</summary>
    public class ForeignTarget : DispatchProxy
    {
        public static IRenderTarget Create() => Create<IRenderTarget, ForeignTarget>();

        protected override object Invoke(MethodInfo targetMethod, object[] args) => throw new NotSupportedException();
    }
}
