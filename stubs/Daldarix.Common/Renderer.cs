// Stand-in for the host application's renderer messages (Daldarix.Common.Base.Renderer) and the
// renderer exception (Daldarix.Common.Base.Exceptions).
using System;

namespace Daldarix.Common.Base.Renderer
{
    /// <summary>Severity of a message from the engine.</summary>
    public enum MessageLevel
    {
        Error,
    }

    /// <summary>A message raised by the engine while it renders.</summary>
    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(MessageLevel level, string message)
        {
            Level = level;
            Message = message;
        }

        public MessageLevel Level { get; }
        public string Message { get; }
    }
}

namespace Daldarix.Common.Base.Exceptions
{
    /// <summary>The error codes that the engine's render call returns.</summary>
    public enum RenderErrorCode
    {
        /// <summary>The scene to render is not in the committed database.</summary>
        SceneNotFound = -2,
    }

    /// <summary>A render that failed, from a message or from the engine's result code.</summary>
    public class RendererException : Exception
    {
        public RendererException(string message) : base(message)
        {
        }

        public RendererException(int result) : base($"Render failed with code {result}")
        {
            ErrorCode = (RenderErrorCode)result;
        }

        public RenderErrorCode ErrorCode { get; }

        /// <summary>The code's name, or the message when the exception came from a message.</summary>
        public string ErrorString => Enum.IsDefined(ErrorCode) ? ErrorCode.ToString() : Message;
    }
}
