using System;
using System.IO;
using System.Text.RegularExpressions;
using Eft.Launcher;
using Serilog.Events;
using Serilog.Formatting;

internal class ConsoleLogFormatter : ITextFormatter
{
	/// <summary>
	/// Writes one entry: local timestamp, severity tag, message with optional prefixes, then any
	/// exception chain.
	/// </summary>
	public void Format(LogEvent logEvent, TextWriter output)
	{
		output.Write(logEvent.Timestamp.ToLocalTime().ToString("yyyy-MM-dd_HH:mm:ss.fff"));
		char c = ' ';
		output.Write(c);
		string text;
		switch (logEvent.Level)
		{
		case LogEventLevel.Verbose:
			text = Microsoft.Extensions.Logging.LogLevel.Trace.ToString().ToUpperInvariant();
			break;
		case LogEventLevel.Debug:
			text = Microsoft.Extensions.Logging.LogLevel.Debug.ToString().ToUpperInvariant();
			break;
		case LogEventLevel.Information:
			text = Microsoft.Extensions.Logging.LogLevel.Information.ToString().ToUpperInvariant();
			break;
		case LogEventLevel.Warning:
			text = Microsoft.Extensions.Logging.LogLevel.Warning.ToString().ToUpperInvariant();
			break;
		case LogEventLevel.Error:
			text = Microsoft.Extensions.Logging.LogLevel.Error.ToString().ToUpperInvariant();
			break;
		case LogEventLevel.Fatal:
			text = Microsoft.Extensions.Logging.LogLevel.Critical.ToString().ToUpperInvariant();
			break;
		default:
			// Levels outside the six named cases are mapped by their numeric value onto the
			// Microsoft LogLevel enum.
			text = ((Microsoft.Extensions.Logging.LogLevel)(int)logEvent.Level).ToString().ToUpperInvariant();
			break;
		}
		string text2 = text;
		// Tags longer than five letters are cut to four, so "INFORMATION" becomes "INFO",
		// "WARNING" "WARN" and "CRITICAL" "CRIT". "TRACE", "DEBUG" and "ERROR" are exactly five
		// and stay whole.
		bool flag = text2.Length > 5;
		if (flag)
		{
			text2 = text2.Substring(0, 4);
		}
		// "V-INFO]" is already seven characters and gets no padding. A five-letter tag gives
		// eight, e.g. "V-DEBUG]", so PadLeft never truncates.
		output.Write(("V-" + text2 + "]").PadLeft(7));
		output.Write(' ');
		int num = 39;
		// Continuation lines of the message are indented by this many spaces.
		string text3 = ConsoleLogFormatter.RenderMessageWithPrefix(logEvent, output, num);
		output.WriteLine(text3);
		ConsoleLogFormatter.RenderException(logEvent.Exception, output);
	}

	/// <summary>
	/// Walks the InnerException chain outermost first, printing each type, message and stack trace.
	/// A null exception writes nothing.
	/// </summary>
	private static void RenderException(Exception exc, TextWriter output)
	{
		if (exc != null)
		{
			output.WriteLine();
			while (exc != null)
			{
				output.Write("--> ");
				output.Write(exc.GetType().Name);
				output.Write(": ");
				output.WriteLine(exc.Message);
				if (exc.StackTrace != null)
				{
					output.WriteLine("    " + exc.StackTrace.Replace(Environment.NewLine, Environment.NewLine + "    "));
				}
				exc = exc.InnerException;
			}
			output.WriteLine();
		}
	}

	private static string RenderMessageWithPrefix(LogEvent logEvent, TextWriter output, int newLineOffset)
	{
		string text = logEvent.RenderMessage(null);
		string text2 = ConsoleLogFormatter.Newlines.Replace(text, "").Replace("\r", "\\r").Replace(Environment.NewLine, Environment.NewLine + new string(' ', newLineOffset));
		string text4;
		// A "Symbol" property, when present, is prepended in square brackets.
		bool flag = ConsoleLogFormatter.TryGetPropertyAsString("Symbol", logEvent, output.FormatProvider, out text4);
		if (flag)
		{
			text2 = "[" + text4 + "] " + text2;
		}
		string text6;
		bool flag2 = ConsoleLogFormatter.TryGetPropertyAsString("FilePath", logEvent, output.FormatProvider, out text6);
		if (flag2)
		{
			text2 = text2.ReplaceFirst("{FilePath}", "\"" + text6 + "\"");
		}
		return text2;
	}

	/// <summary>
	/// Renders the named property with the writer's format provider and strips the surrounding
	/// quotes that string values carry. It returns false and a null string when the event has no
	/// such property.
	/// </summary>
	private static bool TryGetPropertyAsString(string propName, LogEvent logEvent, IFormatProvider formatProvider, out string prop)
	{
		LogEventPropertyValue logEventPropertyValue;
		bool flag = logEvent.Properties.TryGetValue(propName, out logEventPropertyValue);
		bool flag2;
		if (flag)
		{
			using (StringWriter stringWriter = new StringWriter(formatProvider))
			{
				logEventPropertyValue.Render(stringWriter, null, null);
				prop = stringWriter.ToString().Trim(new char[] { '"' });
				flag2 = true;
			}
		}
		else
		{
			prop = null;
			flag2 = false;
		}
		return flag2;
	}

	private static readonly Regex Newlines = new Regex("^[ \\t]*\\r?\\n|\\r?\\n\\z", RegexOptions.Multiline | RegexOptions.CultureInvariant | RegexOptions.Compiled);
}
