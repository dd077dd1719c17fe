/*
 * Managed front end of the native Iray renderer. It forwards configuration, shader and resource
 * paths, device queries and device toggles to NativeMethods. It also creates renderers,
 * transactions, render targets, buffers and tile splitters. Configure has to run before
 * CreateRenderer, which reads the stored configuration to apply its renderer options. Created
 * renderers are kept in a list that each one leaves when it raises Disposing, and the toon and
 * stereo updates reach their targets through that list after cancelling every render. Dispose
 * releases the renderers and the lazily created services, then shuts the native API down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Daldarix.Common.Asset;
using System.Linq;
using Daldarix.Common.Interfaces.Raytrace;
using Daldarix.Common.Interfaces.Iray;
using Daldarix.Common.Interfaces.Raytrace.Data;
using Daldarix.Common.Base.Diagnostics;
using Daldarix.Common.Interfaces.Framework;
using Daldarix.Common.Base.Types;
using System.Runtime.InteropServices;

namespace Daldarix.Raytrace.Iray.Adapter.Api
{
	public class IrayApi : IIrayApi
	{
		/// <summary>
		/// Guards Dispose(bool) so that renderer disposal, service disposal and Api_Shutdown run at
		/// most once after a completed pass.
		/// </summary>
		private bool disposed;
        /// <summary>
        /// Set only by Configure; CreateRenderer reads RendererOptions from it without a null
        /// check, so Configure must be called first.
        /// </summary>
        private Configuration configuration;

        /// <summary>
        /// Holds the renderers created here that have not raised Disposing; loops over it iterate a
        /// copy because a renderer may leave the list while the loop runs.
        /// </summary>
        private readonly List<IRenderer> renderers = new List<IRenderer>();
        
        public event EventHandler Touched;
        /// <summary>
        /// Both services are created on the first read of ClusterManager or MdlImporter, then
        /// disposed and cleared in Dispose.
        /// </summary>
        private IClusterManager _clusterManager;
		private IMdlImporter _mdlImporter;
		private readonly RendererLogger logger = new RendererLogger();
		/// <summary>
		/// Counts Touch calls for GetTouches; nothing in this class lowers or resets it.
		/// </summary>
		private int touches;

		/// <summary>
		/// On the finalizer path the renderers are skipped, but the services are still disposed and
		/// Api_Shutdown is still called.
		/// </summary>
		~IrayApi()
        {
            Dispose(false);
        }

		public void Touch()
		{
			touches++;
			// The event fires after the count has grown, with null event arguments, so handlers
			// calling GetTouches see the new value.
			Touched?.Invoke(this, null);
		}

		public int GetTouches()
		{
			return touches;
		}

		public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            using (Logger().Scope())
            {
                if (!disposed)
                {
                    if (disposing)
                    {
						// Iterates a copy because the Disposing handler attached in CreateRenderer
						// removes the renderer from this list while the loop is enumerating it.
						foreach (var renderer in renderers.ToList())
							renderer.Dispose();
                    }
                    // Runs whether or not disposing is true, so a finalized instance still
                    // releases the services and the native API.
                    using (Logger().Scope("Api_Shutdown"))
                    {
                        if (_clusterManager != null)
                        {
                            ((IDisposable)_clusterManager).Dispose();
                            _clusterManager = null;
                        }
                        if (_mdlImporter != null)
                        {
                            ((IDisposable)_mdlImporter).Dispose();
                            _mdlImporter = null;
                        }
                        NativeMethods.Api_Shutdown();
                    }
                    // Set only after Api_Shutdown returns, so if any step above throws, the flag
                    // stays false and a later Dispose runs the whole sequence again.
                    disposed = true;
                }
            }
        }

        public string Name => "iray";

        public RendererApiDetails Details { get; } = new();

        public void Configure(Configuration configuration)
        {
            this.configuration = configuration;
            // The configuration is stored for CreateRenderer and also passed to native code as a
            // struct.
            NativeMethods.Api_Configure(configuration.ToStruct());
        }

        public string AddShaderPath(string shaderSearchPath)
        {
            // Takes the first registered root that occurs anywhere in the path; a hit skips
            // registration and only builds the relative name.
            string foundPath = Asset.MdlModuleLoadSave.ShaderPathList.FirstOrDefault(shaderSearchPath.Contains);
            if (string.IsNullOrEmpty(foundPath))
            {
                // For paths under Assets\Materials, the root is cut at the last "shaders" segment,
                // and the returned name is built from the text after that same segment. Without
                // such a segment the path is registered by its directory, as any other path.
                if (shaderSearchPath.Contains(@"\Assets\Materials") && shaderSearchPath.Contains("shaders"))
                {
                    var splitSearchPath = shaderSearchPath.Split(new[] { "shaders" }, StringSplitOptions.None);
                    shaderSearchPath = shaderSearchPath.Substring(0, shaderSearchPath.LastIndexOf("shaders", StringComparison.Ordinal)) + "shaders";
                    Asset.MdlModuleLoadSave.ShaderPathList.Add(shaderSearchPath);
                    NativeMethods.Api_AddShaderPath(shaderSearchPath);
                    // Example: for D:\P\Assets\Materials\shaders\toon\edge.mdl, the root
                    // D:\P\Assets\Materials\shaders is registered, the last split piece
                    // \toon\edge.mdl loses its extension, and /toon/edge is returned.
                    return Path.ChangeExtension(splitSearchPath.Last(), null).Replace(shaderSearchPath, null).Replace(@"\", "/");
                }

                // Example: D:\x\y\m.mdl registers D:\x\y and returns /m.
                string directoryPath = Path.GetDirectoryName(shaderSearchPath);
                Asset.MdlModuleLoadSave.ShaderPathList.Add(directoryPath);
                NativeMethods.Api_AddShaderPath(directoryPath);
                return Path.ChangeExtension(shaderSearchPath, null).Replace(directoryPath, null).Replace(@"\", "/");
            }
            else
            {
                // Example: with root C:\lib already in the list, C:\lib\sub\mat.mdl returns
                // /sub/mat and registers nothing.
                return Path.ChangeExtension(shaderSearchPath, null).Replace(foundPath, "").Replace(@"\", "/");
            }
        }

        public void AddResourcePath(string resourceSearchPath)
        {
            NativeMethods.Api_AddResourcePath(resourceSearchPath);
        }

        public void LoadShaders()
        {
            NativeMethods.Api_LoadShaders();
        }

        public void Initialize()
        {
            using (Logger().Scope())
            {
                NativeMethods.Api_InitializeNeuray();

                // The arguments include the executable path and are matched by case-insensitive
                // prefix. -noleak is checked first, so it wins when both flags are present; with
                // neither flag the native leak setting is left unchanged.
                var arguments = Environment.GetCommandLineArgs();
                if (arguments.Any(s => s.ToLowerInvariant().StartsWith("-noleak")))
                {
                    NativeMethods.Api_SetAllowLeaks(false);
                    return;
                }

                if (arguments.Any(s => s.ToLowerInvariant().StartsWith("-leak")))
                {
                    NativeMethods.Api_SetAllowLeaks(true);
                    return;
                }
            }
        }

        public void Start(bool blocking)
        {
            NativeMethods.Api_Start(blocking);
        }

        public IRenderer CreateRenderer(string scene, string rendererType, bool batching, string contextId = null)
        {
            using (Logger().Scope())
            {
                var renderer = new IrayRenderer(scene, rendererType, batching, this);
                // Each configured option is applied to every new renderer before it is returned; a
                // null option set is skipped.
                if (configuration.RendererOptions != null)
                {
                    foreach (var option in configuration.RendererOptions)
                    {
                        renderer.SetOption(option.Key, option.Value);
                    }
                }

                renderers.Add(renderer);
                // Removing the renderer on Disposing keeps the list limited to live renderers for
                // the cancel, toon and stereo loops and for Dispose.
                renderer.Disposing += (a, b) =>
                {
                    renderers.Remove(renderer);
                };
                return renderer;
            }
        }

        /// <summary>
        /// Each call opens a new native transaction and wraps it together with a reference to this
        /// API.
        /// </summary>
        public ITransactionApi CreateTransaction(string contextId = null) => new IrayTransactionApi(NativeMethods.Api_CreateTransaction(), this);

        public ILog Logger() => LogManager.GetLogger();

        public RendererLogger RendererLogger => logger;

        public IRenderTarget CreateRenderTarget(RenderTargetOptions options, string contextId = null)
        {
            // Any type other than HDR, including values not listed, gets an LDR target.
            return options.Type switch
            {
                RenderTargetType.LDR => new IrayRenderTargetLdr(),
                RenderTargetType.HDR => new IrayRenderTargetHdr(),
                _ => new IrayRenderTargetLdr(),
            };
        }

        public IRenderTargetBuffer CreateRenderTargetBuffer(string contextId = null) => new IrayRenderTargetBuffer();

        public ITileSplitter CreateTileSplitter() => new IrayTileSplitter();

        /// <summary>
        /// Iterates over a copy of the list, so a renderer disposed during Cancel does not break
        /// the enumeration.
        /// </summary>
        public void CancelAllRenders(bool quickStop)
        {
            foreach (var renderer in renderers.ToList())
                renderer.Cancel(quickStop);
        }

        public bool CanChangeRenderDevice() => true;

        public void ChangeRenderDevice(bool enableGpu, bool enableCpu)
        {
            NativeMethods.Api_ChangeRenderDevice(enableGpu, enableCpu);
        }

        public IClusterManager ClusterManager
        {
            get
            {
                // The service is created on first read and cached. Because Dispose clears the
                // field, a read after Dispose would create a new one; MdlImporter below behaves
                // the same way.
                if(_clusterManager == null)
                    _clusterManager = global::Api.GetClusterManager();
                return _clusterManager;
            }
        }

        public IMdlImporter MdlImporter
        {
            get
            {
                if (_mdlImporter == null)
                    _mdlImporter = global::Api.GetMdlImporter();
                return _mdlImporter;
            }
        }

        public int GetPhysicalMemory() => NativeMethods.Api_GetPhysicalMemory();

        public int GetCpuProcessourCount() => NativeMethods.Api_GetCpuProcessourCount();

        public int GetNumberOfGpus() => NativeMethods.Api_GetNumberOfGpus();

        public void SetCpuLoad(float limit) => NativeMethods.Api_SetCpuLoad(limit);

        public float GetCpuLoad() => NativeMethods.Api_GetCpuLoad();

        public void EnableCpu (string renderer, bool enable) => NativeMethods.Api_EnableCpu(renderer, enable);

        public bool IsCpuEnabled(string renderer) => NativeMethods.Api_IsCpuEnabled(renderer);

        public uint GetHighestGpuId() => NativeMethods.Api_GetHighestGpuId();

        public void EnableGpu(uint index, string renderer, bool enable) => NativeMethods.Api_EnableGpu(index, renderer, enable);

        public bool IsGpuEnabled(uint index, string renderer) => NativeMethods.Api_IsGpuEnabled(index, renderer);

        public void GetGpuName(uint index, out string name) 
        {
            // The native side returns a pointer to an ANSI string, and it is copied into a managed
            // string here.
            NativeMethods.Api_GetGpuName(index, out IntPtr ptrName);
            name = Marshal.PtrToStringAnsi(ptrName);
        }

        public int GetGpuProcessourCount(uint index) => NativeMethods.Api_GetGpuProcessourCount(index);

        public long GetGpuMemorySize(uint index) => NativeMethods.Api_GetGpuMemorySize(index);

        public int GetGpuCudaDeviceId(uint index) => NativeMethods.Api_GetGpuCudaDeviceId(index);

        public int GetGpuCudaComputeCapabilityMajor(uint index) => NativeMethods.Api_GetGpuCudaComputeCapabilityMajor(index);

        public int GetGpuCudaComputeCapabilityMinor(uint index) => NativeMethods.Api_GetGpuCudaComputeCapabilityMinor(index);

        public void UpdateToon(
            bool enabled,
            RenderLayers baseCanvas,
            Color3F edgeColor,
            float detailLevel)
        {
            // Every render is stopped with quickStop before any target changes. Renderers without
            // a render target are skipped by the null-conditional call.
            CancelAllRenders(true);

            foreach (var renderer in renderers.ToList())
            {
                renderer.GetRenderTarget?.UpdateToon(enabled, baseCanvas, edgeColor, detailLevel);
            }
        }

        public void UpdateToonBaseCanvas(RenderLayers baseCanvas)
        {
            // Follows the same pattern as UpdateToon: stop all renders, then set one value on each
            // existing target.
            CancelAllRenders(true);

            foreach (var renderer in renderers.ToList())
            {
                var renderTarget = renderer.GetRenderTarget;
                if (renderTarget != null)
                {
                    renderTarget.ToonBaseCanvas = baseCanvas;
                }
            }
        }

        public void UpdateToonEdgeColor(Color3F edgeColor)
        {
            // Same cancel-then-set pattern, applied to the edge colour only.
            CancelAllRenders(true);

            foreach (var renderer in renderers.ToList())
            {
                var renderTarget = renderer.GetRenderTarget;
                if (renderTarget != null)
                {
                    renderTarget.ToonEdgeColor = edgeColor;
                }
            }
        }

        public void UpdateToonDetailLevel(float detailLevel)
        {
            // Same cancel-then-set pattern, applied to the detail level only.
            CancelAllRenders(true);

            foreach (var renderer in renderers.ToList())
            {
                var renderTarget = renderer.GetRenderTarget;
                if (renderTarget != null)
                {
                    renderTarget.ToonDetailLevel = detailLevel;
                }
            }
        }

        public void UpdateStereo(bool on)
        {
            // Same cancel-then-set pattern, applied to the stereo flag on each existing target.
            CancelAllRenders(true);

            foreach (var renderer in renderers.ToList())
            {
                var renderTarget = renderer.GetRenderTarget;
                if (renderTarget != null)
                {
                    renderTarget.Stereo = on;
                }
            }
        }
    }
}
