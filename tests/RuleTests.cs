/*
 * Unit tests that need no server, comparing fixed inputs with expected results. They cover text
 * folding and filter expressions in FilterUtility, the title filter, the activity ranking, how a
 * ThreadCollection trims its members, and address parsing.
 */
using System;
using System.Linq;
using Nicort.Providers;
using Nicort.Providers.FilterStrategies;
using Nicort.Providers.RankingStrategies;
using Xunit;

namespace Nicort.Tests
{

public class RuleTests
{

	[Fact]
	public void NormalizeTextFoldsKanaWidthAndCase()
	{
		// Katakana is expected to fold to hiragana: the voicing mark on ガ is dropped and the small
		// ッ becomes a full-size つ.
		Assert.Equal("かつこう", FilterUtility.NormalizeText("ガッコウ"));
		// Full-width letters and letter case are expected to fold to one form, so the two
		// spellings compare equal. The test does not fix what that form is.
		Assert.Equal(FilterUtility.NormalizeText("ｐａｒｔ"), FilterUtility.NormalizeText("PART"));
	}

	[Fact]
	public void FilterCollectionEvaluatesOperators()
	{
		var titles = new[] { "東方 実況", "東方 雑談", "野球 実況" };
		// Each title is its own only search text and NormalizeText is applied to it, so the cases
		// below exercise the operators alone.
		Func<string, string[]> filter = expression => FilterUtility.FilterCollection(expression, titles, FilterUtility.NormalizeText, t => new[] { t }).ToArray();

		Assert.Equal(titles, filter(""));
		// Two bare words keep titles that match either word: the first two titles contain 東方, and
		// 野球 実況 contains neither word.
		Assert.Equal(new[] { "東方 実況", "東方 雑談" }, filter("東方 雑談"));
		Assert.Equal(new[] { "東方 実況" }, filter("東方 AND 実況"));
		Assert.Equal(new[] { "東方 実況", "東方 雑談", "野球 実況" }, filter("雑談 OR 実況"));
		// A leading minus, and a leading ! below, both exclude a word. Here 東方 must match and 実況
		// must not.
		Assert.Equal(new[] { "東方 雑談" }, filter("東方 -実況"));
		Assert.Equal(new[] { "野球 実況" }, filter("!東方"));
	}

	static readonly Service service = new Service();

	/// <summary>
	/// Thread numbers are Unix seconds an hour apart, so a smaller number is an older thread.
	/// </summary>
	static MonitoringArticle Item(string number, string title, int count)
	{
		return new MonitoringArticle(new ArticleInfo(service, new ArticleKey("127.0.0.1", "test", number), title, count), null);
	}

	[Fact]
	public void SimilarTitleFilterTakesNoYardstickFromTheRedZone()
	{
		var filter = new SimilarTitleFilter(new Board(service, "127.0.0.1", "test"), "テスト実況スレ Part1");
		var full = Item("1700003600", "テスト実況スレ Part2", 960);
		var far = Item("1700007200", "今日の晩ご飯を語るスレ", 10);
		// The input order is far, then full. The expected result keeps both items but puts the
		// 960-comment Part2 first.
		Assert.Equal(new[] { full, far }, filter.FilterArticles(new[] { far, full }));
	}

	[Fact]
	public void ActivityRankingPutsGrowthFirstThenTheOlderThread()
	{
		var prev = new[] { Item("1700000000", "a", 10), Item("1700003600", "b", 10), Item("1700007200", "c", 10) };
		var next = new[] { Item("1700000000", "a", 15), Item("1700003600", "b", 15), Item("1700007200", "c", 20) };
		// Growth from prev to next is a 5, b 5 and c 10, so c leads. The tie between a and b goes
		// to a, whose smaller number is older. The input order b, a, c shows that the result does
		// not follow it.
		var ranked = new ActivityRanking().RankArticles(new[] { next[1], next[0], next[2] }, prev, next);
		Assert.Equal(new[] { "c", "a", "b" }, ranked.Select(item => item.Title));
	}

	[Fact]
	public void MaintainDropsLowRanksAndMakesRoomForTheTopCandidate()
	{
		var manager = ThreadManager.CreateForBoard(new Board(service, "127.0.0.1", "test"), null, null, null);
		var items = "ABCDEF".Select(c => Item(((int)c).ToString(), c.ToString(), 1)).ToArray();
		Func<ThreadCollection, MonitoringArticle[], string> maintain = (collection, candidates) =>
		{
			collection.Maintain(candidates);
			return string.Concat(collection.GetCollection().Select(monitor => monitor.Article.Title));
		};

		var ranked = new ThreadCollection(manager, null);
		Assert.Equal("AB", maintain(ranked, new[] { items[0], items[1] }));
		// Of the six candidates only the first two, C and D, remain, so A and B, which ranked
		// last, are dropped.
		Assert.Equal("CD", maintain(ranked, new[] { items[2], items[3], items[4], items[5], items[0], items[1] }));

		var full = new ThreadCollection(manager, null);
		maintain(full, new[] { items[0], items[1] });
		// With A and B held and C ranked first, C takes a place and B leaves, while A stays even
		// though it ranks after C.
		Assert.Equal("AC", maintain(full, new[] { items[2], items[0], items[1] }));
	}

	[Fact]
	public void UriInfoParsesThreadAndBoardAddresses()
	{
		var thread = UriInfo.Parse("http://127.0.0.1:8080/test/read.cgi/news/1700000000/");
		Assert.Equal("127.0.0.1:8080", thread.Host);
		Assert.Equal("news", thread.Board);
		Assert.Equal("1700000000", thread.Thread);

		var board = UriInfo.Parse("http://127.0.0.1:8080/news/");
		Assert.Equal("news", board.Board);
		Assert.Equal("", board.Thread);

		var suffixed = UriInfo.Parse("http://127.0.0.1:8080/test/read.cgi/news/1700000000/l50");
		Assert.Equal("news", suffixed.Board);
		Assert.Equal("1700000000", suffixed.Thread);
		// The UriInfo in the BBS namespace is expected to read the same address the same way,
		// ignoring the l50 suffix.
		var bbs = Nicort.Providers.BBS.UriInfo.Parse("http://127.0.0.1:8080/test/read.cgi/news/1700000000/l50");
		Assert.Equal("news", bbs.Board);
		Assert.Equal("1700000000", bbs.Thread);

		// An address with a host but no board is refused with FormatException, which Program
		// reports before exiting with code 1.
		Assert.Throws<FormatException>(() => UriInfo.Parse("http://127.0.0.1:8080/"));
	}

}

}
