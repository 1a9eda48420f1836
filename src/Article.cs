using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net;
using System.Threading;

namespace Nicort.Providers
{

public delegate void ArchiveHandler<T>(T sender, Article article, CommentArchive archive);

/// <summary>
/// A thread on a board, and how far its comments have been read.
/// </summary>
public class Article
{

	private readonly Service service;
	private readonly ArticleKey key;
	private volatile string title;
	private volatile int lastCommentNumber;
	private int terminatedRaised;

	public event ArticleHandler OnTerminated;

	internal Article(Service service, ArticleDesc desc)
	{
		this.service = service;
		this.key = desc.Key;
		this.title = desc.Title;
	}

	internal Service Service { get { return this.service; } }
	public ArticleKey Key { get { return this.key; } }
	public string Title { get { return this.title; } }
	public int LastCommentNumber { get { return this.lastCommentNumber; } }
	public bool IsTerminated { get { return this.lastCommentNumber >= this.service.CommentCountLimit; } }

	public ArticleReader CreateReader(bool realtime)
	{
		return new ArticleReader(this, realtime);
	}

	/// <summary>
	/// Raises OnTerminated once, when the comments read reach the service's limit.
	/// </summary>
	internal void Update(string title, int lastCommentNumber)
	{
		if (!string.IsNullOrEmpty(title))
			this.title = title;
		this.lastCommentNumber = lastCommentNumber;
		if (this.IsTerminated && (Interlocked.Exchange(ref this.terminatedRaised, 1) == 0))
		{
			var ev = this.OnTerminated;
			if (ev != null) ev(this);
		}
	}

}

/// <summary>
/// Reads an article's dat file, asking only for the bytes past the whole lines already read.
/// </summary>
public class ArticleReader : IDisposable
{

	private readonly Article article;
	private readonly bool realtime;
	private long offset;

	internal ArticleReader(Article article, bool realtime)
	{
		this.article = article;
		this.realtime = realtime;
	}

	/// <summary>
	/// Returns the new comments, or null when the thread is gone (404). No answer in time throws
	/// TimeoutException; other failures throw WebException.
	/// </summary>
	public CommentArchive GetNewComments()
	{
		var key = this.article.Key;
		var uri = "http://" + key.Host + "/" + key.Board + "/dat/" + key.Number + ".dat";
		byte[] data;
		HttpStatusCode status;
		try
		{
			data = this.article.Service.Fetch(uri, this.offset, this.realtime, out status);
		}
		catch (WebException ex)
		{
			if (ex.Status == WebExceptionStatus.Timeout)
				throw new TimeoutException(ex.Message, ex);
			var response = ex.Response as HttpWebResponse;
			if ((response != null) && (response.StatusCode == HttpStatusCode.NotFound))
				return null;
			if ((response != null) && (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable))
				return new CommentArchive(new List<Comment>());
			throw;
		}

		// A partial answer continues after the comments read; any other is the whole file, whose
		// comments up to LastCommentNumber are skipped.
		var number = 0;
		if (status == HttpStatusCode.PartialContent)
			number = this.article.LastCommentNumber;
		else
			this.offset = 0;

		var comments = new List<Comment>();
		string title = null;
		var start = 0;
		int end;
		while ((end = Array.IndexOf(data, (byte)'\n', start)) >= 0)
		{
			var fields = Service.Encoding.GetString(data, start, end - start).TrimEnd('\r').Split(new[] { "<>" }, StringSplitOptions.None);
			number++;
			if ((number == 1) && (fields.Length > 4))
				title = fields[4];
			if (number > this.article.LastCommentNumber)
				comments.Add(new Comment(number, fields));
			start = end + 1;
		}
		this.offset += start;
		this.article.Update(title, number);
		return new CommentArchive(comments);
	}

	/// <summary>
	/// Forgets the offset, so the next read takes the whole file.
	/// </summary>
	public void Reset()
	{
		this.offset = 0;
	}

	public void Dispose()
	{
	}

}

/// <summary>
/// The comments that one read brought, in order.
/// </summary>
public class CommentArchive : ReadOnlyCollection<Comment>
{

	internal CommentArchive(IList<Comment> comments)
		: base(comments)
	{
	}

}

/// <summary>
/// One dat line: "name&lt;&gt;mail&lt;&gt;date&lt;&gt;body&lt;&gt;title".
/// </summary>
public class Comment
{

	public readonly int Number;
	public readonly string Name;
	public readonly string Mail;
	public readonly string Date;
	public readonly string Body;

	internal Comment(int number, string[] fields)
	{
		this.Number = number;
		this.Name = fields[0];
		this.Mail = (fields.Length > 1) ? fields[1] : "";
		this.Date = (fields.Length > 2) ? fields[2] : "";
		this.Body = (fields.Length > 3) ? fields[3] : "";
	}

}

}
