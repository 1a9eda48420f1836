/*
 * Coordinates monitoring for one board. It owns a ThreadCollection of per-article monitors and,
 * for board-wide use, a ThreadTracer that filters and ranks candidates. CreateForBoard picks a
 * filter from the title or expression and allows two monitors with activity ranking.
 * CreateForArticle allows one monitor with no tracer, so nothing is switched automatically.
 * Candidate changes from the tracer flow into ThreadCollection.Maintain, and exits flow back to
 * the tracer through Migrate. Both workers are registered as inner workers of the manager.
 */
using System;
using System.Collections.Generic;
using Asynchrony.Workers;
using Nicort.Providers;
using Nicort.Providers.FilterStrategies;
using Nicort.Providers.RankingStrategies;

namespace Nicort.Providers
{
public class ThreadManager : ThreadManagerBase
{

	private readonly Service service;
	private readonly Board board;

	private readonly ThreadTracer tracer;
	private readonly ThreadCollection collection;

	// Properties
	private AtomicTimeSpan duration;

	public static ThreadManager CreateForBoard(Board board, string originalTitle, string filterExpression, ArticleDesc? initial)
	{
		// Supplying both a title and an expression is rejected. Supplying neither gives an
		// unconditional filter.
		if ((originalTitle != null) && (filterExpression != null))
			throw new ArgumentException();
		FilterStrategy filter;
		if (originalTitle != null)
			filter = new SimilarTitleFilter(board, originalTitle);
		else if (filterExpression != null)
			filter = new KeywordFilter(filterExpression);
		else
			filter = new UnconditionalFilter();
		RankingStrategy ranking = new ActivityRanking();
		return new ThreadManager(board, 2, filter, ranking, initial);
	}

	public static ThreadManager CreateForArticle(Board board, ArticleDesc article)
	{
		return new ThreadManager(board, 1, null, null, article);
	}

	private ThreadManager(Board board, int parallelism, FilterStrategy filter, RankingStrategy ranker, ArticleDesc? initial)
	{
		this.service = board.Service;
		this.board = board;

		// The collection must exist before Duration is assigned, because the setter reschedules
		// the collection's monitors.
		this.collection = new ThreadCollection(this, initial);
		this.MonitoringThreadCount = parallelism;
		this.RegisterInnerWorker(this.collection);

		this.Duration = TimeSpan.FromSeconds(15);
		this.UseRealtimeReader = true;

		// A tracer exists only when a filter or ranker is given, and that alone decides
		// AutoImmigrate.
		if ((filter != null) || (ranker != null))
		{
			this.tracer = new ThreadTracer(this, filter, ranker);
			this.tracer.OnChangeCandidates += tracer_OnChangeCandidates;
			this.RegisterInnerWorker(this.tracer);
		}
	}

	protected override void DestroyImmediately()
	{
	}

	public Service Service { get { return this.service; } }
	public Board Board { get { return this.board; } }

	/// <summary>
	/// The value is clamped into the service's read interval range; for example, 15 seconds with a
	/// 20-second minimum becomes 20. Every current monitor is then rescheduled, which applies
	/// random jitter.
	/// </summary>
	public TimeSpan Duration
	{
		get { return this.duration; }
		set
		{
			var newval = value;
			if (newval < this.service.MinimumReadInterval)
				newval = this.service.MinimumReadInterval;
			if (newval > this.service.MaximumReadInterval)
				newval = this.service.MaximumReadInterval;
			this.duration = newval;

			foreach (var monitor in this.collection.GetCollection())
				monitor.Reschedule();
		}
	}

	public bool UseRealtimeReader { get; set; }
	public int MonitoringThreadCount { get; private set; }

	public bool AutoImmigrate { get { return this.tracer != null; } }
	public bool Migrating { get { return (this.tracer != null) && this.tracer.Migrating; } }

	public Article[] GetMonitoringArticles()
	{
		return this.collection.ToArrayLocked(cell => cell.Article);
	}

	/// <summary>
	/// Without a tracer but with an initial article, only that key counts, whether or not its
	/// monitor is still running. Otherwise the live monitors are scanned.
	/// </summary>
	public bool IsMonitoring(ArticleKey key)
	{
		if (!this.AutoImmigrate)
		{
			if (this.collection.InitialArticle != null)
				return key == this.collection.InitialArticle.Value.Key;
		}
		foreach (ThreadMonitor monitor in this.collection.GetCollection())
		{
			if (monitor.Article.Key == key)
				return true;
		}
		return false;
	}

	private bool tracer_OnChangeCandidates(MonitoringArticle[] candidates)
	{
		return this.collection.Maintain(candidates);
	}

	internal void Migrate()
	{
		if (this.tracer != null)
			this.tracer.Migrate();
	}

	/// <summary>
	/// A null or empty list retrieves on every monitor and returns true. Otherwise each key
	/// triggers its first matching monitor, and the result is true only when every key was found.
	/// </summary>
	public bool Retrieve(ArticleKey[] targets)
	{
		if ((targets == null) || (targets.Length == 0))
		{
			foreach (ThreadMonitor monitor in this.collection.GetCollection())
				monitor.Retrieve();
			return true;
		}

		else
		{
			var hits = 0;
			foreach (var key in targets)
			{
				foreach (ThreadMonitor monitor in this.collection.GetCollection())
				{
					if (monitor.Article.Key == key)
					{
						monitor.Retrieve();
						hits++;
						break;
					}
				}
			}
			return hits == targets.Length;
		}
	}

	/// <summary>
	/// Entries are numbered from 1 in collection order. Entries with higher numbers from an
	/// earlier, larger report are left in place.
	/// </summary>
	public void ReportStatus(Dictionary<string, string> dict)
	{
		var i = 0;
		foreach (var cell in this.collection.GetCollection())
		{
			i++;
			dict["2ch:#" + i] = cell.Article.Title;

		}
	}

}

}
