/*
 * Tags each log event with ThreadName: the current thread's name, or its managed thread id when it
 * has none. An existing ThreadName is kept.
 */
using System.Threading;
using Serilog.Core;
using Serilog.Events;

internal class ThreadInfoEnricher : ILogEventEnricher
{
	public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
	{
		logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("ThreadName", Thread.CurrentThread.Name ?? Thread.CurrentThread.ManagedThreadId.ToString(), false));
	}
}
