using System;
using Nicort.Providers;

namespace Example
{

/// <summary>
/// Does the host program's part: follows the thread or board that URL names and prints what the
/// manager reports, until Enter or the end of input.
/// </summary>
static class Program
{

	static int Main(string[] args)
	{
		string title = null;
		string expression = null;
		if ((args.Length == 3) && (args[1] == "--title"))
			title = args[2];
		else if ((args.Length == 3) && (args[1] == "--filter"))
			expression = args[2];
		else if (args.Length != 1)
		{
			Console.Error.WriteLine("usage: Example.exe URL [--title TITLE | --filter EXPRESSION]");
			return 2;
		}

		UriInfo uri;
		try
		{
			uri = UriInfo.Parse(args[0]);
		}
		catch (FormatException ex)
		{
			Console.Error.WriteLine(ex.Message);
			return 1;
		}

		var service = new Service();
		var board = new Board(service, uri.Host, uri.Board);
		ArticleDesc? initial = null;
		if (uri.Thread != "")
			initial = new ArticleDesc(new ArticleKey(uri.Host, uri.Board, uri.Thread), null);

		ThreadManager manager;
		if ((initial != null) && (title == null) && (expression == null))
			manager = ThreadManager.CreateForArticle(board, initial.Value);
		else
			manager = ThreadManager.CreateForBoard(board, title, expression, initial);

		manager.OnJoinArticle += article => Console.WriteLine("join: {0} {1}", article.Key, article.Title);
		manager.OnExitArticle += article => Console.WriteLine("exit: {0} {1}", article.Key, article.Title);
		manager.OnUpdateMonitoringStatus += (candidates, monitorings) =>
		{
			foreach (var candidate in candidates)
				Console.WriteLine("candidate: {0} {1} ({2})", candidate.Key, candidate.Title, candidate.CommentCount);
			foreach (var article in monitorings)
				Console.WriteLine("monitoring: {0} {1}", article.Key, article.Title);
		};
		manager.OnReceiveComment += (sender, article, archive) =>
		{
			foreach (var comment in archive)
				Console.WriteLine("{0} {1}: {2}: {3}", article.Key, comment.Number, comment.Name, comment.Body);
		};
		manager.OnRetrieveDone += (article, archive, error) =>
		{
			if (error != null)
				Console.WriteLine("read error: {0}: {1}", article.Key, error.Message);
		};
		manager.OnTimeout += (article, count) => Console.WriteLine("timeout: {0} ({1})", article.Key, count);
		manager.OnMenuTimeout += (menuBoard, count) => Console.WriteLine("menu timeout: {0}/{1} ({2})", menuBoard.Host, menuBoard.Name, count);

		manager.Start();
		Console.ReadLine();
		manager.Shutdown();
		// Shutdown() does not wait for the reader threads: exiting here ends them quietly, where
		// Mono would abort them at the end of Main.
		Environment.Exit(0);
		return 0;
	}

}

}
