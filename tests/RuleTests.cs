using System;
using System.Linq;
using Nicort.Providers;
using Xunit;

namespace Nicort.Tests
{

public class RuleTests
{

	[Fact]
	public void NormalizeTextFoldsKanaWidthAndCase()
	{
		Assert.Equal("かつこう", FilterUtility.NormalizeText("ガッコウ"));
		Assert.Equal(FilterUtility.NormalizeText("ｐａｒｔ"), FilterUtility.NormalizeText("PART"));
	}

	[Fact]
	public void FilterCollectionEvaluatesOperators()
	{
		var titles = new[] { "東方 実況", "東方 雑談", "野球 実況" };
		Func<string, string[]> filter = expression => FilterUtility.FilterCollection(expression, titles, FilterUtility.NormalizeText, t => new[] { t }).ToArray();

		Assert.Equal(titles, filter(""));
		Assert.Equal(new[] { "東方 実況", "東方 雑談" }, filter("東方 雑談"));
		Assert.Equal(new[] { "東方 実況" }, filter("東方 AND 実況"));
		Assert.Equal(new[] { "東方 実況", "東方 雑談", "野球 実況" }, filter("雑談 OR 実況"));
		Assert.Equal(new[] { "東方 雑談" }, filter("東方 -実況"));
		Assert.Equal(new[] { "野球 実況" }, filter("!東方"));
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

		Assert.Throws<FormatException>(() => UriInfo.Parse("http://127.0.0.1:8080/"));
	}

}

}
