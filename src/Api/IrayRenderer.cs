/*
 * Drives a native Engine.Renderer for one scene, either on the calling thread through Render or on
 * one worker thread that BeginRender wakes through an auto-reset event, with each finished pass
 * reported by FrameReady. BeginRender, the worker and Dispose share one AsyncData instance, which
 * holds the pending target, the invalidate flag, the status, the thread and the wait handle, and
 * they all lock on it. Before each pass Render compares the IrayApi touch count with the last
 * value seen and invalidates when it has changed. Errors from the native result code or from an
 * error-level renderer log event end up in LastError.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Daldarix.Common.Base.Diagnostics;
using Daldarix.Common.Base.Exceptions;
using Daldarix.Common.Base.Renderer;
using Daldarix.Common.Base.Types;
using Daldarix.Common.Graphics.Geometry;
using Daldarix.Common.Interfaces.Framework;
using Daldarix.Common.Interfaces.Raytrace;
using Daldarix.Common.Interfaces.Raytrace.Data;

namespace Daldarix.Raytrace.Iray.Adapter.Api
{
	public class IrayRenderer : IRenderer
	{
        private static readonly ILog log = LogManager.GetLogger();

		private bool _disposed;
		/// <summary>
		/// Set to null by Dispose, so no pass or SetOption may follow disposal.
		/// </summary>
		private Engine.Renderer _renderer;
		private readonly string _rendererType;

        public event EventHandler<EventArgs> Disposing;
        public event EventHandler<FrameReadyEventArgs> FrameReady;
        public event EventHandler<EventArgs> RenderEvent;


        private readonly IrayApi _api;
        private Stopwatch _timer = new Stopwatch();

		public IrayRenderer(string scene, string rendererType, bool batching, IrayApi api)
		{
			using (log.Scope())
			{
				_rendererType = rendererType;
                _api = api;

				log.InfoFormat("Creating rendererer \"{0}\" for scene {1}", rendererType, scene);

				_renderer = new Engine.Renderer(scene, rendererType, batching);
				_renderer.Event += RendererOnEvent;
			}
		}

		/// <summary>
		/// Keeps only the first error of a pass: Render clears LastError before rendering, and an
		/// error-level log event sets it only while it is still null. Every event, error or not, is
		/// forwarded to RenderEvent.
		/// </summary>
		void RendererOnEvent(object sender, EventArgs eventArgs)
		{
			using (log.Scope())
			{
				// Double check LastError and extract see if there is a message
				if (LastError == null)
				{
					LogEventArgs args = eventArgs as LogEventArgs;
					if (args?.Level == MessageLevel.Error)
					{
						LastError = new RendererException(args.Message);
					}
				}

				RenderEvent?.Invoke(this, eventArgs);
			}
		}

		/// <summary>
		/// Passes false, so finalization only marks the instance disposed and leaves the worker and
		/// the native renderer untouched.
		/// </summary>
		~IrayRenderer()
		{
			Dispose(false);
		}

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        private int touches;

        /// <summary>
        /// Reports whether the IrayApi touch count changed since the last call and records the new
        /// count. Example: the cached value is 0 and GetTouches returns 2, so it stores 2 and
        /// returns true; the next call returns false until the count changes again.
        /// </summary>
        private bool GetDirty()
        {
            if (touches == _api.GetTouches())
                return false;

            touches = _api.GetTouches();

            return true;
        }

        /// <summary>
        /// Clearing asyncData.wait under the lock is what makes the worker thread return. It checks
        /// for null before waiting, after waking and after each render. Setting the handle first
        /// releases a worker that is blocked in WaitOne. The worker is then joined, unless Dispose runs
        /// on it from a FrameReady handler, so the native renderer is released only after the
        /// worker has left its render; the wait handle is disposed after that.
        /// </summary>
        private void Dispose(bool disposing)
		{
			using (log.Scope())
			{
				if (!_disposed)
				{
					if (disposing)
					{
						// free managed resources
						// Cancel render thread
						EventWaitHandle wait;
						lock (asyncData) 
						{
							wait = asyncData.wait;
							if (asyncData.wait != null)
							{
								asyncData.wait.Set();
								asyncData.wait = null;
							}

							// Asks the native renderer to stop a running pass so the worker's
							// Render can return and the join below can finish.
							if (IsRendering)
							{
								_renderer.Cancel(true);
							}
						}

						if (asyncData.thread != null && asyncData.thread != Thread.CurrentThread)
							asyncData.thread.Join();
						wait?.Dispose();

                        Disposing?.Invoke(this, EventArgs.Empty);
						_renderer.Dispose();
						_renderer = null;

					}

					_disposed = true;
				}
			}
		}

		public bool IsRendering => Status == RendererStatus.Rendering;

		/// <summary>
		/// Asks the native renderer to stop and, since no callback follows, polls Status about
		/// every millisecond until Render has stored a non-rendering status, giving up after 3001
		/// sleeps. It returns either way, so IsRendering may still be true afterwards.
		/// </summary>
		public void Cancel(bool quickStop)
		{
			if (!IsRendering)
			{
				return;
			}

			_renderer.Cancel(quickStop);

			// No callbacks on cancel, so spin wait for it
			for (int i = 0; ; ++i)
			{
				if (!IsRendering)
				{
					break;
				}

				if (i > 3000)
				{
					break;
				}

				Thread.Sleep(1);
			}
		}

        /// <summary>
        /// Turns a native render code into an exception: 1, 0 and -1 are normal outcomes and give
        /// null, while any other code gives a logged RendererException built from that code.
        /// </summary>
        private RendererException ExceptionFromRenderResult(int result)
        {
            switch (result)
            {
                case 1:     // Complete
                    return null;

                case 0:     // In Progress
                    return null;

                case -1:    // Canceled
                    return null;

                default:
                    {
                        var err = new RendererException(result);
                        log.ErrorFormat("Render returned an error: {0}; {1}; {2}", (int)err.ErrorCode, err.ErrorCode.ToString(), err.ErrorString);

                        return err;
                    }
            }
        }

        /// <summary>
        /// Request and worker state shared by BeginRender, the worker and Dispose; the shared
        /// instance is also the lock. The worker copies the request into a fresh instance, so
        /// changes to the shared fields do not reach a pass already under way.
        /// </summary>
        private class AsyncData 
        {
            public RendererStatus status;
            public IRenderTarget iTarget;
            public bool invalidate;

            public Thread thread;
            public EventWaitHandle wait;
        }

        readonly AsyncData asyncData = new AsyncData();

        public RendererStatus Status
        {
            get
            {
                return asyncData.status;
            }
            private set
            {
                lock (asyncData)
                {
                    asyncData.status = value;
                }
            }
        }

        public IRenderTarget GetRenderTarget
        {
            get
            {
                return asyncData.iTarget;
            }
        }

		/// <summary>
		/// Queues a pass on the worker and returns at once; false means Status already says
		/// Rendering. The first call creates the worker thread and its auto-reset event.
		/// </summary>
		public bool BeginRender(IRenderTarget iTarget, bool invalidate)
		{
			using (log.Scope())
			{
				if (IsRendering)
				{
					log.DebugFormat("Already busy.");
					return false;	// not going to happen, since called on main thread
                }

                lock (asyncData)
                {
                    Status = RendererStatus.Rendering;

                    if (asyncData.thread == null)
                    {
                        // Created once and reused for every later request; new threads are
                        // foreground by default, so this one keeps the process alive until Dispose
                        // clears the wait handle.
                        asyncData.thread = new Thread(RendererThread);
                        asyncData.wait = new EventWaitHandle(false, EventResetMode.AutoReset);
                        asyncData.thread.Start();
                    }
 
                    asyncData.iTarget = iTarget;
                    asyncData.invalidate = invalidate;

                    // The stopwatch runs only until the first frame. The worker then stops it and sets
                    // it to null, so only the time to the first iteration is printed. It is started
                    // before the worker is woken, so the worker cannot clear it first.
                    _timer?.Start();
                    asyncData.wait.Set();
                }
            }
                       
			return true;
		}

        private void RendererThread(object o)
        {
            using (log.Scope())
            {
                while (true)
                {
                    // Copied to a local because Dispose may null the field; null means the
                    // renderer is disposed and the thread ends.
                    EventWaitHandle wait = asyncData.wait;
                    if (wait == null)
                        return;

                    wait.WaitOne();

                    // Dispose sets the event and then clears the field, so a wake-up may be the
                    // shutdown signal rather than a request.
                    if (asyncData.wait == null)
                        return;

                    AsyncData request = new AsyncData();

                    lock (asyncData)
                    {
                        request.status = asyncData.status;
                        request.iTarget = asyncData.iTarget;
                        request.invalidate = asyncData.invalidate;
                    }

                    RenderResult result = Render(request.iTarget, request.invalidate);

                    // Disposed during the pass: exit without raising FrameReady.
                    if (asyncData.wait == null)
                        return;

                    if (_timer != null)
                    {
                        var seconds = Math.Round((double)_timer.ElapsedTicks / Stopwatch.Frequency, 3);
                        _timer.Stop();
                        _timer = null;
                        Console.Out.WriteLine("Time to first iteration: " + seconds);
                    }

                    // FrameReady runs on the worker thread; an Error result carries LastError, and
                    // any other result carries the result itself.
                    FrameReady?.Invoke(this, result == RenderResult.Error ? new FrameReadyEventArgs(LastError) : new FrameReadyEventArgs(result));
                }
            }
        }

        /// <summary>
        /// Runs one pass on the calling thread. It clears LastError, widens invalidate with the
        /// touch check, resets Iterations when invalidating, rejects any target that is not an
        /// IrayRenderTarget, then maps the native code to a status and a result.
        /// </summary>
        public RenderResult Render(IRenderTarget iTarget, bool invalidate)
        {
            using (log.Scope())
            {
                LastError = null;

				// When invalidate is already true, GetDirty is not called, so the cached touch
				// count stays unchanged and the next pass without invalidate still reports dirty.
				invalidate = invalidate || GetDirty();
                
                if (invalidate) 
                {
					Iterations = 0;
                }
				
                if (!(iTarget is IrayRenderTarget irayTarget))
                {
					log.ErrorFormat("Invalid RenderTarget");
					LastError = new RendererException("Invalid RenderTarget");
					return RenderResult.Error;
				}

				var renderer = _renderer;

				int result = 0;
				lock (iTarget)
				{
                    Status = RendererStatus.Rendering;
					result = renderer.Render(irayTarget.Handle, invalidate);
				}

				lock (asyncData)
				{
				
					switch (result)
					{
						case -1:    // Cancelled
							Status = RendererStatus.Canceled;
							return RenderResult.Cancelled;

						case 0:     // Success, but not converged
							Status = RendererStatus.Idle;
							Iterations = renderer.Iterations();
							return RenderResult.Success;

						// Converged sets Canceled rather than Idle; both make IsRendering false.
						case 1:     // Success and converged
							Status = RendererStatus.Canceled;
							Iterations = renderer.Iterations();
							return RenderResult.Converged;

						default:    // Error occured, will also fire a LogEvent
							Status = RendererStatus.Error;
							LastError = ExceptionFromRenderResult(result);
							return RenderResult.Error;
					}
				}
            }
        }

        /// <summary>
        /// Runs up to iterations passes, invalidating only on the first one when asked, and stops
        /// early on Converged, Cancelled or Error. Example: iterations 3 with results Success,
        /// Success, Converged returns Converged; iterations 0 renders nothing and returns
        /// Converged.
        /// </summary>
        public RenderResult Render(IRenderTarget target, bool invalidate, int iterations)
        {
            RenderResult result = RenderResult.Converged;

			for (int i = 0; i < iterations; ++i)
			{
				result = Render(target, i == 0 && invalidate);
				if (result == RenderResult.Converged || result == RenderResult.Cancelled || result == RenderResult.Error)
				{
					return result;
				}
			}

			return result;
		}

        public string Name => $"{_rendererType}";

        public void SetOption(string name, object value)
		{
			_renderer.SetOption(name, value);
		}

		public int Iterations { get; set; }
		public RendererException LastError { get; set; }
    }
}
