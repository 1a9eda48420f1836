/*
 * Declares the manager's public events and the internal Fire methods that monitors and the
 * collection use to raise them. Each Fire method copies the event to a local before the null
 * check, so an unsubscribe between the check and the call cannot null it. Any exception a handler
 * throws is swallowed, so a failing subscriber cannot break the worker that raised the event. A
 * handler that throws still stops later handlers in the same invocation list.
 */
using System;
using Asynchrony.Workers;

namespace Nicort.Providers
{

public abstract class ThreadManagerBase : AsyncManager
{

	public delegate void MonitoringStatusHandler(MonitoringArticle[] candidates, Article[] monitorings);
	public delegate void RetrieveResultHandler(Article article, CommentArchive archive, System.Exception error);

	public event ArticleHandler OnJoinArticle;
	public event ArticleHandler OnExitArticle;
	public event ArticleHandler OnRetrievePrep;
	public event RetrieveResultHandler OnRetrieveDone;
	public event ArchiveHandler<ThreadManager> OnReceiveComment;
	public event TimeoutHandler<Article> OnTimeout;
	public event TimeoutHandler<Board> OnMenuTimeout;
	public event MonitoringStatusHandler OnUpdateMonitoringStatus;


	internal void FireRetrievePrep(Article article)
	{
		try
		{
			var ev = this.OnRetrievePrep;
			if (ev != null) ev(article);
		}
		catch (Exception) { }
	}

	internal void FireRetrieveDone(Article article, CommentArchive archive, System.Exception error)
	{
		try
		{
			var ev = this.OnRetrieveDone;
			if (ev != null) ev(article, archive, error);
		}
		catch (Exception) { }
	}

	protected internal void FireJoinArticle(Article article)
	{
		try
		{
			var ev = this.OnJoinArticle;
			if (ev != null) ev(article);
		}
		catch (Exception) { }
	}

	protected internal void FireExitArticle(Article article)
	{
		try
		{
			var ev = this.OnExitArticle;
			if (ev != null) ev(article);
		}
		catch (Exception) { }
	}

	protected internal void FireTimeout(Article article, int chainCount)
	{
		try
		{
			var ev = this.OnTimeout;
			// ThreadMonitor passes the shared count of consecutive timeouts, or 0 when a read
			// succeeds after timeouts.
			if (ev != null) ev(article, chainCount);
		}
		catch (Exception) { }
	}

	protected internal void FireMenuTimeout(Board board, int chainCount)
	{
		try
		{
			var ev = this.OnMenuTimeout;
			if (ev != null) ev(board, chainCount);
		}
		catch (Exception) { }
	}

	/// <summary>
	/// This is static and takes the sender explicitly. Only the handler invocation is guarded.
	/// </summary>
	internal static void FireReceiveComment(ThreadManager sender, Article article, CommentArchive archive)
	{
		var ev = sender.OnReceiveComment;
		if (ev != null)
		{
			try { ev(sender, article, archive); }
			catch (Exception) { }
		}
	}

	protected internal void FireUpdateMonitoringStatus(MonitoringArticle[] candidates, System.Collections.Generic.IList<Article> monitorings)
	{
		try
		{
			var ev = this.OnUpdateMonitoringStatus;
			// Handlers receive an array snapshot of the list, not the caller's list.
			if (ev != null) ev(candidates, System.Linq.Enumerable.ToArray(monitorings));
		}
		catch (Exception) { }
	}

}

}
