// Stand-in for the engine module's renderer: one iteration takes a short fixed time and fills the
// target through the native part (native/target.c) with the backplate colour of the scene's camera.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Daldarix.Common.Base.Renderer;

namespace Engine
{
    /// <summary>
    /// Renders the committed scene of the given name into native render targets, one iteration per
    /// call, until the option progressive_rendering_max_samples is reached.
    /// </summary>
    public class Renderer : IDisposable
    {
        private const int IterationMilliseconds = 50;
        private const int DefaultMaxSamples = 100;

        [DllImport("Iray.Engine.dll", CharSet = CharSet.Ansi)]
        private static extern int Renderer_RenderIteration(string scene, IntPtr renderTarget);

        private readonly string scene;
        private readonly Dictionary<string, object> options = new Dictionary<string, object>();
        private readonly ManualResetEventSlim cancelled = new ManualResetEventSlim(false);
        private int iterations;

        /// <summary>Raised with a LogEventArgs for the engine's messages.</summary>
        public event EventHandler<EventArgs> Event;

        public Renderer(string scene, string rendererType, bool batching)
        {
            this.scene = scene;
        }

        /// <summary>
        /// Renders one iteration: 1 when converged, 0 when not yet, -1 when cancelled, and a
        /// negative error code when the scene is not committed.
        /// </summary>
        public int Render(IntPtr renderTarget, bool invalidate)
        {
            if (invalidate)
                iterations = 0;
            if (cancelled.Wait(IterationMilliseconds))
            {
                cancelled.Reset();
                return -1;
            }
            int result = Renderer_RenderIteration(scene, renderTarget);
            if (result < 0)
            {
                Event?.Invoke(this, new LogEventArgs(MessageLevel.Error, $"Scene \"{scene}\" is not in the database"));
                return result;
            }
            iterations++;
            int maxSamples = options.TryGetValue("progressive_rendering_max_samples", out var value) ? Convert.ToInt32(value) : DefaultMaxSamples;
            return iterations >= maxSamples ? 1 : 0;
        }

        /// <summary>Iterations rendered since the last invalidation.</summary>
        public int Iterations() => iterations;

        /// <summary>Makes the running, or else the next, iteration return -1.</summary>
        public void Cancel(bool quickStop) => cancelled.Set();

        public void SetOption(string name, object value) => options[name] = value;

        public void Dispose() => cancelled.Set();
    }
}
