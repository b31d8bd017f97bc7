/*
 * Carries a W3C traceparent string from GetTracingData to CreateRootActivity so a trace can
 * continue elsewhere.
 */
namespace Peldera.Logging.Apm
{
    /// <summary>
    /// Represents trace context.
    /// </summary>
    public class TraceContext
    {
        /// <summary>
        /// Null when no activity was current, so the new transaction starts without a parent.
        /// </summary>
        public readonly string TraceData;
        
        public TraceContext(string outgoingTraceData)
        {
            TraceData = outgoingTraceData;
        }
    }
}
