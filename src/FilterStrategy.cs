/*
 * Declares the abstract filtering and ranking steps applied to candidate articles, and
 * MonitoringArticle, a value that pairs an article's listing info with an optional loaded Article.
 * Key, title, comment count and creation date always come from the info. The last comment number,
 * termination and GetArticle prefer the loaded entity when there is one. Equality compares keys
 * only.
 */
using System;
using System.Collections.Generic;

namespace Nicort.Providers
{
/* Filter Strategy */

public abstract class FilterStrategy
{
	public abstract IEnumerable<MonitoringArticle> FilterArticles(IEnumerable<MonitoringArticle> next);
}

/* Monitoring Article */

public struct MonitoringArticle : IEquatable<MonitoringArticle>
{

	public readonly ArticleInfo Info;
	public readonly Article Entity;

	public MonitoringArticle(ArticleInfo info, Article entity)
	{
		this.Info = info;
		this.Entity = entity;
	}

	public ArticleKey Key { get { return this.Info.Key; } }
	public string Title { get { return this.Info.Title; } }
	public int CommentCount { get { return this.Info.CommentCount; } }

	public int LastCommentNumber
	{
		// With no loaded entity, this falls back to the listing's comment count.
		get { if (this.Entity != null) return this.Entity.LastCommentNumber; else return this.Info.CommentCount; }
	}

	public DateTime? CreationDate { get { return this.Info.CreationDate; } }

	/// <summary>
	/// With no entity, termination is inferred from the listing: for example, a limit of 1000 and a
	/// count of 1000 gives true.
	/// </summary>
	public bool IsTerminated(Service service)
	{
		if (this.Entity != null)
			return this.Entity.IsTerminated;
		else
			return this.Info.CommentCount >= service.CommentCountLimit;
	}

	public bool Equals(MonitoringArticle other)
	{
		return this.Key == other.Key;
	}

	public override bool Equals(object obj)
	{
		if (!(obj is MonitoringArticle))
			return false;
		return this.Equals((MonitoringArticle)obj);
	}

	public override int GetHashCode()
	{
		return this.Info.GetHashCode();
	}

	/// <summary>
	/// Returns the loaded entity when present, so callers reuse it instead of asking the info for
	/// an article.
	/// </summary>
	public Article GetArticle()
	{
		if (this.Entity != null)
			return this.Entity;
		return this.Info.GetArticle();
	}

}

/* Ranking Strategy */

public abstract class RankingStrategy
{

	public abstract MonitoringArticle[] RankArticles(MonitoringArticle[] targets, MonitoringArticle[] prev, MonitoringArticle[] next);

}

}
