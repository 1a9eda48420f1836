/*
 * Holds one ThreadMonitor worker per article for a ThreadManager and reconciles that set with
 * ranked candidate lists. JoinArticle wraps an article in a monitor and adds it through the base
 * collection. The registration hook subscribes to the article's termination, so a finished thread
 * leaves through ExitArticle. ExitArticle raises the exit event and asks the manager to migrate.
 * Maintain decides which monitors to drop and which candidates to join to approach
 * MonitoringThreadCount, then reports the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Asynchrony.Workers;
using Nicort.Providers;

namespace Nicort.Providers
{

class ThreadCollection : AsyncCollection<ThreadMonitor>
{

	private readonly ThreadManager manager;
	private readonly ArticleDesc? initial;
	private int running;

	public ThreadCollection(ThreadManager manager, ArticleDesc? initial)
	{
		this.manager = manager;
		this.initial = initial;
	}

	public ArticleDesc? InitialArticle { get { return this.initial; } }

	protected override void OnStarted()
	{
		if (this.initial != null)
		{
			var a = this.manager.Service.GetArticle(this.initial.Value);
			this.JoinArticle(a);
		}
	}

	/// <summary>
	/// Rejects a monitor whose article matches one already held.
	/// </summary>
	protected override bool CheckToAdd(ThreadMonitor item)
	{
		foreach (var monitor in this.GetCollection())
		{
			if (monitor.Article == item.Article)
				return false;
		}
		return true;
	}

	protected override void OnItemRegistered(ThreadMonitor item)
	{
		base.OnItemRegistered(item);
		// Termination of the article removes its monitor. Unregistering detaches this handler
		// again.
		item.Article.OnTerminated += article_OnTerminated;
		this.manager.FireJoinArticle(item.Article);
	}

	protected override void OnItemUnregistered(ThreadMonitor item)
	{
		base.OnItemUnregistered(item);
		item.Article.OnTerminated -= this.article_OnTerminated;
	}

	void article_OnTerminated(Article article)
	{
		this.ExitArticle(article);
	}

	public bool JoinArticle(Article article)
	{
		var item = new ThreadMonitor(this.manager, article);
		return this.PrepareAndAddItem(item);
	}

	public void ExitArticle(Article article)
	{
		// Removal matches by key rather than by reference. Events and migration follow only if
		// something was removed, so repeated calls are quiet.
		var count = this.RemoveAndShutdownItems((monitor => monitor.Article.Key == article.Key));
		if (count > 0)
		{
			this.manager.FireExitArticle(article);
			this.manager.Migrate();
		}
	}

	public bool Maintain(MonitoringArticle[] candidates)
	{
		// A concurrent call returns false at once without doing work. The flag is cleared in the
		// finally block.
		if (Interlocked.Exchange(ref this.running, 1) == 1)
			return false;

		try
		{
			var candKeys = candidates.Select(cand => cand.Key).ToArray();
			var dropped = new List<ThreadMonitor>();
			var joining = new List<MonitoringArticle>();
			var status = new List<Article>();

			var currents = this.GetCollection();
			var rankMap =
				currents.ToDictionary(m => m, m => Array.IndexOf(candKeys, m.Article.Key));
			var ordered = currents.OrderBy(m => rankMap[m]).ToArray();

			foreach (var ignored in currents.Where(m => !candKeys.Contains(m.Article.Key)))
				dropped.Add(ignored);

			// SuperAggressive killing if extended threads
			dropped.AddRange(rankMap.Where(e => e.Value >= 4).Select(e => e.Key));

			// If the top candidate is not monitored and the survivors still fill the quota, the
			// worst-ranked monitor goes. For example, with a quota of 2 and monitors at ranks 1
			// and 2, the rank-2 monitor is dropped and needForJoin becomes 1.
			if ((ordered.Length > 0) &&
				(rankMap[ordered[0]] != 0) &&
				(currents.Length - dropped.Count >= this.manager.MonitoringThreadCount))
			{
				var last = ordered[ordered.Length - 1];
				if (!dropped.Contains(last))
					dropped.Add(last);
			}

			var needForJoin = this.manager.MonitoringThreadCount - (currents.Length - dropped.Count);
			if (needForJoin > 0)
			{
				// The map includes monitors about to be dropped, so a dropped article is not
				// rejoined in the same pass.
				var map = currents.ToDictionary(m => m.Article.Key);
				joining.AddRange(
					candidates.Where(cand => !map.ContainsKey(cand.Key))
						.Take(needForJoin));
			}

			// considering all of current monitors, retain original orders
			status.AddRange(
				currents.Where(m => !dropped.Contains(m))
					.Select(m => m.Article));

			// Exits run before joins, and each exit also triggers the manager's Migrate.
			foreach (var monitor in dropped)
				this.ExitArticle(monitor.Article);

			foreach (var cand in joining)
			{
				var article = cand.GetArticle();
				this.JoinArticle(article);
				// Joined articles are appended after the survivors, even if JoinArticle refused
				// them.
				status.Add(article);
			}

			//なるべく監視スレをstatusの前から並べるように
			this.manager.FireUpdateMonitoringStatus(candidates, status);

			return (dropped.Count > 0) || (joining.Count > 0);
		}
		finally
		{
			this.running = 0;
		}
	}

}

}
