/*
 * Formats each Serilog event for the console: local timestamp, a shortened level tag, the message
 * with an optional symbol prefix and quoted file path, then any exception chain. Format runs these
 * steps in order, and the helpers share only the writer and the Newlines regex.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Eft.Launcher;
using Serilog.Events;
using Serilog.Formatting;

internal class ConsoleLogFormatter : ITextFormatter
{
	public void Format(LogEvent logEvent, TextWriter output)
	{
		output.Write(logEvent.Timestamp.ToLocalTime().ToString("yyyy-MM-dd_HH:mm:ss.fff"));
		output.Write(' ');
		string level;
		// Verbose maps to TRACE and Fatal to CRITICAL, using the Microsoft.Extensions.Logging
		// level names.
		switch (logEvent.Level)
		{
		case LogEventLevel.Verbose:
			level = Microsoft.Extensions.Logging.LogLevel.Trace.ToString().ToUpperInvariant();
			break;
		case LogEventLevel.Debug:
			level = Microsoft.Extensions.Logging.LogLevel.Debug.ToString().ToUpperInvariant();
			break;
		case LogEventLevel.Information:
			level = Microsoft.Extensions.Logging.LogLevel.Information.ToString().ToUpperInvariant();
			break;
		case LogEventLevel.Warning:
			level = Microsoft.Extensions.Logging.LogLevel.Warning.ToString().ToUpperInvariant();
			break;
		case LogEventLevel.Error:
			level = Microsoft.Extensions.Logging.LogLevel.Error.ToString().ToUpperInvariant();
			break;
		case LogEventLevel.Fatal:
			level = Microsoft.Extensions.Logging.LogLevel.Critical.ToString().ToUpperInvariant();
			break;
		default:
			level = ((Microsoft.Extensions.Logging.LogLevel)logEvent.Level).ToString().ToUpperInvariant();
			break;
		}
		// Names over five characters are cut to four, so INFORMATION becomes INFO and CRITICAL
		// becomes CRIT, while DEBUG, TRACE and ERROR stay whole.
		if (level.Length > 5)
		{
			level = level.Substring(0, 4);
		}
		// PadLeft(7) never shortens, so V-DEBUG] stays eight characters while V-INFO] is exactly
		// seven.
		output.Write(("V-" + level + "]").PadLeft(7));
		output.Write(' ');
		int newLineOffset = 39;
		string message = RenderMessageWithPrefix(logEvent, output, newLineOffset);
		output.WriteLine(message);
		RenderException(logEvent.Exception, output);
	}

	/// <summary>
	/// A null exception writes nothing. Otherwise each exception down the InnerException chain
	/// prints as --&gt; Type: Message, with its stack trace indented four spaces, and the whole
	/// block is framed by blank lines.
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
		string renderedMessage = logEvent.RenderMessage(null);
		// Drops blank lines and a final line break, shows carriage returns as the text \r, and
		// indents continuation lines by newLineOffset spaces.
		string message = Newlines.Replace(renderedMessage, "").Replace("\r", "\\r").Replace(Environment.NewLine, Environment.NewLine + new string(' ', newLineOffset));
		string symbol;
		if (TryGetPropertyAsString("Symbol", logEvent, output.FormatProvider, out symbol))
		{
			message = "[" + symbol + "] " + message;
		}
		string filePath;
		if (TryGetPropertyAsString("FilePath", logEvent, output.FormatProvider, out filePath))
		{
			message = message.ReplaceFirst("{FilePath}", "\"" + filePath + "\"");
		}
		return message;
	}

	private static bool TryGetPropertyAsString(string propName, LogEvent logEvent, IFormatProvider formatProvider, out string prop)
	{
		LogEventPropertyValue propertyValue;
		bool found;
		if (logEvent.Properties.TryGetValue(propName, out propertyValue))
		{
			using (StringWriter stringWriter = new StringWriter(formatProvider))
			{
				propertyValue.Render(stringWriter, null, null);
				// Trim strips the double quotes that a rendered string value carries.
				prop = stringWriter.ToString().Trim('"');
				found = true;
			}
		}
		else
		{
			prop = null;
			found = false;
		}
		return found;
	}

	/// <summary>
	/// With Multiline, the first branch matches whitespace-only lines and the second matches a line
	/// break at the very end.
	/// </summary>
	private static readonly Regex Newlines = new Regex("^[ \\t]*\\r?\\n|\\r?\\n\\z", RegexOptions.Multiline | RegexOptions.CultureInvariant | RegexOptions.Compiled);
}
