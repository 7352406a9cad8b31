using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using PriteRix.Models.WsMessages;
using PriteRix.WebSockets;
using Xunit;

namespace Launcher.Tests
{
	public class WebSocketTests : IDisposable
	{
		private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
		/// <summary>
		/// xUnit creates a new instance of the class for each test, so each test gets its own
		/// server and temp folder.
		/// </summary>
		private readonly StandInServerFixture _server = new StandInServerFixture();
		private IWebSocketChannel _channel;
		private ServiceProvider _provider;

		/// <summary>The channel factory from the composition root; given delays replace its reconnection delays.</summary>
		private IWebSocketChannel Open(params int[] reconnectionDelays)
		{
			var services = new ServiceCollection().AddLauncherServices(null);
			// With no delays given, the channel keeps the composition root's WebSocket settings
			// unchanged.
			if (reconnectionDelays.Length > 0)
				services.AddWebSockets(b => b.WithNamespaces(typeof(QueueWaitingCompletedWsMessage).Namespace).WithPostfix("WsMessage")
					.WithReconnectionAttempts(reconnectionDelays));
			_provider = services.BuildLauncherServiceProvider();
			// The channel is kept in _channel so Dispose can release it even when an assertion
			// fails.
			return _channel = _provider.GetRequiredService<IWebSocketClientFactory>().CreateChannel(_server.Server.QueueUri);
		}

		private static async Task<T> Within<T>(Task<T> task)
		{
			// Assert.Same fails when the delay finishes first, so a stalled task fails the test
			// instead of hanging it. The second await then returns the result or rethrows the
			// task's exception.
			Assert.Same(task, await Task.WhenAny(task, Task.Delay(Timeout)));
			return await task;
		}

		public void Dispose()
		{
			_channel?.Dispose();
			_provider?.Dispose();
			_server.Dispose();
		}

		[Fact]
		public async Task Subscribers_get_the_queue_progress_as_typed_messages()
		{
			var received = new ConcurrentBag<QueueWaitingStatusChangedWsMessage>();
			var allPassed = new TaskCompletionSource<bool>();
			var channel = Open();
			channel.Subscribe<QueueWaitingStatusChangedWsMessage>(m =>
			{
				received.Add(m);
				// The handler may run more than three times, and TrySetResult keeps those later
				// calls from throwing.
				if (received.Count == 3) allPassed.TrySetResult(true);
			});

			await Within(allPassed.Task);
			// The counts are sorted before comparing because ConcurrentBag gives no order. The
			// final assertion checks the value to six decimal places.
			Assert.Equal(new[] { 1, 2, 3 }, received.Select(m => m.PassedUsersCount).OrderBy(c => c));
			Assert.All(received, m => Assert.Equal(0.2, m.AverageWaitingTimeByUserSec, 6));
		}

		[Fact]
		public async Task Waiting_for_one_message_type_gives_the_next_of_that_type()
		{
			// The value is set before Open so it is in place before any message is sent.
			_server.Server.TimeToStartGameSec = 42;
			var completed = await Within(Open().WaitForMessageAsync<QueueWaitingCompletedWsMessage>());
			Assert.Equal(42, completed.TimeToStartGameSec);
		}

		[Fact]
		public async Task An_unknown_message_type_is_ignored_and_the_channel_stays_open()
		{
			_server.Server.QueueAhead = 0;
			var channel = Open();
			var closed = false;
			channel.OnChannelClosed += () => closed = true;
			await Within(channel.WaitForMessageAsync<QueueWaitingCompletedWsMessage>());

			var next = channel.WaitForMessageAsync<QueueWaitingStatusChangedWsMessage>();
			// The unknown type is sent first, so the waiter resolving with count 7 shows that
			// frame was skipped without closing the channel.
			await _server.Server.SendQueueFrameAsync(new JObject { ["$type"] = "noSuchMessage", ["count"] = 1 });
			await _server.Server.SendQueueFrameAsync(new JObject { ["$type"] = "queueWaitingStatusChanged", ["count"] = 7 });

			Assert.Equal(7, (await Within(next)).PassedUsersCount);
			Assert.False(closed);
		}

		[Fact]
		public async Task A_dropped_connection_is_reopened_after_the_delays_and_waiters_fail_when_they_run_out()
		{
			_server.Server.QueueAhead = 0;
			var channel = Open(300, 300);
			await Within(channel.WaitForMessageAsync<QueueWaitingCompletedWsMessage>());

			var again = channel.WaitForMessageAsync<QueueWaitingCompletedWsMessage>();
			var watch = Stopwatch.StartNew();
			_server.Server.DropQueueConnections();
			await Within(again);
			// Reopening must wait at least the first 300 ms delay. A count of two covers the first
			// connection and the reopened one.
			Assert.InRange(watch.ElapsedMilliseconds, 300, 10000);
			Assert.Equal(2, _server.Server.QueueConnections);

			var never = channel.WaitForMessageAsync<QueueWaitingCompletedWsMessage>();
			watch.Restart();
			// The server is stopped before the drop so every reconnection attempt fails. Both 300
			// ms delays must pass before the waiter fails, which gives the 600 ms lower bound.
			_server.Server.Stop();
			_server.Server.DropQueueConnections();
			var failure = await Assert.ThrowsAnyAsync<Exception>(() => Within(never));
			Assert.IsAssignableFrom<WebSocketException>(failure);
			Assert.InRange(watch.ElapsedMilliseconds, 600, 10000);
		}

		[Fact]
		public async Task A_close_frame_ends_the_channel_for_good()
		{
			_server.Server.QueueAhead = 0;
			var channel = Open(100);
			var closed = new TaskCompletionSource<bool>();
			channel.OnChannelClosed += () => closed.TrySetResult(true);
			await Within(channel.WaitForMessageAsync<QueueWaitingCompletedWsMessage>());

			var pending = channel.WaitForMessageAsync<QueueWaitingCompletedWsMessage>();
			await _server.Server.CloseQueueConnectionsAsync();

			await Within(closed.Task);
			// After the close frame, both the pending waiter and any new one are cancelled.
			await Assert.ThrowsAnyAsync<OperationCanceledException>(() => pending);
			await Assert.ThrowsAnyAsync<OperationCanceledException>(() => channel.WaitForMessageAsync<QueueWaitingCompletedWsMessage>());
			// The pause is longer than the single 100 ms delay, so a count of one shows no
			// reconnection was tried.
			await Task.Delay(300);
			Assert.Equal(1, _server.Server.QueueConnections);
		}
	}
}
