// The host's part of Peldera.Logging.Apm: listen to the activities, then trace some work through
// ApmExtensions and print each activity as it finishes.
using System.Diagnostics;
using Microsoft.Extensions.Logging.Abstractions;
using Peldera.Logging.Apm;
using Peldera.Logging.Apm.Extensions;

// Listening to every source with AllDataAndRecorded means each activity is created and reaches
// ActivityStopped, which prints it.
using var listener = new ActivityListener
{
    ShouldListenTo = _ => true,
    Sample = (ref ActivityCreationOptions<ActivityContext> _) => ActivitySamplingResult.AllDataAndRecorded,
    ActivityStopped = activity => Console.WriteLine(
        $"{activity.DisplayName}: trace {activity.TraceId}, span {activity.SpanId}, parent {activity.ParentSpanId}, " +
        $"status {activity.Status}, tags [{string.Join(", ", activity.TagObjects.Select(t => $"{t.Key}={t.Value}"))}], " +
        $"events [{string.Join(", ", activity.Events.Select(e => e.Name))}]")
};
ActivitySource.AddActivityListener(listener);

// The extensions take an ILogger, but what they record goes to the activities, so a logger that
// writes nothing is enough.
var logger = NullLogger.Instance;
TraceContext? traceContext = null;

await logger.CaptureTransactionAsync("checkout", async () =>
{
    logger.AddTransactionTag("order", "42");
    logger.SetUserContext("u-17", "alice");
    logger.CaptureSpan("load-cart", () => Thread.Sleep(5));
    try
    {
        // The exception leaves CaptureSpan and is caught here; on the way out, the span is marked
        // as failed.
        logger.CaptureSpan("charge-card", () => throw new InvalidOperationException("card declined"));
    }
    catch (InvalidOperationException e)
    {
        Console.WriteLine($"caught: {e.Message}");
    }

    var total = await logger.CaptureSpanAsync("price", async () =>
    {
        await Task.Delay(5);
        return 19.5m;
    });
    Console.WriteLine($"total: {total}");
    // Read while checkout is current, so the context names its trace and span.
    traceContext = logger.GetTracingData();
});

Console.WriteLine($"trace data: {traceContext?.TraceData}");
// Passing that context makes ship continue the checkout trace, with the checkout span as its
// parent.
logger.CaptureTransaction("ship", () => logger.AddTransactionTag("carrier", "post"), tracingContext: traceContext);

var nightly = logger.StartTransaction("nightly-report", "Batch");
logger.AddTransactionTag("rows", "3");
logger.StopTransaction(nightly);
