/*
 * Render target backed by the handle from the native LDR constructor.
 */
namespace Daldarix.Raytrace.Iray.Adapter
{
    internal class IrayRenderTargetLdr : IrayRenderTarget
    {
        public IrayRenderTargetLdr() : base(NativeMethods.RenderTargetLDR_Constructor())
        {
        }
    }
}
