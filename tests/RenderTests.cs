/*
 * Tests of rendering through the adapter against the scene built by Engine.StartWithScene. They
 * cover synchronous renders and convergence, errors, background renders with Cancel and Dispose,
 * canvas layouts, the name tables, buffers, and toon and stereo settings. Pixels are copied out of
 * native memory with Engine.Bytes or Engine.Floats and compared as raw values of a 4x2 image.
 * Background tests wait for FrameReady events on a BlockingCollection with a timeout, so a missing
 * frame fails the test instead of hanging it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Daldarix.Common.Base.Exceptions;
using Daldarix.Common.Base.Renderer;
using Daldarix.Common.Base.Types;
using Daldarix.Common.Interfaces.Raytrace;
using Xunit;

namespace Daldarix.Raytrace.Iray.Adapter.Tests
{
    /// <summary>Renderers, background renders, render targets, buffers, toon and stereo.</summary>
    public class RenderTests
    {
        /// <summary>
        /// The scene's backplate colour 0.2 0.4 0.6 1 in bytes: 0.2 × 255 = 51, 0.4 × 255 = 102,
        /// 0.6 × 255 = 153, 1 × 255 = 255.
        /// </summary>
        private static readonly byte[] Backplate = { 51, 102, 153, 255 };

        [Fact]
        public void RendersUntilConvergedWithTheBackplateColour()
        {
            using var api = Engine.StartWithScene(maxSamples: 3);
            using var target = Engine.Target(api, RenderTargetType.LDR, RenderLayers.BEAUTY);
            var renderer = api.CreateRenderer("scene", "iray", false);

            // A first render with invalidation runs one iteration, which is short of the 3 needed
            // to converge.
            Assert.Equal(RenderResult.Success, renderer.Render(target, true));
            Assert.Equal(1, renderer.Iterations);
            // Although 5 is passed, Iterations reads 3, so the call stops once the engine reports
            // convergence.
            Assert.Equal(RenderResult.Converged, renderer.Render(target, false, 5));
            Assert.Equal(3, renderer.Iterations);
            // 4 × 2 = 8 RGBA pixels make 32 bytes, and every pixel holds the backplate colour.
            Assert.Equal(Enumerable.Repeat(Backplate, 8).SelectMany(p => p), Engine.Bytes(target.GetData(0, 0), 32));

            using (var t = api.CreateTransaction())
            {
                t.SetBackplateColor("cam", 1, 0, 0, 1);
                t.Commit();
            }
            // The committed change restarts the count without invalidation: the next render shows
            // Iterations 1 and red pixels.
            Assert.Equal(RenderResult.Success, renderer.Render(target, false));
            Assert.Equal(1, renderer.Iterations);
            Assert.Equal(new byte[] { 255, 0, 0, 255 }, Engine.Bytes(target.GetData(0, 0), 4));
        }

        [Fact]
        public void ForeignTargetAndUndeclaredSceneGiveErrors()
        {
            using var api = Engine.StartWithScene();
            using var target = Engine.Target(api, RenderTargetType.LDR, RenderLayers.BEAUTY);
            // The engine returns SceneNotFound (-2) for this scene and raises one message, which
            // reaches RenderEvent as a LogEventArgs.
            var renderer = api.CreateRenderer("undeclared", "iray", false);
            var events = new List<EventArgs>();
            renderer.RenderEvent += (sender, e) => events.Add(e);

            Assert.Equal(RenderResult.Error, renderer.Render(target, true));
            Assert.Equal(RendererStatus.Error, renderer.Status);
            Assert.Equal(RenderErrorCode.SceneNotFound, renderer.LastError.ErrorCode);
            var message = Assert.IsType<LogEventArgs>(Assert.Single(events));
            Assert.Equal(MessageLevel.Error, message.Level);
            Assert.Contains("undeclared", message.Message);

            // ForeignTarget throws on every member. A fresh renderer and a renderer already in
            // error both return Error, and LastError carries the message.
            Assert.Equal(RenderResult.Error, api.CreateRenderer("scene", "iray", false).Render(ForeignTarget.Create(), true));
            Assert.Equal(RenderResult.Error, renderer.Render(ForeignTarget.Create(), true));
            Assert.Equal("Invalid RenderTarget", renderer.LastError.Message);
        }

        [Fact]
        public void RendersInTheBackgroundUntilCancelledOrDisposed()
        {
            // Each engine iteration waits 50 ms, and 1000 samples keep the render running until it
            // is stopped.
            using var api = Engine.StartWithScene(maxSamples: 1000);
            using var target = Engine.Target(api, RenderTargetType.LDR, RenderLayers.BEAUTY);
            var renderer = api.CreateRenderer("scene", "iray", false);
            var frames = new BlockingCollection<FrameReadyEventArgs>();
            renderer.FrameReady += (sender, e) => frames.Add(e);

            Assert.True(renderer.BeginRender(target, true));
            Assert.True(frames.TryTake(out var frame, 5000));
            Assert.Equal(RenderResult.Success, frame.Result);
            Assert.Same(target, renderer.GetRenderTarget);

            Assert.True(renderer.BeginRender(target, false));
            Assert.True(renderer.IsRendering);
            // A second BeginRender during a running render is refused with false.
            Assert.False(renderer.BeginRender(target, false));
            // The engine's -1 result is reported both as a Cancelled frame and as the Canceled
            // status.
            renderer.Cancel(true);
            Assert.True(frames.TryTake(out frame, 5000));
            Assert.Equal(RenderResult.Cancelled, frame.Result);
            Assert.Equal(RendererStatus.Canceled, renderer.Status);

            Assert.True(renderer.BeginRender(target, false));
            renderer.Dispose();
            // No frame arrives within 300 ms, so disposal stops the running render without
            // reporting it.
            Assert.False(frames.TryTake(out _, 300));

            // Disposed while the worker is inside the engine's render, which holds the target's
            // lock: Dispose waits for the worker to leave it.
            var second = api.CreateRenderer("scene", "iray", false);
            second.BeginRender(target, true);
            // When TryEnter fails, the worker holds the target's lock and spinning ends. When it
            // succeeds, Release gives the lock back and returns false, so spinning goes on.
            SpinWait.SpinUntil(() => !Monitor.TryEnter(target) || Release(target));
            second.Dispose();
            Assert.Equal(RendererStatus.Canceled, second.Status);
        }

        /// <summary>Releases a lock that the test took only to probe it; always false.</summary>
        private static bool Release(object target)
        {
            // SpinUntil runs the predicate on the test thread, the same thread that entered, so
            // the exit is valid.
            Monitor.Exit(target);
            return false;
        }

        [Fact]
        public void CancelAllRendersSurvivesARendererDisposedByItsWorker()
        {
            using var api = Engine.StartWithScene(maxSamples: 1000);
            using var target = Engine.Target(api, RenderTargetType.LDR, RenderLayers.BEAUTY);
            var renderer = api.CreateRenderer("scene", "iray", false);
            var disposed = new BlockingCollection<bool>();
            renderer.Disposing += (sender, e) => disposed.Add(true);
            // The renderer disposes itself from its own FrameReady handler while CancelAllRenders
            // may be cancelling it. Disposing must still fire within 5 s.
            renderer.FrameReady += (sender, e) => renderer.Dispose();

            renderer.BeginRender(target, true);
            api.CancelAllRenders(true);

            Assert.True(disposed.TryTake(out _, 5000));
        }

        [Fact]
        public void TargetCanvasesHaveTheirFormatsAndSizes()
        {
            using var api = Engine.StartWithScene();
            var layers = RenderLayers.BEAUTY | RenderLayers.DEPTH | RenderLayers.NORMAL | RenderLayers.ALPHA;
            using var ldr = Engine.Target(api, RenderTargetType.LDR, layers);
            using var hdr = Engine.Target(api, RenderTargetType.HDR, layers);
            // An unknown type gives a target that is neither LDR nor HDR and has no active canvas.
            using var other = api.CreateRenderTarget(new RenderTargetOptions { Type = (RenderTargetType)99 });

            Assert.Equal((false, true, false), (ldr.IsHdr, hdr.IsHdr, other.IsHdr));
            Assert.Equal(RenderLayers.NONE, other.ActiveCanvas);
            var canvases = new[] { RenderLayers.BEAUTY, RenderLayers.ALPHA, RenderLayers.DEPTH, RenderLayers.NORMAL };
            // Canvases come in the fixed order Beauty, Alpha, Depth, Normal, whatever the order of
            // the flags.
            Assert.Equal(canvases, Enumerable.Range(0, hdr.CanvasCount).Select(hdr.Canvas));
            // In LDR only beauty is bytes, 4 per pixel. Alpha, depth and normal use 4-byte floats
            // with 1, 1 and 3 components.
            Assert.Equal(new[] { (PixelFormats.Rgba, 4, 1), (PixelFormats.Float32, 1, 4), (PixelFormats.DepthFloat32, 1, 4), (PixelFormats.Float32Vector3, 3, 4) },
                Enumerable.Range(0, 4).Select(i => (ldr.GetPixelFormat(i), ldr.GetComponentsPerPixel(i), ldr.GetBytesPerComponent(i))));
            // HDR beauty has 4 float components, which is 16 bytes per pixel.
            Assert.Equal((PixelFormats.Color, 4, 4), (hdr.GetPixelFormat(0), hdr.GetComponentsPerPixel(0), hdr.GetBytesPerComponent(0)));

            hdr.ActiveCanvas = RenderLayers.DEPTH;
            // DEPTH is index 2 in that order, and index 3 maps back to NORMAL.
            Assert.Equal(2, hdr.ActiveCanvasIndex);
            hdr.ActiveCanvasIndex = 3;
            Assert.Equal(RenderLayers.NORMAL, hdr.ActiveCanvas);

            hdr.SetSize(8, 4);
            hdr.Descaling = 2;
            hdr.Stereo = true;
            // A descaling of 2 halves each side: 8 / 2 = 4 and 4 / 2 = 2, which matches the
            // camera's 4x2 resolution.
            Assert.Equal((8, 4, 2, 4, 2), (hdr.Width, hdr.Height, hdr.Descaling, hdr.DescaledWidth, hdr.DescaledHeight));
            // Stereo gives each canvas two layers.
            Assert.Equal(2, hdr.GetLayerCount(0));
            api.CreateRenderer("scene", "iray", false).Render(hdr, true);
            var colour = new[] { 0.2f, 0.4f, 0.6f, 1f };
            // 8 descaled pixels of 4 floats make the 32 values read here.
            Assert.Equal(Enumerable.Repeat(colour, 8).SelectMany(p => p), Engine.Floats(hdr.GetData(0, 1), 32));
            // These 8 floats were not written by the render and read as zero.
            Assert.Equal(new float[8], Engine.Floats(hdr.GetData(1, 0), 8));
        }

        [Fact]
        public void NameMappingsFollowTheirTables()
        {
            Assert.Equal(PixelFormats.Float32Vector3, IrayRenderTarget.StringToPixelFormat("Float32<3>"));
            // An unknown name and null both fall back to Rgba.
            Assert.Equal(PixelFormats.Rgba, IrayRenderTarget.StringToPixelFormat("unknown"));
            Assert.Equal(PixelFormats.Rgba, IrayRenderTarget.StringToPixelFormat(null));
            Assert.Equal(RenderLayers.UV, IrayRenderTarget.StringToRenderLayer("UVWs[0]"));
            Assert.Equal(RenderLayers.TOONHIDDEN, IrayRenderTarget.StringToRenderLayer("Toon_Edges"));
            Assert.Equal(RenderLayers.NONE, IrayRenderTarget.StringToRenderLayer("Other"));
            Assert.Equal("Ambient Occlusion", IrayRenderTarget.RenderLayerToString(RenderLayers.AO));
            // A combination of flags has no single name and maps to an empty string.
            Assert.Equal("", IrayRenderTarget.RenderLayerToString(RenderLayers.BEAUTY | RenderLayers.ALPHA));
            // The list follows the table's order, Beauty, Depth, Albedo, not the order in which
            // the flags were written.
            Assert.Equal(new[] { "Beauty", "Depth", "Albedo" }, IrayRenderTarget.RenderLayersToArrayList(RenderLayers.ALBEDO | RenderLayers.DEPTH | RenderLayers.BEAUTY));
            Assert.Empty(IrayRenderTarget.RenderLayersToArrayList(RenderLayers.NONE));
        }

        [Fact]
        public void BufferKeepsACopyOfTheRenderedTarget()
        {
            using var api = Engine.StartWithScene();
            var target = Engine.Target(api, RenderTargetType.LDR, RenderLayers.BEAUTY | RenderLayers.DEPTH);
            api.CreateRenderer("scene", "iray", false).Render(target, true);
            using var buffer = api.CreateRenderTargetBuffer();

            buffer.StoreFromRenderTarget(ForeignTarget.Create());
            // Storing from a foreign target leaves the buffer at 0x0 with no canvases instead of
            // throwing.
            Assert.Equal((0, 0, 0), (buffer.Width, buffer.Height, buffer.CanvasCount));
            buffer.StoreFromRenderTarget(target);
            // The target is disposed before the reads below, so the buffer must hold its own copy
            // of the pixels.
            target.Dispose();

            Assert.Equal((4, 2, 2, false, 1), (buffer.Width, buffer.Height, buffer.CanvasCount, buffer.IsHdr, buffer.GetLayerCount(0)));
            Assert.Equal((PixelFormats.Rgba, 4, 1), (buffer.GetPixelFormat(0), buffer.GetComponentsPerPixel(0), buffer.GetBytesPerComponent(0)));
            Assert.Equal(PixelFormats.DepthFloat32, buffer.GetPixelFormat(1));
            Assert.Equal(Enumerable.Repeat(Backplate, 8).SelectMany(p => p), Engine.Bytes(buffer.GetData(0, 0), 32));
        }

        [Fact]
        public void ToonAndStereoReachEveryLiveRenderersTarget()
        {
            using var api = Engine.StartWithScene(maxSamples: 1000);
            var targets = new[] { Engine.Target(api, RenderTargetType.LDR, RenderLayers.BEAUTY), Engine.Target(api, RenderTargetType.HDR, RenderLayers.BEAUTY) };
            var renderers = targets.Select(_ => api.CreateRenderer("scene", "iray", false)).ToList();
            // This third renderer never renders and has no target, and the toon update must pass
            // over it.
            api.CreateRenderer("scene", "iray", false);
            var frames = new BlockingCollection<FrameReadyEventArgs>();
            renderers.ForEach(r => r.FrameReady += (sender, e) => frames.Add(e));
            for (int i = 0; i < 2; i++)
            {
                // Each renderer renders once so that it is tied to its target.
                renderers[i].BeginRender(targets[i], true);
                Assert.True(frames.TryTake(out _, 5000));
            }
            // Renderer 0 is left rendering, and the toon update is expected to cancel it.
            renderers[0].BeginRender(targets[0], false);

            api.UpdateToon(true, RenderLayers.NORMAL, new Color3F(0.5f, 0.25f, 1), 0.75f);

            Assert.Equal(RendererStatus.Canceled, renderers[0].Status);
            foreach (var target in targets)
                Assert.Equal((true, RenderLayers.NORMAL, (0.5f, 0.25f, 1f), 0.75f, false),
                    (target.ToonEnabled, target.ToonBaseCanvas, (target.ToonEdgeColor.R, target.ToonEdgeColor.G, target.ToonEdgeColor.B), target.ToonDetailLevel, target.Stereo));

            using (var t = api.CreateTransaction())
            {
                t.UpdateToonBaseCanvas(RenderLayers.DEPTH);
                t.UpdateToonEdgeColor(new Color3F(0.5f, 0.5f, 0.5f));
                t.UpdateToonDetailLevel(0.25f);
                t.UpdateStereo(true);
                // The transaction is never committed, yet its updates reach the targets. The last
                // call switches toon off and repeats the values set just before it.
                t.UpdateToon(false, RenderLayers.DEPTH, new Color3F(0.5f, 0.5f, 0.5f), 0.25f);
            }

            foreach (var target in targets)
                Assert.Equal((false, RenderLayers.DEPTH, (0.5f, 0.5f, 0.5f), 0.25f, true, 2),
                    (target.ToonEnabled, target.ToonBaseCanvas, (target.ToonEdgeColor.R, target.ToonEdgeColor.G, target.ToonEdgeColor.B), target.ToonDetailLevel, target.Stereo, target.GetLayerCount(0)));
        }
    }
}
