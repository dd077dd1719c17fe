/*
 * Wraps a native render target handle, so every size, format, canvas, descaling, stereo and toon
 * property becomes a native call on each access, with nothing cached. Two static tables translate
 * between native names and the PixelFormats and RenderLayers enums, and the render target buffer
 * reuses these conversion helpers. Subclasses pick the native constructor and pass its handle in.
 * Dispose first lets native code dispose the target, then destroys the handle and sets it to zero.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Daldarix.Common.Base.Diagnostics;
using Daldarix.Common.Base.Types;
using Daldarix.Common.Interfaces.Framework;
using Daldarix.Common.Interfaces.Raytrace;

namespace Daldarix.Raytrace.Iray.Adapter
{
    public abstract class IrayRenderTarget : IRenderTarget
    {
        private static readonly ILog log = LogManager.GetLogger();

        /// <summary>
        /// Keys are the format names that native code reports for a canvas; StringToPixelFormat
        /// falls back to Rgba for any name not listed here.
        /// </summary>
        private static Dictionary<string, PixelFormats> _pixelFormats = new Dictionary<string, PixelFormats>()
        {
            { "Rgb", PixelFormats.Rgb },
            { "Rgba", PixelFormats.Rgba },
            { "Rgb_fp", PixelFormats.Rgbfp },
            { "Color", PixelFormats.Color },
            { "Float32", PixelFormats.Float32 },
            { "Depth_Float32", PixelFormats.DepthFloat32 },
            { "Float32<3>", PixelFormats.Float32Vector3 },
        };

         /// <summary>
         /// Canvas names as native code uses them. The keys are tested as bit flags in
         /// RenderLayersToArrayList, and TOONHIDDEN and NONE have no entry.
         /// </summary>
         private static Dictionary<RenderLayers, string> _renderLayers = new Dictionary<RenderLayers, string>()
        {
            { RenderLayers.BEAUTY, "Beauty" },
            { RenderLayers.ALPHA, "Alpha" },
            { RenderLayers.DEPTH, "Depth" },
            { RenderLayers.NORMAL, "Normal" },
            { RenderLayers.UV, "UVWs[0]" },
            { RenderLayers.OBJECTID, "Object ID" },
            { RenderLayers.DIFFUSE, "Diffuse" },
            { RenderLayers.SPECULAR, "Specular" },
            { RenderLayers.GLOSSY, "Glossy" },
            { RenderLayers.EMISSION, "Emission" },
            { RenderLayers.SHADOW, "Shadow" },
            { RenderLayers.AO, "Ambient Occlusion" },
            { RenderLayers.ALBEDO, "Albedo" },
        };

        /// <summary>
        /// Each read is a native call on Handle, so the value reflects the native target at that
        /// moment.
        /// </summary>
        public int Width { get { return NativeMethods.RenderTarget_GetWidth(Handle); } }
        public int Height { get { return NativeMethods.RenderTarget_GetHeight(Handle); } }
        public int CanvasCount { get { return NativeMethods.RenderTarget_GetCanvasCount(Handle); } }

        public int GetLayerCount(int canvasIndex)
        {
            return NativeMethods.RenderTarget_GetLayerCount(Handle, canvasIndex);
        }

        public int GetComponentsPerPixel(int canvasIndex)
        {
            return NativeMethods.RenderTarget_GetComponentsPerPixel(Handle, canvasIndex);
        }

        public int GetBytesPerComponent(int canvasIndex)
        {
            return NativeMethods.RenderTarget_GetBytesPerComponent(Handle, canvasIndex);
        }

        public PixelFormats GetPixelFormat(int canvasIndex)
        {
            // Native code returns the format name as an ANSI pointer, which is copied to a string
            // and mapped through the table.
            NativeMethods.RenderTarget_GetPixelFormat(Handle, canvasIndex, out IntPtr pixelFormatPtr);
            string pixelFormat = Marshal.PtrToStringAnsi(pixelFormatPtr);
            return StringToPixelFormat(pixelFormat);
        }

        public bool IsHdr { get { return NativeMethods.RenderTarget_IsHdr(Handle); } }

        public IntPtr GetData(int canvasIndex, int layerIndex)
        {
            return NativeMethods.RenderTarget_GetData(Handle, canvasIndex, layerIndex);
        }

        /// <summary>
        /// The getter maps the native canvas name back to the enum, so names starting with Toon_
        /// read as TOONHIDDEN and unknown names read as NONE. The setter sends an empty string for
        /// a layer that has no table entry.
        /// </summary>
        public RenderLayers ActiveCanvas {
            get
            {
                NativeMethods.RenderTarget_GetActiveCanvas(Handle, out IntPtr ptrRenderLayer);
                string renderLayer = Marshal.PtrToStringAnsi(ptrRenderLayer);
                return StringToRenderLayer(renderLayer);
            }
            set
            {
                NativeMethods.RenderTarget_SetActiveCanvas(Handle, RenderLayerToString(value));
            }
        }

        public int ActiveCanvasIndex
        {
            get { return NativeMethods.RenderTarget_GetActiveCanvasIndex(Handle); }
            set { NativeMethods.RenderTarget_SetActiveCanvasIndex(Handle, value); }
        }

        public RenderLayers Canvas(int canvasIndex)
        {
            // Reads the name of one canvas by index and converts it the same way ActiveCanvas
            // does.
            NativeMethods.RenderTarget_GetCanvasName(Handle, canvasIndex, out IntPtr ptrRenderLayer);
            string renderLayer = Marshal.PtrToStringAnsi(ptrRenderLayer);
            return StringToRenderLayer(renderLayer);
        }

        public void SetSingleCanvas(RenderLayers renderLayer)
        {
            NativeMethods.RenderTarget_SetSingleCanvas(Handle, RenderLayerToString(renderLayer));
        }

        /// <summary>
        /// Each call allocates unmanaged memory for the name strings and for the pointer array, and
        /// frees both once the native side has taken the names.
        /// </summary>
        public void SetMultiCanvases(RenderLayers renderLayers)
        {
            // Builds an ANSI copy of each selected layer name plus an unmanaged array of pointers
            // to them; for example, BEAUTY|DEPTH gives Count 2.
            var canvasNames = RenderLayersToArrayOfStringStruct(renderLayers);
            NativeMethods.RenderTarget_SetMultiCanvases(Handle, canvasNames);
            // Each element pointer is read back from the unmanaged array and freed before the
            // array itself is freed.
            for (int i = 0; i < canvasNames.Count; i++)
                Marshal.FreeHGlobal(Marshal.ReadIntPtr(canvasNames.Strings, i * IntPtr.Size));
            Marshal.FreeHGlobal(canvasNames.Strings);
        }

        public int Descaling
        {
            get
            {
                return NativeMethods.RenderTarget_GetDescaling(Handle);
            }
            set
            {
                NativeMethods.RenderTarget_SetDescaling(Handle, value);
            }
        }

        public bool Stereo
        {
            get
            {
                return NativeMethods.RenderTarget_GetStereo(Handle);
            }
            set
            {
                NativeMethods.RenderTarget_SetStereo(Handle, value);
            }
        }

        public int DescaledWidth
        {
            get
            {
                return NativeMethods.RenderTarget_GetDescaledWidth(Handle);
            }
        }

        public int DescaledHeight
        {
            get
            {
                return NativeMethods.RenderTarget_GetDescaledHeight(Handle);
            }
        }

        public void SetSize(int width, int height)
        {
            NativeMethods.RenderTarget_SetSize(Handle, width, height);
        }

        public bool ToonEnabled 
        {
            get
            {
                return NativeMethods.RenderTarget_GetToonEnabled(Handle);
            }
            set
            {
                NativeMethods.RenderTarget_SetToonEnabled(Handle, value);
            }
        }

        public RenderLayers ToonBaseCanvas
        {
            get
            {
                NativeMethods.RenderTarget_GetToonBaseCanvas(Handle, out IntPtr ptrRenderLayer);
                string renderLayer = Marshal.PtrToStringAnsi(ptrRenderLayer);
                return StringToRenderLayer(renderLayer);
            }
            set
            {
                NativeMethods.RenderTarget_SetToonBaseCanvas(Handle, RenderLayerToString(value));
            }
        }

        public Color3F ToonEdgeColor
        {
            get
            {
                // Native code returns three separate floats, while the setter packs R, G and B
                // into one Float3.
                NativeMethods.RenderTarget_GetToonEdgeColor(Handle, out float r, out float g, out float b);
                return new Color3F(r, g, b);
            }
            set 
            {
                NativeMethods.RenderTarget_SetToonEdgeColor(Handle, new Float3(value.R, value.G, value.B));
            }
        }

        public float ToonDetailLevel 
        {
            get
            {
                return NativeMethods.RenderTarget_GetToonDetailLevel(Handle);
            }
            set
            {
                NativeMethods.RenderTarget_SetToonDetailLevel(Handle, value);
            }
        }

        public void UpdateToon(
            bool enabled,
            RenderLayers baseCanvas,
            Color3F edgeColor,
            float detailLevel)
        {
            // Sends all four toon settings in a single native call instead of going through the
            // four separate properties.
            NativeMethods.RenderTarget_UpdateToon(Handle, enabled, RenderLayerToString(baseCanvas), new Float3(edgeColor.R, edgeColor.G, edgeColor.B), detailLevel);
        }

        public void DisposeTarget()
        {
            NativeMethods.RenderTarget_DisposeTarget(Handle);
        }

        /// <summary>
        /// Becomes zero once Dispose(bool) has destroyed the native target; Dispose checks it
        /// before calling DisposeTarget.
        /// </summary>
        public IntPtr Handle { get; private set; }

        private bool disposed;

        /// <summary>
        /// The handle comes from a subclass's native constructor. There is no finalizer, so the
        /// native target is released only through Dispose.
        /// </summary>
        protected IrayRenderTarget(IntPtr handle)
        {
            Handle = handle;
        }

        /// <summary>
        /// The native target is disposed before the handle is destroyed, and only while the handle
        /// is not yet zero. The lock on this target waits for a render or a buffer copy that uses it.
        /// </summary>
        public void Dispose()
        {
            lock (this)
            {
                if (Handle != IntPtr.Zero)
                    DisposeTarget();
                Dispose(true);
            }
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            using (log.Scope())
            {

                // The flag and the zero check together keep RenderTarget_Destructor to one call
                // and stop a zero handle from being passed to it.
                if (!disposed)
                {
                    if (Handle != IntPtr.Zero)
                    {
                        NativeMethods.RenderTarget_Destructor(Handle);
                        Handle = IntPtr.Zero;
                    }

                disposed = true;
                }
            }
        }

        public static PixelFormats StringToPixelFormat(string pixelFormat)
        {
            // Null, empty and unlisted names all map to Rgba.
            if (!String.IsNullOrEmpty(pixelFormat) && _pixelFormats.TryGetValue(pixelFormat, out PixelFormats format))
            {
                return format;
            }
            return PixelFormats.Rgba;
        }

        public static string RenderLayerToString(RenderLayers renderLayer)
        {
            // Layers without an entry, such as TOONHIDDEN or a combined flag value, become an
            // empty string.
            if (!_renderLayers.TryGetValue(renderLayer, out string renderLayerString))
            {
                return string.Empty;
            }
            return renderLayerString;
        }

        public static RenderLayers StringToRenderLayer(string renderLayer)
        {
            // Searches the table by value; a name that matches no entry maps to TOONHIDDEN if it
            // starts with Toon_, and to NONE otherwise.
            foreach(var item in _renderLayers)
            {
                if (item.Value == renderLayer)
                {
                    return item.Key;
                }
            }
            if (renderLayer.StartsWith("Toon_"))
            {
                return RenderLayers.TOONHIDDEN;
            }
            return RenderLayers.NONE;
        }

        public static List<string> RenderLayersToArrayList(RenderLayers renderLayers)
        {
            List<string> renderLayersList = new List<string>();
            foreach (var item in _renderLayers)
            {
                // A layer is included when its key shares any bit with the mask, so ALBEDO|AO
                // yields the names Albedo and Ambient Occlusion.
                if ((item.Key & renderLayers) != 0)
                {
                    renderLayersList.Add(item.Value);
                }
            }
            return renderLayersList;
        }

        public static NativeMethods.ArrayOfStringsStruct RenderLayersToArrayOfStringStruct(RenderLayers renderLayers)
        {
            List <string> renderLayersList = RenderLayersToArrayList(renderLayers);
            IntPtr[] renderLayersPtrArray = new IntPtr[renderLayersList.Count];
            int i = 0;
            foreach(var item in renderLayersList)
            {
                // Each name is copied into unmanaged ANSI memory that the caller must free, as
                // SetMultiCanvases does.
                renderLayersPtrArray[i++] = Marshal.StringToHGlobalAnsi(item);
            }
            NativeMethods.ArrayOfStringsStruct renderLayersStruct = new NativeMethods.ArrayOfStringsStruct()
            {
                Count = renderLayersList.Count,
                Strings = Marshal.AllocHGlobal(IntPtr.Size * renderLayersList.Count)
            };
            // Copies the string pointers into the unmanaged array that native code reads through
            // Strings.
            Marshal.Copy(renderLayersPtrArray, 0, renderLayersStruct.Strings, renderLayersList.Count);
            return renderLayersStruct;
        }
    }
}
