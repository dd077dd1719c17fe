/*
 * Render target backed by the handle from the native HDR constructor.
 */
namespace Daldarix.Raytrace.Iray.Adapter
{
    internal class IrayRenderTargetHdr : IrayRenderTarget
    {
        public IrayRenderTargetHdr() : base(NativeMethods.RenderTargetHDR_Constructor())
        {
        }
    }
}
