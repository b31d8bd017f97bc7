using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Peldera.Logging.Apm.Extensions
{
    /// <summary>
    /// All methods return the logger they were given, even when it is null, so calls can be
    /// chained; the logger itself is never used.
    /// </summary>
    public static class ApmExtensions
    {
        private static readonly ActivitySource Source = new("Peldera.Logging.Apm", "1.0.0");

        /// <summary>
        /// Adds a tag to the current APM transaction, it can be used to filter among
        /// all transactions captured.
        /// Note: method renamed to AddTransactionTag.
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        [Obsolete("Use AddTransactionTag method.")]
        public static ILogger? AddTransactionLabel(this ILogger? logger, string key, string value)
        {
            // Kept only so existing callers compile; behaviour is identical to AddTransactionTag.
            return AddTransactionTag(logger, key, value);
        }
        
        /// <summary>
        /// Adds a tag to the current APM transaction, it can be used to filter among
        /// all transactions captured.
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static ILogger? AddTransactionTag(this ILogger? logger, string key, string value)
        {
            // Empty keys or values are dropped silently rather than written as blank tags.
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(value))
            {
                return logger;
            }

            // With no current activity the tag is discarded without error.
            Activity.Current?.SetTag(key, value);
            return logger;
        }
        
        /// <summary>
        /// Captures a span which is the execution of an action.
        /// There must an existing active transaction.
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="name">The name of the span.</param>
        /// <param name="action">The function representing the code to capture.</param>
        /// <param name="type">Optional category type of the span.</param>
        /// <param name="subType">Optional sub-category type of the span</param>
        /// <param name="callerName">The name of the calling method (filled in by the compiler).</param>
        /// <exception cref="Exception"></exception>
        public static ILogger? CaptureSpan(this ILogger? logger, string name, Action action,
            string type = "CustomSpan", string? subType = null, [CallerMemberName] string? callerName = null)
        {
            // An empty name or type runs the action untraced, as in the other overloads.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(type))
            {
                action.Invoke();
                return logger;
            }

            // Null when there is no current activity or no listener samples the source, hence the
            // null-conditional calls below.
            using var span = CreateChildActivity(name, callerName);
            span?.SetTag("span.type", type);
            if (!string.IsNullOrEmpty(subType))
            {
                span?.SetTag("span.subtype", subType);
            }

            try
            {
                action.Invoke();
            }
            catch (Exception e)
            {
                // The exception is recorded and the status set before rethrowing, so the span is
                // marked failed when disposed at method exit.
                span?.AddException(e);
                span?.SetStatus(ActivityStatusCode.Error, e.Message);
                // Rethrow keeps the original stack trace; callers still see the failure.
                throw;
            }

            return logger;
        }

        /// <summary>
        /// Captures a span which is the execution of a function.
        /// There must an existing active transaction.
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="name">The name of the span.</param>
        /// <param name="func">The function representing the code to capture.</param>
        /// <param name="type">Optional category type of the span.</param>
        /// <param name="subType">Optional sub-category type of the span</param>
        /// <param name="callerName">The name of the calling method (filled in by the compiler).</param>
        /// <typeparam name="T">The function return type.</typeparam>
        /// <exception cref="Exception"></exception>
        public static T? CaptureSpan<T>(this ILogger? logger, string name, Func<T> func,
            string type = "CustomSpan", string? subType = null, [CallerMemberName] string? callerName = null)
        {
            // Empty name or type runs the function untraced and still returns its result.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(type))
            {
                return func.Invoke();
            }

            // Disposed after the return value is computed, so the span covers the whole call.
            using var span = CreateChildActivity(name, callerName);
            span?.SetTag("span.type", type);
            if (!string.IsNullOrEmpty(subType))
            {
                span?.SetTag("span.subtype", subType);
            }

            try
            {
                return func.Invoke();
            }
            catch (Exception e)
            {
                span?.AddException(e);
                span?.SetStatus(ActivityStatusCode.Error, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Captures an async span which is the execution of an async action.
        /// The async action is continued to be traced into this span.
        /// There must an existing active transaction.
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="name">The name of the span.</param>
        /// <param name="func">The function representing the async code to capture.</param>
        /// <param name="type">Optional category type of the span.</param>
        /// <param name="subType">Optional sub-category type of the span</param>
        /// <param name="callerName">The name of the calling method (filled in by the compiler).</param>
        /// <exception cref="Exception"></exception>
        public static async Task CaptureSpanAsync(this ILogger? logger, string name, Func<Task> func,
            string type = "CustomSpan", string? subType = null, [CallerMemberName] string? callerName = null)
        {
            // Empty name or type awaits the function untraced.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(type))
            {
                await func.Invoke();
                return;
            }
            
            // Disposal is deferred until after the await completes, so the span covers the
            // asynchronous work, not just its start.
            using var span = CreateChildActivity(name, callerName);
            span?.SetTag("span.type", type);
            if (!string.IsNullOrEmpty(subType))
            {
                span?.SetTag("span.subtype", subType);
            }

            try
            {
                // A task that fails after its first await also lands in the catch below because it
                // is awaited here.
                await func.Invoke();
            }
            catch (Exception e)
            {
                span?.AddException(e);
                span?.SetStatus(ActivityStatusCode.Error, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Captures an async span which is the execution of an async function.
        /// The async function is continued to be traced into this span.
        /// There must an existing active transaction.
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="name">The name of the span.</param>
        /// <param name="func">The function representing the async code to capture.</param>
        /// <param name="type">Optional category type of the span.</param>
        /// <param name="subType">Optional sub-category type of the span.</param>
        /// <param name="callerName">The name of the calling method (filled in by the compiler).</param>
        /// <typeparam name="T">The async function return type.</typeparam>
        /// <exception cref="Exception"></exception>
        public static async Task<T?> CaptureSpanAsync<T>(this ILogger? logger, string name, Func<Task<T>> func,
            string type = "CustomSpan", string? subType = null, [CallerMemberName] string? callerName = null)
        {
            // Empty name or type awaits the function untraced and returns its result.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(type))
            {
                return await func.Invoke();
            }
            
            using var span = CreateChildActivity(name, callerName);
            span?.SetTag("span.type", type);
            if (!string.IsNullOrEmpty(subType))
            {
                span?.SetTag("span.subtype", subType);
            }

            try
            {
                // Awaiting inside the try keeps the span open until the result is available.
                return await func.Invoke();
            }
            catch (Exception e)
            {
                span?.AddException(e);
                span?.SetStatus(ActivityStatusCode.Error, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Sets the user context of a transaction.
        /// There must an existing active transaction.
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="userId"></param>
        /// <param name="userName"></param>
        public static ILogger? SetUserContext(this ILogger? logger, string userId, string userName)
        {
            // Tags go on whichever activity is current, which may be a span rather than the
            // transaction.
            var activity = Activity.Current;
            // Both identifiers must be present; a partial user context is never written.
            if (activity == null || String.IsNullOrEmpty(userId) || String.IsNullOrEmpty(userName))
            {
                return logger;
            }

            activity.SetTag("enduser.id", userId);
            activity.SetTag("enduser.name", userName);
            return logger;
        }

        /// <summary>
        /// Captures a transaction which is the execution of an action.
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="name">The name of the transaction.</param>
        /// <param name="action">The function representing the code to capture.</param>
        /// <param name="type">Optional category type of the transaction.</param>
        /// <param name="tracingContext"></param>
        /// <exception cref="Exception"></exception>
        public static ILogger? CaptureTransaction(this ILogger? logger, string name, Action action,
            string type = "CustomTransaction", TraceContext? tracingContext = null)
        {
            // Empty name or type runs the action without starting a transaction.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(type))
            {
                action.Invoke();
                return logger;
            }
            
            // Started as a server activity with no parent unless a tracing context is supplied.
            using var transaction = CreateRootActivity(name, type, tracingContext);
            try
            {
                action.Invoke();
            }
            catch (Exception e)
            {
                transaction?.AddException(e);
                transaction?.SetStatus(ActivityStatusCode.Error, e.Message);
                throw;
            }

            return logger;
        }

        /// <summary>
        /// Captures a transaction which is the execution of an async function.
        /// The async function is continued to be traced as part of this transaction.
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="name">The name of the transaction.</param>
        /// <param name="func">The function representing the async code to capture.</param>
        /// <param name="type">Optional category type of the transaction.</param>
        /// <param name="tracingContext"></param>
        /// <typeparam name="T">The async function return type.</typeparam>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public static async Task<T?> CaptureTransactionAsync<T>(this ILogger? logger, string name,
            Func<Task<T>> func, string type = "CustomTransaction", TraceContext? tracingContext = null)
        {
            // Empty name or type awaits the function without starting a transaction.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(type))
            {
                return await func.Invoke();
            }
            
            // Remains current across the await, so spans captured inside the function become its
            // children.
            using var transaction = CreateRootActivity(name, type, tracingContext);
            try
            {
                return await func.Invoke();
            }
            catch (Exception e)
            {
                transaction?.AddException(e);
                transaction?.SetStatus(ActivityStatusCode.Error, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Captures a transaction which is the execution of an async action.
        /// The async action is continued to be traced as part of this transaction.
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="name">The name of the transaction.</param>
        /// <param name="func">The function representing the async code to capture.</param>
        /// <param name="type">Optional category type of the transaction.</param>
        /// <param name="tracingContext"></param>
        /// <exception cref="Exception"></exception>
        public static async Task CaptureTransactionAsync(this ILogger? logger, string name,
            Func<Task> func, string type = "CustomTransaction", TraceContext? tracingContext = null)
        {
            // Empty name or type awaits the function without starting a transaction.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(type))
            {
                await func.Invoke();
                return;
            }
            
            using var transaction = CreateRootActivity(name, type, tracingContext);
            try
            {
                await func.Invoke();
            }
            catch (Exception e)
            {
                transaction?.AddException(e);
                transaction?.SetStatus(ActivityStatusCode.Error, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Starts a transaction without automatically capturing any nested spans and allows adding APM metadata.
        /// (labels, tags, ...)
        /// To stop the transaction use StopTransaction.
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="name">The name of the transaction.</param>
        /// <param name="type">Optional category type of the transaction.</param>
        /// <param name="tracingContext">Optional tracing context.</param>
        /// <returns>The activity, if executed.</returns>
        public static Activity? StartTransaction(this ILogger? logger, string name,
            string type = "CustomTransaction", TraceContext? tracingContext = null)
        {
            // Returns null for empty input; StopTransaction accepts null, so the pair stays safe
            // to call.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(type))
            {
                return null;
            }

            // The caller owns the returned activity and must pass it to StopTransaction, or it
            // stays open and current.
            return CreateRootActivity(name, type, tracingContext);
        }

        /// <summary>
        /// Stops a transaction which was started through StartTransaction.
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="activity">The activity to stop.</param>
        public static void StopTransaction(this ILogger? logger, Activity? activity)
        {
            // Disposing stops the activity and restores the previous current activity.
            activity?.Dispose();
        }

        /// <summary>
        /// Gets tracing data of the current transaction so it can be used to continue
        /// tracing on another transaction, even hosted by a different service.
        /// </summary>
        /// <param name="logger"></param>
        /// <returns>Tracing data to continue a trace.</returns>
        public static TraceContext? GetTracingData(this ILogger? logger)
        {
            // A context is always returned; its data is null when nothing is being traced.
            var activity = Activity.Current;

            // Builds a traceparent: version 00, trace id, span id, then flags 01 when sampled and
            // 00 otherwise, e.g. "00-<32 hex>-<16 hex>-01".
            return activity != null 
                ? new TraceContext(
                    $"00-{activity.TraceId}-{activity.SpanId}-{(activity.Recorded ? "01" : "00")}") 
                : new TraceContext(null);
        }

        /// <summary>
        /// Spans are only created under an existing activity and from its source, so listeners see
        /// them with the parent's settings.
        /// </summary>
        private static Activity? CreateChildActivity(string name, string? operationName = null)
        {
            var currentActivity = Activity.Current;
            if (currentActivity == null)
            {
                return null;
            }

            // StartActivity returns null when no listener samples this source.
            var activity = currentActivity.Source.StartActivity(name);
            if (activity != null &&
                !string.IsNullOrEmpty(operationName))
            {
                // Records the calling method name supplied by CallerMemberName.
                activity.SetTag("code.function", operationName);
            }
            
            return activity;
        }

        private static Activity? CreateRootActivity(string name, string type, TraceContext? tracingContext)
        {
            // Default context means no remote parent; unparsable trace data also leaves it default
            // because TryParse fails.
            var parentContext = new ActivityContext();
            if (tracingContext is { TraceData: not null })
            {
                // The result of TryParse is ignored; on failure parentContext is default and a new
                // trace is started.
                ActivityContext.TryParse(tracingContext.TraceData, null, out parentContext);
            }
            // Reuses the current source so nested transactions share listeners; otherwise the
            // library's one shared source.
            var source = Activity.Current?.Source ?? Source;
            // Passing an explicit parent continues the remote trace; otherwise the activity
            // attaches to Activity.Current if one exists.
            var activity = parentContext != default
                ? source.StartActivity(name, ActivityKind.Server, parentContext)
                : source.StartActivity(name, ActivityKind.Server);
            // Type is stored as a tag because activities have no type property.
            activity?.SetTag("transaction.type", type);
            return activity;
        }
    }
}
