// Stand-in for the host application's renderer contract (Daldarix.Common.Interfaces.Raytrace and
// its neighbours): the types and members that the adapter, the example and the tests use.
using System;
using System.Collections.Generic;
using Daldarix.Common.Base.Exceptions;
using Daldarix.Common.Base.Types;
using Daldarix.Common.Interfaces.Raytrace.Data;
using Daldarix.Common.Interfaces.System;

namespace Daldarix.Common.Interfaces.System
{
    /// <summary>How the host wants an image split into tiles.</summary>
    public enum TilingStrategy
    {
    }
}

namespace Daldarix.Common.Interfaces.Iray
{
    /// <summary>The engine's cluster manager.</summary>
    public interface IClusterManager
    {
    }

    /// <summary>The engine's MDL importer.</summary>
    public interface IMdlImporter
    {
    }

    /// <summary>Status codes of the GPU information library.</summary>
    public enum NvAPI_Status
    {
    }
}

namespace Daldarix.Common.Asset
{
    /// <summary>The host's asset handling.</summary>
    public static class Asset
    {
        /// <summary>Loading and saving of MDL modules.</summary>
        public static class MdlModuleLoadSave
        {
            /// <summary>The shader search roots registered so far.</summary>
            public static List<string> ShaderPathList { get; } = new List<string>();
        }
    }
}

namespace Daldarix.Common.Interfaces.Raytrace
{
    /// <summary>Render layers (canvases) that a render target can hold.</summary>
    [Flags]
    public enum RenderLayers
    {
        NONE = 0,
        BEAUTY = 1 << 0,
        ALPHA = 1 << 1,
        DEPTH = 1 << 2,
        NORMAL = 1 << 3,
        UV = 1 << 4,
        OBJECTID = 1 << 5,
        DIFFUSE = 1 << 6,
        SPECULAR = 1 << 7,
        GLOSSY = 1 << 8,
        EMISSION = 1 << 9,
        SHADOW = 1 << 10,
        AO = 1 << 11,
        ALBEDO = 1 << 12,
        TOONHIDDEN = 1 << 13,
    }

    /// <summary>Pixel formats of a canvas.</summary>
    public enum PixelFormats
    {
        Rgb,
        Rgba,
        Rgbfp,
        Color,
        Float32,
        DepthFloat32,
        Float32Vector3,
    }

    /// <summary>Dynamic range of a render target.</summary>
    public enum RenderTargetType
    {
        LDR,
        HDR,
    }

    /// <summary>What the host asks of a new render target.</summary>
    public class RenderTargetOptions
    {
        public RenderTargetType Type { get; set; }
    }

    /// <summary>State of a renderer.</summary>
    public enum RendererStatus
    {
        Idle,
        Rendering,
        Canceled,
        Error,
    }

    /// <summary>Outcome of one render call.</summary>
    public enum RenderResult
    {
        Success,
        Converged,
        Cancelled,
        Error,
    }

    /// <summary>A frame finished in the background, or the error that stopped it.</summary>
    public class FrameReadyEventArgs : EventArgs
    {
        public FrameReadyEventArgs(RenderResult result)
        {
            Result = result;
        }

        public FrameReadyEventArgs(RendererException error)
        {
            Result = RenderResult.Error;
            Error = error;
        }

        public RenderResult Result { get; }
        public RendererException Error { get; }
    }

    /// <summary>A part of the image, from its bottom-left to its top-right corner.</summary>
    public class Tile
    {
        public Int2 bl;
        public Int2 tr;
    }

    /// <summary>Descriptive details of a renderer back-end.</summary>
    public class RendererApiDetails
    {
    }

    /// <summary>Splits an image into tiles.</summary>
    public interface ITileSplitter
    {
        List<Tile> SplitTiles(TilingStrategy strategy, Int2 resolution);
    }

    /// <summary>The renderer back-end as the host uses it.</summary>
    public interface IRendererApi
    {
        void Configure(Configuration configuration);
        void Initialize();
        void Start(bool blocking);
        ITransactionApi CreateTransaction(string contextId = null);
        IRenderTarget CreateRenderTarget(RenderTargetOptions options, string contextId = null);
        IRenderer CreateRenderer(string scene, string rendererType, bool batching, string contextId = null);
    }

    /// <summary>A renderer of one scene.</summary>
    public interface IRenderer : IDisposable
    {
        event EventHandler<EventArgs> Disposing;
        event EventHandler<FrameReadyEventArgs> FrameReady;
        event EventHandler<EventArgs> RenderEvent;
        RendererStatus Status { get; }
        bool IsRendering { get; }
        IRenderTarget GetRenderTarget { get; }
        int Iterations { get; }
        RendererException LastError { get; }
        void Cancel(bool quickStop);
        bool BeginRender(IRenderTarget iTarget, bool invalidate);
        RenderResult Render(IRenderTarget iTarget, bool invalidate);
        RenderResult Render(IRenderTarget target, bool invalidate, int iterations);
    }

    /// <summary>An image with one or more canvases that a renderer writes into.</summary>
    public interface IRenderTarget : IDisposable
    {
        int Width { get; }
        int Height { get; }
        int CanvasCount { get; }
        int GetLayerCount(int canvasIndex);
        int GetComponentsPerPixel(int canvasIndex);
        int GetBytesPerComponent(int canvasIndex);
        PixelFormats GetPixelFormat(int canvasIndex);
        bool IsHdr { get; }
        IntPtr GetData(int canvasIndex, int layerIndex);
        RenderLayers ActiveCanvas { get; set; }
        int ActiveCanvasIndex { get; set; }
        RenderLayers Canvas(int canvasIndex);
        void SetSingleCanvas(RenderLayers renderLayer);
        void SetMultiCanvases(RenderLayers renderLayers);
        int Descaling { get; set; }
        bool Stereo { get; set; }
        int DescaledWidth { get; }
        int DescaledHeight { get; }
        void SetSize(int width, int height);
        bool ToonEnabled { get; set; }
        RenderLayers ToonBaseCanvas { get; set; }
        Color3F ToonEdgeColor { get; set; }
        float ToonDetailLevel { get; set; }
        void UpdateToon(bool enabled, RenderLayers baseCanvas, Color3F edgeColor, float detailLevel);
    }

    /// <summary>A copy of a render target's canvases.</summary>
    public interface IRenderTargetBuffer : IDisposable
    {
        int Width { get; }
        int Height { get; }
        int CanvasCount { get; }
        int GetLayerCount(int canvasIndex);
        int GetComponentsPerPixel(int canvasIndex);
        int GetBytesPerComponent(int canvasIndex);
        PixelFormats GetPixelFormat(int canvasIndex);
        bool IsHdr { get; }
        IntPtr GetData(int canvasIndex, int layerIndex);
        void StoreFromRenderTarget(IRenderTarget iTarget);
    }

    /// <summary>One transaction on the engine's scene database.</summary>
    public interface ITransactionApi : IDisposable
    {
        void DeclareImage(string imageName, Image image);
        void DeclareTexture(string textureName, Texture texture);
        void DeclareCameraEnvironment(string cameraName, string environmentShader);
        void DeclareCamera(string cameraName, Camera camera);
        void Reshape(string cameraName, int width, int height);
        void UpdateToon(bool enabled, RenderLayers baseCanvas, Color3F edgeColor, float detailLevel);
        void UpdateToonBaseCanvas(RenderLayers baseCanvas);
        void UpdateToonEdgeColor(Color3F edgeColor);
        void UpdateToonDetailLevel(float detailLevel);
        void UpdateStereo(bool on);
        void ModifyCamera(string cameraName, Camera camera);
        void ModifyCameraWindow(string cameraName, Camera camera);
        void SetBackplateFunction(string cameraName, string backplateFn);
        void SetBackplateColor(string cameraName, float r, float g, float b, float a);
        void DeclareInstance(string instanceName, Instance instance);
        void ModifyInstance(string instanceName, Instance instance);
        void SetInstanceTransform(string instanceName, InstanceTransform instanceTransform);
        void CreateLightProfile(string lightProfileName, string lightShaderName, string profileFilepath);
        void DeclareOptions(string optionsName, Options options);
        void ModifyOptions(string optionsName, Options options);
        void DeclareDecal(string decalName, Decal decal);
        void ModifyDecal(string decalName, Decal decal);
        void DeclareProjector(string projectorName, string instanceName, string coordinateTransformShaderName);
        void SetCameraShutterTime(string optionsName, float minTime, float maxTime);
        void DeclareShader(string functionName, Function function);
        void ModifyShader(string functionName, Function function);
        void DeclareMaterial(string materialName, Material material);
        void ModifyMaterial(string materialName, Material material);
        void DeclareShaderGraph(string graphName, ShaderGraph shaderGraph);
        void ModifyShaderGraph(string graphName, ShaderGraph shaderGraph);
        void ProcessMDLDistiller(string materialInstanceName, int distillerTextureWidth, int distillerTextureHeight, ref MDLDistillerData mdlDistillerData);
        void ModifyTriangleMeshDisplacability(string meshName, bool displacable);
        void ModifyTriangleMeshApprox(string meshName, float maxEdgeLength);
        void LoadMesh(string meshName, string filename);
        void DeclareTriangleMesh(string meshName, TriangleMesh triangleMesh);
        void ModifyMeshUVs(string meshName, TriangleMesh mesh);
        void DeleteTriangleMesh(string meshName);
        void DeclareLight(string lightName, Light light);
        void ModifyLight(string lightName, Light light);
        void DeclareGroup(string groupName, Group group);
        void ModifyGroup(string groupName, Group group);
        void GroupInstanceInsert(string groupName, string instance);
        void GroupInstanceDelete(string groupName, string instance);
        void DeclareScene(string sceneName, Scene scene);
        void ModifyScene(string sceneName, Scene scene);
        void ModifyAttributes(string sceneName, AttributeSet attributes);
        void DeleteAttribute(string attributeSetName, string attribute);
        void CreateShaderConnection(string functionName, string targetFunction, string parameterLinked, string resultParameter);
        void RemoveShaderConnection(string targetFunction, string parameterLinked);
        void Delete(string objectName);
        void ExportToMI(string filename, string worldName, string cameraInstanceName, string optionsName);
        void Commit();
        void Cancel();
    }
}
