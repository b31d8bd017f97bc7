using System;

namespace Peldera.Logging.Abstractions.Interfaces
{
    public interface IExtendedLogger
    {
        void Debug(string message);

        void Info(string message);

        /// <summary>
        /// The public properties of <paramref name="parameters"/> are written as the event's properties.
        /// </summary>
        void Warning(string message, object parameters = null);

        void Error(string message);

        void Error(string message, Exception exception);
    }
}
