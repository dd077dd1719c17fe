// Stand-in for the host application's logging (Daldarix.Common.Base.Diagnostics and the ILog
// interface of Daldarix.Common.Interfaces.Framework): formatted lines on standard error.
using System;
using System.Runtime.CompilerServices;
using Daldarix.Common.Interfaces.Framework;

namespace Daldarix.Common.Interfaces.Framework
{
    /// <summary>A logger that takes composite format strings.</summary>
    public interface ILog
    {
        void DebugFormat(string format, params object[] args);
        void InfoFormat(string format, params object[] args);
        void ErrorFormat(string format, params object[] args);
    }
}

namespace Daldarix.Common.Base.Diagnostics
{
    /// <summary>Hands out the process's logger.</summary>
    public static class LogManager
    {
        private static readonly ILog log = new ConsoleErrorLog();

        /// <summary>The logger that writes to standard error.</summary>
        public static ILog GetLogger() => log;

        private class ConsoleErrorLog : ILog
        {
            public void DebugFormat(string format, params object[] args) => Write("DEBUG", format, args);
            public void InfoFormat(string format, params object[] args) => Write("INFO", format, args);
            public void ErrorFormat(string format, params object[] args) => Write("ERROR", format, args);

            private static void Write(string level, string format, object[] args)
            {
                Console.Error.WriteLine("{0} {1}", level, string.Format(format, args));
            }
        }
    }

    /// <summary>Scopes around a block of work that is logged.</summary>
    public static class DebugExtensions
    {
        /// <summary>A scope named after the calling member; disposing it ends the scope.</summary>
        public static IDisposable Scope(this ILog log, [CallerMemberName] string name = null) => new LogScope();

        private class LogScope : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }

    /// <summary>The renderer's logger as the host sees it.</summary>
    public class RendererLogger
    {
    }
}
