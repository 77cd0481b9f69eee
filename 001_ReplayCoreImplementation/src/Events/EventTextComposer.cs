/*
 * Renders message templates with the Antlr4 StringTemplate library, binding one or more named
 * objects as template attributes. Every ComposeText overload and TryComposeText go through
 * ComposeTextInternal. It first uses reflection to check that each "<key.path>" reference in the
 * template names an existing property chain on the bound object's type. It then adds the
 * attributes and writes the template under invariant culture. Apart from an empty template,
 * failures do not escape: the text is wrapped in a fixed error notice and false is returned, a
 * flag only TryComposeText passes on.
 */
namespace Replay.Core.Implementation.Events
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;

    using Replay.Core.Contracts.Events;
    using Replay.Localization.Base.Contracts;
    using Replay.Logging;

    public class EventTextComposer : IEventTextComposer
    {
        /// <summary>
        /// {0} receives the rendered text, or the raw template when rendering failed outright.
        /// </summary>
        private const string TestComposerErrorTemplate = "{0} [[An error occurred when initializing this message, please consult support]]";

        /// <summary>
        /// Static, so it is shared by every instance and by the nested error listener.
        /// </summary>
        private static ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public string ComposeText(string messageTemplate, IEvent eventObject)
        {
            _logger.Trace("Trying to compose text for template '{0}' event type '{1}'", messageTemplate, eventObject.GetType());

            // Bound under "event", so templates reach its members as <event.Property>.
            var sd = new Dictionary<string, object> { { "event", eventObject } };

            string message;
            ComposeTextInternal(messageTemplate, sd, out message);

            return message;
        }

        [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "Antlr4.StringTemplate.Template",
            Justification = "Need instance to test template.")]
        public bool IsTemplateValid(string messageTemplate)
        {
            try
            {
                new Antlr4.StringTemplate.Template(messageTemplate);
            }
            catch (Antlr4.StringTemplate.Compiler.TemplateException)
            {
                return false;
            }

            return true;
        }

        public string ComposeText(string messageTemplate, Object instance)
        {
            _logger.Trace("Trying to compose text for template '{0}' event type '{1}'", messageTemplate, instance.GetType());

            // Bound under "object", so templates use <object.Property>.
            var sd = new Dictionary<string, object> { { "object", instance } };

            string message;
            ComposeTextInternal(messageTemplate, sd, out message);
       
            return message;
        }

        public string ComposeText(string messageTemplate, IDictionary<string, object> objects)
        {
            string message;
            ComposeTextInternal(messageTemplate, objects, out message);

            return message;
        }

        public bool TryComposeText(string messageTemplate, IDictionary<string, object> objects, out string message)
        {
            return ComposeTextInternal(messageTemplate, objects, out message);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This method must never fail")]
        private static bool ComposeTextInternal(string messageTemplate, IEnumerable<KeyValuePair<string, object>> objects, out string message)
        {
            if (string.IsNullOrEmpty(messageTemplate))
            {
                // Thrown before the try block, so it is the one exception that reaches callers.
                throw new ArgumentException(EventsLocalization.StringTemplateNullOrEmptyExceptionMessage, "messageTemplate");
            }

            try
            {
                var template = new Antlr4.StringTemplate.Template(messageTemplate);

                bool anyErrorOccurred = false;

                // For key "event" the pattern becomes \<event\.(.*?)\>; the lazy group captures up
                // to the first '>', so "Job <event.Job.Name> failed" yields "Job.Name".
                const string stringBeforeActualElementName = @"\<"; // character of < has to be escaped in regular expression
                const string stringAfterActualElementName = @"\.(.*?)\>";

                foreach (KeyValuePair<string, object> pair in objects)
                {
                    // A null or empty key or a null value is only logged; the pair still goes to
                    // template.Add below, and only an exception there marks the result as failed.
                    if (string.IsNullOrEmpty(pair.Key))
                    {
                        _logger.Error("Null key found when processing message template {0}", messageTemplate);
                    }
                    else if (pair.Value == null)
                    {
                        _logger.Error("Null value found when processing message template {0}, key {1}", messageTemplate, pair.Key);
                    }
                    else
                    {
                        var pattern = stringBeforeActualElementName + pair.Key + stringAfterActualElementName;
                        var matches = System.Text.RegularExpressions.Regex.Matches(messageTemplate, pattern);

                        if (matches.Count > 0)
                        {
                            Type type = pair.Value.GetType();
                            var propertiesToCheck = matches.Cast<System.Text.RegularExpressions.Match>().Select(x => x.Groups[1]).Select(k => k.Value).ToArray();
                            var propertyWithMissingProperty = string.Empty;

                            foreach (var elementName in propertiesToCheck)
                            {
                                var typeToCheck = type;
                                var splitElements = elementName.Split('.');
                                // Walks the path one public property at a time, using each
                                // property's declared type; once a segment is not found the type
                                // stays null. Example: "Job.Name" ends at the type of Name, while
                                // "Job.Nme" ends at null and is reported.
                                foreach (var element in splitElements)
                                {
                                    var propertyInfo = typeToCheck != null ? typeToCheck.GetProperty(element) : null;
                                    typeToCheck = propertyInfo != null ? propertyInfo.PropertyType : null;
                                }

                                if (typeToCheck == null)
                                {
                                    propertyWithMissingProperty = elementName;
                                    // Only the first unresolvable path is reported.
                                    break;
                                }
                            }

                            if (!string.IsNullOrEmpty(propertyWithMissingProperty))
                            {
                                // The outer catch takes this, so the result is the raw template
                                // wrapped in the error notice, and false.
                                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                                    "Can't evaluate message; type: \"{0}\" does not have property \"{1}\"", type.FullName, propertyWithMissingProperty));
                            }
                        }
                    }

                    try
                    {
                        // An exception here is logged and flagged, and the remaining pairs are
                        // still added.
                        template.Add(pair.Key, pair.Value);
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorException(ex, "Error occurred processing message template {0}, key {1}, value {2}", messageTemplate, pair.Key,
                            pair.Value);
                        anyErrorOccurred = true;
                    }
                }

                // Records any error the library reports during Write; its flag decides success
                // together with anyErrorOccurred.
                var errorListener = new TemplateErrorListener(messageTemplate);

                using (var writer = new StringWriter(CultureInfo.InvariantCulture))
                {
                    var originalThreadCulture = Thread.CurrentThread.CurrentCulture;
                    // Culture-dependent formatting done on this thread during rendering uses
                    // invariant culture; the finally restores the caller's culture even if Write
                    // throws.
                    Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
                    try
                    {
                        template.Write(writer, errorListener);
                    }
                    finally
                    {
                        // Restore the original thread culture
                        Thread.CurrentThread.CurrentCulture = originalThreadCulture;
                    }
                    var tempMessage = writer.ToString();
                    // Output is still returned on failure, wrapped in the error notice, so
                    // ComposeText callers get partial text instead of an exception.
                    if (anyErrorOccurred || errorListener.ErrorOccurred)
                    {
                        message = SafeFormatter.Format(CultureInfo.InvariantCulture, TestComposerErrorTemplate, tempMessage);
                        return false;
                    }

                    message = tempMessage;
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex, "Error occurred processing message template {0}", messageTemplate);
                // Here the raw template, not rendered text, is wrapped, since rendering did not
                // complete.
                message = SafeFormatter.Format(CultureInfo.InvariantCulture, TestComposerErrorTemplate, messageTemplate);
                return false;
            }
        }

        /// <summary>
        /// Routes all four kinds of library error to HandleError; ErrorOccurred is never reset, so
        /// one error marks the whole render as failed.
        /// </summary>
        private class TemplateErrorListener : Antlr4.StringTemplate.ITemplateErrorListener
        {
            private readonly string _template;

            internal TemplateErrorListener(string template)
            {
                _template = template;
                ErrorOccurred = false;
            }

            internal bool ErrorOccurred
            {
                get; private set;
            }

            public void CompiletimeError(Antlr4.StringTemplate.Misc.TemplateMessage msg)
            {
                HandleError(msg);
            }

            public void RuntimeError(Antlr4.StringTemplate.Misc.TemplateMessage msg)
            {
                HandleError(msg);
            }

            public void IOError(Antlr4.StringTemplate.Misc.TemplateMessage msg)
            {
                HandleError(msg);
            }

            public void InternalError(Antlr4.StringTemplate.Misc.TemplateMessage msg)
            {
                HandleError(msg);
            }

            private void HandleError(Antlr4.StringTemplate.Misc.TemplateMessage msg)
            {
                _logger.Error("Error occurred processing message template {0}, error {1}", _template,
                        msg);
                ErrorOccurred = true;
            }
        }
    }
}
