/*
 * Wraps a native render target buffer, created in the constructor, that stores a copy of an Iray
 * render target's canvases for later reads. Its queries forward to native calls on Handle, and
 * pixel format names go through IrayRenderTarget's table. Locks on the buffer and the target keep
 * a copy from overlapping the disposal of either side.
 */
using System;
using Daldarix.Common.Interfaces.Raytrace;

namespace Daldarix.Raytrace.Iray.Adapter
{
    public class IrayRenderTargetBuffer : IRenderTargetBuffer
    {
        public int Width { get { return NativeMethods.RenderTargetBuffer_GetWidth(Handle); } }
        public int Height { get { return NativeMethods.RenderTargetBuffer_GetHeight(Handle); } }
        public int CanvasCount { get { return NativeMethods.RenderTargetBuffer_GetCanvasCount(Handle); } }

        public int GetLayerCount(int canvasIndex)
        {
            return NativeMethods.RenderTargetBuffer_GetLayerCount(Handle, canvasIndex);
        }

        public int GetComponentsPerPixel(int canvasIndex)
        {
            return NativeMethods.RenderTargetBuffer_GetComponentsPerPixel(Handle, canvasIndex);
        }

        public int GetBytesPerComponent(int canvasIndex)
        {
            return NativeMethods.RenderTargetBuffer_GetBytesPerComponent(Handle, canvasIndex);
        }

        public PixelFormats GetPixelFormat(int canvasIndex)
        {
            NativeMethods.RenderTargetBuffer_GetPixelFormat(Handle, canvasIndex, out IntPtr pixelFormatPtr);
            string pixelFormat = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pixelFormatPtr);
            return IrayRenderTarget.StringToPixelFormat(pixelFormat);
        }

        public bool IsHdr { get { return NativeMethods.RenderTargetBuffer_IsHdr(Handle); } }

        public IntPtr GetData(int canvasIndex, int layerIndex)
        {
            return NativeMethods.RenderTargetBuffer_GetData(Handle, canvasIndex, layerIndex);
        }

        public void StoreFromRenderTarget(IRenderTarget iTarget)
        {
            // Locks the buffer and then the target, the same objects their Dispose methods lock,
            // so neither side is destroyed during the copy.
            lock(this)
            lock (iTarget)
            {
                // If the target comes from another implementation, or either handle has been
                // zeroed by disposal, the call does nothing.
                if (iTarget is IrayRenderTarget target && Handle != IntPtr.Zero && target.Handle != IntPtr.Zero)
                {
                    NativeMethods.RenderTargetBuffer_StoreFromRenderTarget(Handle, target.Handle);
                }
            }
        }

        public IntPtr Handle { get; private set; }

        private bool _disposed;

        public IrayRenderTargetBuffer()
        {
            // Each instance owns one native buffer, which is released once, either by Dispose or
            // by the finalizer.
            Handle = NativeMethods.RenderTargetBuffer_Constructor();
        }

        ~IrayRenderTargetBuffer()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs from the finalizer as well, so the native destructor is called no matter what
        /// disposing is; the _disposed flag limits it to a single call. It takes the lock on this
        /// buffer, as StoreFromRenderTarget does, so a running copy finishes first.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            lock (this)
            {
                if (_disposed)
                {
                    return;
                }
                NativeMethods.RenderTargetBuffer_Destructor(Handle);
                Handle = IntPtr.Zero;
                _disposed = true;
            }
        }
    }
}
