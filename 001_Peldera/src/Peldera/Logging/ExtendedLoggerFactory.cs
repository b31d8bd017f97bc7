/*
 * Builds the Serilog root logger and wraps it for callers: CreateLogger picks the minimum level
 * and the console and file sinks, LogManager.Initialize stores the result as Root, and each
 * ExtendedLogger reads Root on every call and tags events with its source context. Messages are
 * escaped to print literally; only Warning adds structured properties.
 */
using System;
using System.Linq;
using Peldera.Logging.Abstractions.Interfaces;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Json;

namespace Peldera.Logging.Logger
{
    public class CustomLoggerConfiguration
    {
        /// <summary>
        /// Plain text when true, JSON otherwise.
        /// </summary>
        public bool Pretty { get; set; }

        /// <summary>
        /// The folder the log file is written to; no file when empty.
        /// </summary>
        public string LogFileLocation { get; set; }

        public bool EnableStdout { get; set; }

        /// <summary>
        /// A Serilog level name, e.g. "Debug".
        /// </summary>
        public string LogEventLevel { get; set; }
    }

    public class ExtendedLoggerFactory
    {
        /// <summary>
        /// Timestamp to milliseconds, level as three upper-case letters such as WRN, strings inside
        /// the message unquoted, then any exception.
        /// </summary>
        private const string TextTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}";
        private readonly CustomLoggerConfiguration _configuration;

        public ExtendedLoggerFactory(CustomLoggerConfiguration configuration)
        {
            _configuration = configuration;
        }

        internal Serilog.ILogger CreateLogger()
        {
            // ignoreCase lets "debug" select Debug; a null or unknown name throws here, before any
            // sink is added.
            var configuration = new LoggerConfiguration()
                .MinimumLevel.Is(Enum.Parse<LogEventLevel>(_configuration.LogEventLevel, ignoreCase: true));

            if (_configuration.EnableStdout)
            {
                configuration = _configuration.Pretty
                    ? configuration.WriteTo.Console(outputTemplate: TextTemplate)
                    : configuration.WriteTo.Console(new JsonFormatter(renderMessage: true));
            }

            if (!string.IsNullOrWhiteSpace(_configuration.LogFileLocation))
            {
                // Daily rolling makes Serilog add the date before the extension, so each day gets
                // its own file in that folder.
                var path = System.IO.Path.Combine(_configuration.LogFileLocation, "log-.txt");
                configuration = _configuration.Pretty
                    ? configuration.WriteTo.File(path, outputTemplate: TextTemplate, rollingInterval: RollingInterval.Day)
                    : configuration.WriteTo.File(new JsonFormatter(renderMessage: true), path, rollingInterval: RollingInterval.Day);
            }

            return configuration.CreateLogger();
        }
    }

    internal sealed class ExtendedLogger : IExtendedLogger
    {
        private readonly string _sourceContext;

        public ExtendedLogger(string sourceContext)
        {
            _sourceContext = sourceContext;
        }

        /// <summary>
        /// Tags each event with this logger's class name under Serilog's SourceContext property.
        /// </summary>
        private Serilog.ILogger Target => LogManager.Root.ForContext(Constants.SourceContextPropertyName, _sourceContext);

        public void Debug(string message) => Target.Debug(Escape(message));

        public void Info(string message) => Target.Information(Escape(message));

        public void Warning(string message, object parameters = null)
        {
            // Null parameters give no properties, so the message is written alone.
            var properties = parameters?.GetType().GetProperties() ?? [];
            // Example: "Scan warning" with new { code = "X" } gives the template "Scan warning
            // code={@code}"; @ makes Serilog destructure objects into their properties instead of
            // calling ToString. Both projections read the same array, so names and values stay
            // paired.
            var template = Escape(message) + string.Concat(properties.Select(p => $" {p.Name}={{@{p.Name}}}"));
            Target.Warning(template, properties.Select(p => p.GetValue(parameters)).ToArray());
        }

        public void Error(string message) => Target.Error(Escape(message));

        public void Error(string message, Exception exception) => Target.Error(exception, Escape(message));

        /// <summary>
        /// Messages are plain text, so braces in them must not be read as template properties.
        /// </summary>
        private static string Escape(string message) => message?.Replace("{", "{{").Replace("}", "}}");
    }
}
