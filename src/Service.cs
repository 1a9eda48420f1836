using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Nicort.Providers
{

/// <summary>
/// A 2ch-style board service: its limits, and the one Article made for each thread.
/// </summary>
public class Service
{

	/// <summary>
	/// Board files (subject.txt and dat files) are Shift_JIS.
	/// </summary>
	internal static readonly Encoding Encoding = Encoding.GetEncoding("shift_jis");

	private readonly Dictionary<ArticleKey, Article> articles = new Dictionary<ArticleKey, Article>();
	private TimeSpan timeout = TimeSpan.FromSeconds(10);

	public int CommentCountLimit { get { return 1000; } }
	public TimeSpan MinimumReadInterval { get { return TimeSpan.FromSeconds(5); } }
	public TimeSpan MaximumReadInterval { get { return TimeSpan.FromSeconds(60); } }

	/// <summary>
	/// How long a request waits for the server's answer before it counts as a timeout.
	/// </summary>
	public TimeSpan Timeout
	{
		get { return this.timeout; }
		set { this.timeout = value; }
	}

	/// <summary>
	/// Returns the one Article for the desc's key, made on the first call.
	/// </summary>
	public Article GetArticle(ArticleDesc desc)
	{
		lock (this.articles)
		{
			Article article;
			if (!this.articles.TryGetValue(desc.Key, out article))
			{
				article = new Article(this, desc);
				this.articles.Add(desc.Key, article);
			}
			return article;
		}
	}

	public Article FindArticle(ArticleKey key)
	{
		lock (this.articles)
		{
			Article article;
			this.articles.TryGetValue(key, out article);
			return article;
		}
	}

	/// <summary>
	/// Reads the file at uri, from byte offset on when offset is above zero. An answer other than
	/// 2xx, or none in time, throws WebException.
	/// </summary>
	internal byte[] Fetch(string uri, long offset, bool realtime, out HttpStatusCode status)
	{
		var request = (HttpWebRequest)WebRequest.Create(uri);
		request.Timeout = (int)this.timeout.TotalMilliseconds;
		request.ReadWriteTimeout = request.Timeout;
		if (realtime)
			request.Headers[HttpRequestHeader.CacheControl] = "no-cache";
		if (offset > 0)
			request.AddRange(offset);
		using (var response = (HttpWebResponse)request.GetResponse())
		using (var stream = response.GetResponseStream())
		using (var buffer = new MemoryStream())
		{
			stream.CopyTo(buffer);
			status = response.StatusCode;
			return buffer.ToArray();
		}
	}

}

/// <summary>
/// Names a thread by host, board and thread number.
/// </summary>
public struct ArticleKey : IEquatable<ArticleKey>
{

	public readonly string Host;
	public readonly string Board;
	public readonly string Number;

	public ArticleKey(string host, string board, string number)
	{
		this.Host = host;
		this.Board = board;
		this.Number = number;
	}

	public bool Equals(ArticleKey other)
	{
		return (this.Host == other.Host) && (this.Board == other.Board) && (this.Number == other.Number);
	}

	public override bool Equals(object obj)
	{
		return (obj is ArticleKey) && this.Equals((ArticleKey)obj);
	}

	public override int GetHashCode()
	{
		return this.ToString().GetHashCode();
	}

	public override string ToString()
	{
		return this.Host + "/" + this.Board + "/" + this.Number;
	}

	public static bool operator ==(ArticleKey x, ArticleKey y)
	{
		return x.Equals(y);
	}

	public static bool operator !=(ArticleKey x, ArticleKey y)
	{
		return !x.Equals(y);
	}

}

/// <summary>
/// A thread to follow; Title may be null.
/// </summary>
public struct ArticleDesc
{

	public readonly ArticleKey Key;
	public readonly string Title;

	public ArticleDesc(ArticleKey key, string title)
	{
		this.Key = key;
		this.Title = title;
	}

}

}
