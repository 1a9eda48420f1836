using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;

namespace Nicort.Providers
{

public class Board
{

	/// <summary>
	/// A subject.txt line: "NUMBER.dat&lt;&gt;TITLE (COUNT)".
	/// </summary>
	private static readonly Regex re = new Regex(@"^(?<thread>[0-9]+)\.dat<>(?<title>.*) \((?<count>[0-9]+)\)\r?$", RegexOptions.ExplicitCapture);

	private readonly Service service;
	private readonly string host;
	private readonly string name;

	public Board(Service service, string host, string name)
	{
		this.service = service;
		this.host = host;
		this.name = name;
	}

	public Service Service { get { return this.service; } }
	public string Host { get { return this.host; } }
	public string Name { get { return this.name; } }

	/// <summary>
	/// Reads the board's thread list; when the server gives no answer in time, the menu has no
	/// response. Other failures throw.
	/// </summary>
	public BoardSnapshot CreateSnapshot()
	{
		byte[] data;
		HttpStatusCode status;
		try
		{
			data = this.service.Fetch("http://" + this.host + "/" + this.name + "/subject.txt", 0, false, out status);
		}
		catch (WebException ex) when (ex.Status == WebExceptionStatus.Timeout)
		{
			return new BoardSnapshot(new ArticleMenu(new ArticleInfo[0], false));
		}

		var items = new List<ArticleInfo>();
		foreach (var line in Service.Encoding.GetString(data).Split('\n'))
		{
			var match = re.Match(line);
			if (match.Success)
			{
				var key = new ArticleKey(this.host, this.name, match.Groups["thread"].Value);
				items.Add(new ArticleInfo(this.service, key, match.Groups["title"].Value, int.Parse(match.Groups["count"].Value)));
			}
		}
		return new BoardSnapshot(new ArticleMenu(items.ToArray(), true));
	}

}

public class BoardSnapshot
{

	private readonly ArticleMenu menu;

	internal BoardSnapshot(ArticleMenu menu)
	{
		this.menu = menu;
	}

	public ArticleMenu Menu { get { return this.menu; } }

}

/// <summary>
/// The board's threads in the order of its subject.txt.
/// </summary>
public class ArticleMenu : IEnumerable<ArticleInfo>
{

	private readonly ArticleInfo[] items;
	private readonly bool hasResponse;

	internal ArticleMenu(ArticleInfo[] items, bool hasResponse)
	{
		this.items = items;
		this.hasResponse = hasResponse;
	}

	public bool HasResponse { get { return this.hasResponse; } }

	public IEnumerator<ArticleInfo> GetEnumerator()
	{
		return ((IEnumerable<ArticleInfo>)this.items).GetEnumerator();
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
		return this.GetEnumerator();
	}

}

/// <summary>
/// One line of a board's thread list. Two items are equal when key, title and count are; the
/// hash follows the key alone.
/// </summary>
public struct ArticleInfo
{

	private readonly Service service;
	public readonly ArticleKey Key;
	public readonly string Title;
	public readonly int CommentCount;

	internal ArticleInfo(Service service, ArticleKey key, string title, int commentCount)
	{
		this.service = service;
		this.Key = key;
		this.Title = title;
		this.CommentCount = commentCount;
	}

	/// <summary>
	/// A thread's number is its creation time in Unix seconds.
	/// </summary>
	public DateTime? CreationDate
	{
		get
		{
			long seconds;
			if (!long.TryParse(this.Key.Number, out seconds))
				return null;
			return DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime;
		}
	}

	public Article GetArticle()
	{
		return this.service.GetArticle(new ArticleDesc(this.Key, this.Title));
	}

	public override bool Equals(object obj)
	{
		return (obj is ArticleInfo) && (this == (ArticleInfo)obj);
	}

	public override int GetHashCode()
	{
		return this.Key.GetHashCode();
	}

	public static bool operator ==(ArticleInfo x, ArticleInfo y)
	{
		return (x.Key == y.Key) && (x.Title == y.Title) && (x.CommentCount == y.CommentCount);
	}

	public static bool operator !=(ArticleInfo x, ArticleInfo y)
	{
		return !(x == y);
	}

}

}
