/*
 * Holds the process-wide Serilog root and creates ExtendedLogger instances named after a type.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;

namespace Peldera.Logging
{
    public static class LogManager
    {
        /// <summary>
        /// Silent until Initialize; loggers taken earlier write through whatever is current.
        /// </summary>
        internal static Serilog.ILogger Root { get; private set; } = Serilog.Core.Logger.None;

        public static void Initialize(ExtendedLoggerFactory factory) => Root = factory.CreateLogger();

        /// <summary>
        /// NoInlining keeps this method's own stack frame, so frame 1 is its caller rather than the
        /// caller's caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IExtendedLogger GetCurrentClassLogger() => GetLogger(new StackFrame(1, false).GetMethod()?.DeclaringType);

        /// <summary>
        /// A nested type Outer+Inner logs as Outer; a null type gives an empty source context.
        /// </summary>
        public static IExtendedLogger GetLogger(Type type) => new ExtendedLogger(type?.FullName?.Split('+')[0] ?? string.Empty);
    }
}
