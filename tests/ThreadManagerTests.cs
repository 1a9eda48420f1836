/*
 * Runs ThreadManager end to end against a BoardServer. Each test writes board test in Shift_JIS,
 * builds a manager for one thread or for the board, collects its events into blocking or
 * concurrent collections and asserts what arrives. Follow starts the manager, waits for the
 * expected number of monitored threads, runs the checks and shuts the manager down even on
 * failure. Take and WaitFor bound every wait, so a stalled manager fails the test instead of
 * hanging it. Retrieve is called to force a read rather than waiting for the next poll.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Nicort.Providers;
using Xunit;

namespace Nicort.Tests
{

/// <summary>
/// The jobs, through ThreadManager against the stand-in board server. One class, so that they run
/// one after another: ThreadMonitor's timeout count is shared by every monitor.
/// </summary>
public class ThreadManagerTests
{

	static T Take<T>(BlockingCollection<T> received)
	{
		T item;
		// Blocks up to 10 seconds for the next item and fails with a message if none arrives.
		Assert.True(received.TryTake(out item, 10000), "nothing arrived");
		return item;
	}

	static readonly string[] Numbers = { "1700000000", "1700003600", "1700007200" };
	static readonly string[] Titles = { "テスト実況スレ Part1", "テスト実況スレ Part2", "今日の晩ご飯を語るスレ" };

	/// <summary>
	/// Writes board "test": two parts of one series and an unrelated thread, two comments each.
	/// </summary>
	static ArticleKey[] WriteBoard(BoardServer server)
	{
		// Every subject.txt entry claims 2 comments, matching the two dat lines written for it.
		server.WriteSubject("test", Numbers.Select((number, i) => Tuple.Create(number, Titles[i], 2)).ToArray());
		// Only each thread's first line carries the title in its fifth field. The second line
		// leaves that field empty, and Article.Update ignores an empty title rather than clearing
		// the stored one.
		for (var i = 0; i < Numbers.Length; i++)
			server.AppendDat("test", Numbers[i], "名無し<><>2023/11/15<>一つ目<>" + Titles[i], "名無し<><>2023/11/15<>二つ目<>");
		return Keys(server);
	}

	static ArticleKey[] Keys(BoardServer server)
	{
		return Numbers.Select(number => new ArticleKey(server.Host, "test", number)).ToArray();
	}

	/// <summary>
	/// Waits up to 5 seconds, well within the tracer's 10-second poll interval.
	/// </summary>
	static void WaitFor(Func<bool> condition)
	{
		// The condition is checked before each 100 ms sleep, so a condition that is already true
		// returns at once. After 50 sleeps, the next false check fails the test.
		for (var i = 0; !condition(); i++)
		{
			Assert.True(i < 50, "timed out");
			Thread.Sleep(100);
		}
	}

	/// <summary>
	/// Starts the manager, waits until it monitors that many threads, runs the test and shuts it down.
	/// </summary>
	static void Follow(ThreadManager manager, int monitors, Action test)
	{
		manager.Start();
		try
		{
			// With monitors set to 0 this passes at once, which the menu-timeout test relies on.
			WaitFor(() => manager.GetMonitoringArticles().Length == monitors);
			test();
		}
		finally
		{
			manager.Shutdown();
		}
	}

	[Fact]
	public void FollowsOneThreadAndReadsOnlyAppendedComments()
	{
		using (var server = new BoardServer())
		{
			// No subject.txt is written for this test. The desc gives a null title, and the title
			// テストスレ comes from the first line's fifth field, as checked below.
			server.AppendDat("test", "1700000000", "名無し<>sage<>2023/11/15<>一つ目<>テストスレ", "名無し<><>2023/11/15<>二つ目<>");
			var board = new Board(new Service(), server.Host, "test");
			var manager = ThreadManager.CreateForArticle(board, new ArticleDesc(new ArticleKey(server.Host, "test", "1700000000"), null));
			var received = new BlockingCollection<Comment>();
			manager.OnReceiveComment += (sender, article, archive) => { foreach (var comment in archive) received.Add(comment); };
			manager.Start();
			try
			{
				var first = Take(received);
				Assert.Equal(1, first.Number);
				Assert.Equal("名無し", first.Name);
				Assert.Equal("sage", first.Mail);
				Assert.Equal("一つ目", first.Body);
				Assert.Equal("二つ目", Take(received).Body);
				Assert.Equal("テストスレ", manager.GetMonitoringArticles().Single().Title);

				server.AppendDat("test", "1700000000", "名無し<><>2023/11/15<>三つ目<>");
				Assert.True(manager.Retrieve(null));
				var third = Take(received);
				Assert.Equal(3, third.Number);
				Assert.Equal("三つ目", third.Body);
				Comment extra;
				// Half a second with nothing more shows that earlier comments were not delivered
				// again.
				Assert.False(received.TryTake(out extra, 500));
			}
			finally
			{
				manager.Shutdown();
			}
		}
	}

	[Fact]
	public void FollowsThreadsWithSimilarTitles()
	{
		using (var server = new BoardServer())
		{
			var keys = WriteBoard(server);
			// The title and the initial desc both name Part1. Part2, with a similar title, is
			// expected to join after it, while the unrelated third thread stays out.
			var manager = ThreadManager.CreateForBoard(new Board(new Service(), server.Host, "test"), Titles[0], null, new ArticleDesc(keys[0], Titles[0]));
			var joined = new ConcurrentQueue<ArticleKey>();
			var candidates = new BlockingCollection<MonitoringArticle[]>();
			manager.OnJoinArticle += article => joined.Enqueue(article.Key);
			manager.OnUpdateMonitoringStatus += (cands, monitorings) => candidates.Add(cands);
			Follow(manager, 2, () =>
			{
				Assert.Equal(new[] { keys[0], keys[1] }, joined);
				Assert.True(manager.IsMonitoring(keys[1]));
				Assert.False(manager.IsMonitoring(keys[2]));
				// The first status report is expected to list the two parts of the series as
				// candidates, in board order.
				Assert.Equal(new[] { keys[0], keys[1] }, Take(candidates).Select(c => c.Key));
			});
		}
	}

	[Fact]
	public void FollowsThreadsMatchingKeywords()
	{
		using (var server = new BoardServer())
		{
			var keys = WriteBoard(server);
			var manager = ThreadManager.CreateForBoard(new Board(new Service(), server.Host, "test"), null, "晩ご飯", null);
			var candidates = new BlockingCollection<MonitoringArticle[]>();
			manager.OnUpdateMonitoringStatus += (cands, monitorings) => candidates.Add(cands);
			// The expression matches only the third title, so the test waits for one monitor and
			// expects that thread as the only candidate.
			Follow(manager, 1, () => Assert.Equal(new[] { keys[2] }, Take(candidates).Select(c => c.Key)));
		}
	}

	[Fact]
	public void FollowsTwoThreadsOfAWholeBoard()
	{
		using (var server = new BoardServer())
		{
			var keys = WriteBoard(server);
			var manager = ThreadManager.CreateForBoard(new Board(new Service(), server.Host, "test"), null, null, null);
			// With neither a title nor an expression, the first two threads in subject.txt order
			// are expected to be monitored.
			Follow(manager, 2, () => Assert.Equal(new[] { keys[0], keys[1] }, manager.GetMonitoringArticles().Select(a => a.Key)));
		}
	}

	[Fact]
	public void MovesOnToTheNextPartWhenAThreadFillsUp()
	{
		using (var server = new BoardServer())
		{
			var keys = Keys(server);
			// Part1 starts with 999 comments, one short of Service.CommentCountLimit.
			server.WriteSubject("test", Tuple.Create(Numbers[0], Titles[0], 999));
			server.AppendDat("test", Numbers[0], Enumerable.Range(1, 999).Select(i => "名無し<><>2023/11/15<>" + i + "<>" + (i == 1 ? Titles[0] : "")).ToArray());
			var manager = ThreadManager.CreateForBoard(new Board(new Service(), server.Host, "test"), Titles[0], null, new ArticleDesc(keys[0], Titles[0]));
			var exited = new ConcurrentQueue<ArticleKey>();
			manager.OnExitArticle += article => exited.Enqueue(article.Key);
			Follow(manager, 1, () =>
			{
				// Waiting until all 999 comments are read makes the next read bring exactly
				// comment 1000.
				WaitFor(() => manager.GetMonitoringArticles()[0].LastCommentNumber == 999);
				// Part2 is listed and written before the 1000th comment is appended, so it is
				// already on the board when Article.Update reaches the limit and raises
				// OnTerminated.
				server.WriteSubject("test", Tuple.Create(Numbers[0], Titles[0], 999), Tuple.Create(Numbers[1], Titles[1], 1));
				server.AppendDat("test", Numbers[1], "名無し<><>2023/11/15<>次スレ<>" + Titles[1]);
				server.AppendDat("test", Numbers[0], "名無し<><>2023/11/15<>1000<>");
				manager.Retrieve(null);

				WaitFor(() => manager.IsMonitoring(keys[1]));
				Assert.Equal(new[] { keys[0] }, exited);
				Assert.Equal(new[] { keys[1] }, manager.GetMonitoringArticles().Select(a => a.Key));
			});
		}
	}

	[Fact]
	public void RetrieveReportsWhetherEveryKeyIsMonitored()
	{
		using (var server = new BoardServer())
		{
			var keys = WriteBoard(server);
			var manager = ThreadManager.CreateForBoard(new Board(new Service(), server.Host, "test"), null, null, null);
			Follow(manager, 2, () =>
			{
				// Retrieve returns true only when every given key is monitored. keys[2] is not
				// monitored, so the second call returns false.
				Assert.True(manager.Retrieve(new[] { keys[0], keys[1] }));
				Assert.False(manager.Retrieve(new[] { keys[0], keys[2] }));
			});
		}
	}

	[Fact]
	public void ReportStatusListsTheMonitoredTitles()
	{
		using (var server = new BoardServer())
		{
			WriteBoard(server);
			var manager = ThreadManager.CreateForBoard(new Board(new Service(), server.Host, "test"), null, null, null);
			Follow(manager, 2, () =>
			{
				var status = new Dictionary<string, string>();
				manager.ReportStatus(status);
				// Status entries are keyed by monitor position and hold each thread's title.
				Assert.Equal(new[] { Titles[0], Titles[1] }, new[] { status["2ch:#1"], status["2ch:#2"] });
			});
		}
	}

	[Fact]
	public void ReadTimeoutIsReportedAndItsRecovery()
	{
		using (var server = new BoardServer())
		{
			var keys = WriteBoard(server);
			var service = new Service();
			// A one-second timeout lets a read against the paused server time out well within the
			// 5-second waits below.
			service.Timeout = TimeSpan.FromSeconds(1);
			var manager = ThreadManager.CreateForArticle(new Board(service, server.Host, "test"), new ArticleDesc(keys[0], null));
			var received = new BlockingCollection<Comment>();
			var timeouts = new BlockingCollection<int>();
			manager.OnReceiveComment += (sender, article, archive) => { foreach (var comment in archive) received.Add(comment); };
			manager.OnTimeout += (article, count) => timeouts.Add(count);
			Follow(manager, 1, () =>
			{
				// Taking the first comment makes sure the initial read has finished before the
				// server stops answering.
				Take(received);
				// Pausing leaves the port accepting connections with no answer, so the fetch ends
				// in a timeout that ArticleReader rethrows as TimeoutException.
				server.Pause(true);
				manager.Retrieve(null);
				int count;
				Assert.True(timeouts.TryTake(out count, 5000));
				Assert.Equal(1, count);

				server.Pause(false);
				// Once the server answers again, the next read is expected to report the count
				// back at 0.
				manager.Retrieve(null);
				Assert.True(timeouts.TryTake(out count, 5000));
				Assert.Equal(0, count);
			});
		}
	}

	[Fact]
	public void MenuTimeoutIsReportedAndItsRecovery()
	{
		using (var server = new BoardServer())
		{
			WriteBoard(server);
			var service = new Service();
			service.Timeout = TimeSpan.FromSeconds(1);
			var manager = ThreadManager.CreateForBoard(new Board(service, server.Host, "test"), null, null, null);
			var timeouts = new BlockingCollection<int>();
			manager.OnMenuTimeout += (board, count) => timeouts.Add(count);
			// The server is paused before Start, so the first subject.txt fetch times out and
			// Board.CreateSnapshot returns a menu without a response. That is why Follow waits for
			// zero monitors.
			server.Pause(true);
			Follow(manager, 0, () =>
			{
				int count;
				Assert.True(timeouts.TryTake(out count, 5000));
				Assert.Equal(1, count);
				server.Pause(false);
				WaitFor(() => manager.GetMonitoringArticles().Length == 2);
				// Assert.Contains checks the items still in the collection for the 0 count that
				// reports the recovery.
				Assert.Contains(0, timeouts);
			});
		}
	}

	[Fact]
	public void DurationIsClampedToTheServiceInterval()
	{
		var service = new Service();
		var key = new ArticleKey("127.0.0.1", "test", Numbers[0]);
		var manager = ThreadManager.CreateForArticle(new Board(service, key.Host, key.Board), new ArticleDesc(key, null));
		// The manager is never started, so no server is needed. Duration is expected to clamp 1 s
		// up to 5 s and 10 minutes down to 60 s.
		manager.Duration = TimeSpan.FromSeconds(1);
		Assert.Equal(service.MinimumReadInterval, manager.Duration);
		manager.Duration = TimeSpan.FromMinutes(10);
		Assert.Equal(service.MaximumReadInterval, manager.Duration);
	}

	[Fact]
	public void TitleAndExpressionTogetherAreRefused()
	{
		var board = new Board(new Service(), "127.0.0.1", "test");
		// A title and an expression together are refused, just as Program's usage line offers only
		// one of them.
		Assert.Throws<ArgumentException>(() => ThreadManager.CreateForBoard(board, Titles[0], "晩ご飯", null));
	}

}

}
