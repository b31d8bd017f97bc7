/*
 * Tests the ILogger extensions of Peldera.Logging.Apm by listening, as a host does, to the
 * Peldera.Logging.Apm activity source and keeping every activity that stops. Each test instance
 * registers its own listener in the constructor and disposes it afterwards. Assertions pick
 * activities by display name to check parents, tags, kind, status and events. Besides tags, spans,
 * transactions and trace continuation, the tests show that an empty name or type records nothing,
 * and that without a listener the code still runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Peldera.Logging.Apm.Extensions;
using Xunit;

namespace Peldera.Logging.Apm.Tests
{
    /// <summary>
    /// Each test listens to the activities as a host does and reads the ones that stopped.
    /// </summary>
    public sealed class ApmExtensionsTests : IDisposable
    {
        private readonly ILogger _logger = NullLogger.Instance;
        /// <summary>
        /// Filled in the order activities stop; Stopped expects exactly one activity of a given
        /// name per test.
        /// </summary>
        private readonly List<Activity> _stopped = new();
        private readonly ActivityListener _listener;

        public ApmExtensionsTests()
        {
            _listener = new ActivityListener
            {
                ShouldListenTo = source => source.Name == "Peldera.Logging.Apm",
                Sample = (ref ActivityCreationOptions<ActivityContext> _) => ActivitySamplingResult.AllDataAndRecorded,
                ActivityStopped = _stopped.Add
            };
            ActivitySource.AddActivityListener(_listener);
        }

        public void Dispose() => _listener.Dispose();

        private Activity Stopped(string name) => _stopped.Single(activity => activity.DisplayName == name);

#pragma warning disable CS0618 // AddTransactionLabel is obsolete, and still offered
        [Fact]
        public void TagsAndUserContextGoOnTheCurrentTransaction()
        {
            // Each extension returns the logger, so the calls chain. The obsolete label lands as
            // an ordinary tag, the empty value is not set, and the user context becomes enduser.id
            // and enduser.name.
            _logger.CaptureTransaction("tagged", () => _logger
                .AddTransactionTag("order", "42")
                .AddTransactionLabel("carrier", "post")
                .AddTransactionTag("empty", "")
                .SetUserContext("u-17", "alice"));

            var tags = Stopped("tagged").Tags.ToDictionary(tag => tag.Key, tag => tag.Value);
            Assert.Equal("42", tags["order"]);
            Assert.Equal("post", tags["carrier"]);
            Assert.Equal("u-17", tags["enduser.id"]);
            Assert.Equal("alice", tags["enduser.name"]);
            Assert.False(tags.ContainsKey("empty"));
        }
#pragma warning restore CS0618

        [Fact]
        public async Task SpansAreChildrenOfTheTransactionAndFailuresMarkThem()
        {
            int result = 0, asyncResult = 0;
            await _logger.CaptureTransactionAsync("spans", async () =>
            {
                _logger.CaptureSpan("action", () => { }, subType: "db");
                result = _logger.CaptureSpan("function", () => 1);
                await _logger.CaptureSpanAsync("async-action", () => Task.Delay(1));
                asyncResult = await _logger.CaptureSpanAsync("async-function", async () => { await Task.Delay(1); return 2; });
                // CaptureSpan rethrows the failure after marking the span; the transaction
                // continues because the exception is caught here.
                Assert.Throws<InvalidOperationException>(() =>
                    _logger.CaptureSpan("failing", () => throw new InvalidOperationException("declined")));
                // Neither this span with an empty type nor the next one with an empty name is
                // recorded. Six activities stop: the transaction and the five spans named in the
                // loop.
                _logger.CaptureSpan("untyped", () => { }, type: "");
                _logger.CaptureSpan("", () => { });
            });

            var transaction = Stopped("spans");
            Assert.Equal((1, 2), (result, asyncResult));
            foreach (var name in new[] { "action", "function", "async-action", "async-function", "failing" })
            {
                Assert.Equal(transaction.SpanId, Stopped(name).ParentSpanId);
                // A span given no type gets CustomSpan.
                Assert.Equal("CustomSpan", Stopped(name).GetTagItem("span.type"));
            }

            Assert.Equal("db", Stopped("action").GetTagItem("span.subtype"));
            Assert.Equal(ActivityStatusCode.Error, Stopped("failing").Status);
            Assert.Equal("declined", Stopped("failing").StatusDescription);
            Assert.Equal("exception", Stopped("failing").Events.Single().Name);
            // A failed span that was caught does not mark its transaction.
            Assert.Equal(ActivityStatusCode.Unset, transaction.Status);
            Assert.Equal(6, _stopped.Count);
        }

        [Fact]
        public async Task TransactionsAreCapturedAroundActionsAndFunctions()
        {
            _logger.CaptureTransaction("action", () => { });
            await _logger.CaptureTransactionAsync("async-action", () => Task.Delay(1), type: "Job");
            var result = await _logger.CaptureTransactionAsync("async-function", () => Task.FromResult(3));
            await Assert.ThrowsAsync<InvalidOperationException>(() =>
                _logger.CaptureTransactionAsync("failing", () => Task.FromException(new InvalidOperationException())));
            // The action runs, bringing result from 3 to 4, but a transaction with an empty name
            // records no activity.
            _logger.CaptureTransaction("", () => result++);

            Assert.Equal(4, result);
            // Listed in stopping order. The failing transaction still stops, and its Error status
            // is set.
            Assert.Equal(new[] { "action", "async-action", "async-function", "failing" }, _stopped.Select(a => a.DisplayName));
            Assert.All(_stopped, activity => Assert.Equal(ActivityKind.Server, activity.Kind));
            Assert.Single(_stopped.Select(activity => activity.Source).Distinct());
            Assert.Equal("Job", Stopped("async-action").GetTagItem("transaction.type"));
            Assert.Equal("CustomTransaction", Stopped("action").GetTagItem("transaction.type"));
            Assert.Equal(ActivityStatusCode.Error, Stopped("failing").Status);
        }

        [Fact]
        public void TransactionStartedByHandStaysCurrentUntilStopped()
        {
            // Kept current until StopTransaction; afterwards no activity is current.
            var transaction = _logger.StartTransaction("by-hand");

            Assert.Same(transaction, Activity.Current);
            Assert.Empty(_stopped);
            _logger.StopTransaction(transaction);
            Assert.Same(transaction, Stopped("by-hand"));
            Assert.Null(Activity.Current);
            // An empty name gives null instead of a transaction.
            Assert.Null(_logger.StartTransaction(""));
        }

        [Fact]
        public void TraceIsContinuedFromTracingData()
        {
            TraceContext? context = null;
            _logger.CaptureTransaction("first", () => context = _logger.GetTracingData());
            _logger.CaptureTransaction("second", () => { }, tracingContext: context);

            var first = Stopped("first");
            // The tracing data is a W3C traceparent: version 00, then the trace id, the span id
            // and the sampled flag 01.
            Assert.Equal($"00-{first.TraceId}-{first.SpanId}-01", context!.TraceData);
            // The second transaction starts after the first has stopped, yet shares its trace and
            // takes its span as parent.
            Assert.Equal(first.TraceId, Stopped("second").TraceId);
            Assert.Equal(first.SpanId, Stopped("second").ParentSpanId);
        }

        [Fact]
        public void WithoutListenerTheCodeRunsUntraced()
        {
            // With the listener disposed, the action still runs and GetTracingData returns a
            // context whose TraceData is null.
            _listener.Dispose();
            var ran = false;
            TraceContext? context = null;

            _logger.CaptureTransaction("unheard", () => (ran, context) = (true, _logger.GetTracingData()));

            Assert.True(ran);
            Assert.Null(context!.TraceData);
        }
    }
}
