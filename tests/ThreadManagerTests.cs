using System;
using System.Collections.Concurrent;
using System.Linq;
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

	static Comment Take(BlockingCollection<Comment> received)
	{
		Comment comment;
		Assert.True(received.TryTake(out comment, 10000), "no comment arrived");
		return comment;
	}

	[Fact]
	public void FollowsOneThreadAndReadsOnlyAppendedComments()
	{
		using (var server = new BoardServer())
		{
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
				Assert.False(received.TryTake(out extra, 500));
			}
			finally
			{
				manager.Shutdown();
			}
		}
	}

}

}
