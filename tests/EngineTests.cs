/*
 * Tests of the adapter's engine-wide calls. Each test starts an engine with Engine.Start and a
 * configuration, drives one area, and checks return values or what reached the engine, which is
 * read back through its exported database. The areas are renderer lifetime, search paths, device
 * switches, tile splitting and the engine objects it keeps. Tests that read state after disposal
 * call Dispose themselves instead of using a using block.
 */
using System;
using Daldarix.Common.Base.Types;
using Daldarix.Common.Interfaces.Raytrace.Data;
using Xunit;

namespace Daldarix.Raytrace.Iray.Adapter.Tests
{
    /// <summary>Start-up and shut-down, search paths, devices, tiles, cluster manager and importer.</summary>
    public class EngineTests
    {
        [Fact]
        public void ConfiguresAndDisposesRenderersOnShutdown()
        {
            var api = Engine.Start(new Configuration { CpuLoad = 0.75f, CpuEnabled = true });
            Assert.Equal(0.75f, api.GetCpuLoad());
            // No scene is committed here; the renderer only has to exist so that disposing the api
            // can be seen to dispose it.
            var renderer = api.CreateRenderer("scene", "iray", false);
            bool disposed = false;
            renderer.Disposing += (sender, e) => disposed = true;

            // The api is disposed, not the renderer, yet the renderer's Disposing event must fire.
            api.Dispose();

            Assert.True(disposed);
        }

        [Fact]
        public void ShaderPathsAreRegisteredByBranch()
        {
            // The engine is process-wide, so a fresh id keeps this run's paths apart in the
            // export.
            string id = Guid.NewGuid().ToString("N");
            string root = $"/srv/{id}";
            string export;
            using (var api = Engine.Start())
            {
                // The part up to the last shaders folder under Assets\Materials is registered, and
                // the rest without its extension is returned:
                // D:\id\shaders\Assets\Materials\shaders plus wood\oak.mdl gives "/wood/oak".
                Assert.Equal("/wood/oak", api.AddShaderPath($@"D:\{id}\shaders\Assets\Materials\shaders\wood\oak.mdl"));
                Assert.Equal("/metal/steel", api.AddShaderPath($@"D:\{id}\shaders\Assets\Materials\shaders\metal\steel.mdl"));
                // With no such branch, the file's own folder is registered and only its name is
                // returned, so root/wood gives "/oak".
                Assert.Equal("/oak", api.AddShaderPath($"{root}/wood/oak.mdl"));
                // The part up to Assets\Materials is registered with its separators as written.
                Assert.Equal("/pine", api.AddShaderPath($@"{root}\Assets\Materials/pine.mdl"));
                api.AddResourcePath($"{root}/textures");
                api.LoadShaders();
                export = Engine.Export(api);
            }

            // The backslash pairs are C# escapes for single backslashes. Shader paths appear in
            // first-registration order, followed by the resource path.
            Assert.Contains($"shader_path \"D:\\{id}\\shaders\\Assets\\Materials\\shaders\"\nshader_path \"{root}/wood\"\nshader_path \"{root}\\Assets\\Materials\"\nresource_path \"{root}/textures\"\n", export);
            // Splitting on the key and subtracting one counts its occurrences. Three means the
            // root shared by oak and steel was registered once.
            Assert.Equal(3, export.Split("shader_path").Length - 1);
        }

        [Fact]
        public void DevicesAreQueriedAndSwitchedPerRenderer()
        {
            var configuration = new Configuration
            {
                CpuEnabled = true,
                GpuDevices = new() { new ConfigGpuDevice { GpuId = 0, Enabled = true } },
            };
            using var api = Engine.Start(configuration);

            Assert.Equal(Environment.ProcessorCount, api.GetCpuProcessourCount());
            Assert.True(api.GetPhysicalMemory() > 0);
            // GPU 0 is enabled in the configuration, but the machine reports no GPUs.
            Assert.Equal(0, api.GetNumberOfGpus());
            Assert.Equal(0u, api.GetHighestGpuId());
            api.GetGpuName(0, out string name);
            Assert.Equal("", name);
            // The five queries are summed, so the check holds when each of them returns zero.
            Assert.Equal(0, api.GetGpuProcessourCount(0) + api.GetGpuMemorySize(0) + api.GetGpuCudaDeviceId(0)
                + api.GetGpuCudaComputeCapabilityMajor(0) + api.GetGpuCudaComputeCapabilityMinor(0));

            api.SetCpuLoad(0.5f);
            // Device switches are kept per key: "a" changes, while "b" keeps the configured state.
            api.EnableCpu("a", false);
            api.EnableGpu(1, "a", true);
            Assert.Equal(0.5f, api.GetCpuLoad());
            Assert.False(api.IsCpuEnabled("a"));
            Assert.True(api.IsCpuEnabled("b"));
            // GPU 1 was never configured: enabling it for "a" leaves it off for "b", while the
            // configured GPU 0 is on for "b".
            Assert.True(api.IsGpuEnabled(1, "a"));
            Assert.False(api.IsGpuEnabled(1, "b"));
            Assert.True(api.IsGpuEnabled(0, "b"));

            Assert.True(api.CanChangeRenderDevice());
            // After this call the CPU is on and both GPUs are off, for the keys that are checked.
            api.ChangeRenderDevice(false, true);
            Assert.True(api.IsCpuEnabled("a"));
            Assert.False(api.IsGpuEnabled(1, "a"));
            Assert.False(api.IsGpuEnabled(0, "b"));
        }

        [Fact]
        public void TileSplitterGivesOneInclusiveTile()
        {
            using var api = Engine.Start();

            // One tile covers the whole resolution with an inclusive top-right corner: 1920 - 1 =
            // 1919 and 1080 - 1 = 1079.
            var tiles = api.CreateTileSplitter().SplitTiles(default, new Int2(1920, 1080));

            var tile = Assert.Single(tiles);
            Assert.Equal((0, 0, 1919, 1079), (tile.bl.X, tile.bl.Y, tile.tr.X, tile.tr.Y));
        }

        [Fact]
        public void ClusterManagerAndMdlImporterAreMadeOnceAndReleased()
        {
            var api = Engine.Start();
            var clusterManager = api.ClusterManager;
            var mdlImporter = api.MdlImporter;
            // Reading either property again must return the same object.
            Assert.Same(clusterManager, api.ClusterManager);
            Assert.Same(mdlImporter, api.MdlImporter);

            api.Dispose();

            // The engine module's classes expose IsDisposed, which their Dispose sets.
            Assert.True(((global::Api.ClusterManager)clusterManager).IsDisposed);
            Assert.True(((global::Api.MdlImporter)mdlImporter).IsDisposed);
        }
    }
}
