/*
 * Normalizes Japanese text for loose matching and filters a collection with a keyword expression.
 * NormalizeText converts text through the Visual Basic StrConv to lowercase, full-width hiragana.
 * It then folds each character through NormalizeChar, so voiced, semi-voiced and small kana
 * compare equal to their plain forms. FilterCollection splits the expression into tokens and
 * evaluates them left to right against each item's normalized strings, with AND, OR and negation
 * but no precedence. It yields the items that pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualBasic;

namespace Nicort
{

public static class FilterUtility
{

	private static char NormalizeChar(char ch)
	{
		if (ch == '－')
			return 'ー';
		// Characters outside the hiragana block, from small a to the semi-voiced mark, pass
		// through unchanged.
		if (ch < 'ぁ' || '゜' < ch)
			return ch;
		// Small vowels sit at odd codes just before their full forms, so this rounds up to the
		// even code: small a maps to a, and a stays a.
		if (('ぁ' <= ch) && (ch <= 'お'))
			return (char)((ch + 1 | 1) - 1);
		// Voiced kana follow their plain forms at even codes, so this rounds down to the odd code:
		// ga maps to ka.
		if (('が' <= ch) && (ch <= 'ご'))
			return (char)(ch - 1 | 1);
		if (('ざ' <= ch) && (ch <= 'ぞ'))
			return (char)(ch - 1 | 1);
		// The ha row comes in triples of plain, voiced and semi-voiced forms: pu is ha+8, and
		// 8/3*3 = 6 lands on fu.
		if (('は' <= ch) && (ch <= 'ぽ'))
			return (char)((ch - ('は')) / 3 * 3 + 'は');
		if (('ゃ' <= ch) && (ch <= 'よ'))
			return (char)((ch + 1 | 1) - 1);
		// The ta row is handled case by case because small tsu shifts the parity partway through
		// it, so no single arithmetic rule fits.
		switch (ch)
		{
			case 'だ':
				return 'た';
			case 'ぢ':
				return 'ち';
			case 'づ':
				return 'つ';
			case 'で':
				return 'て';
			case 'ど':
				return 'と';
			case 'ゔ':
				return 'う';
			case 'ゐ':
				return 'い';
			case 'ゑ':
				return 'え';
			case 'ゕ':
				return 'か';
			case 'ゖ':
				return 'け';
			case 'ゎ':
				return 'わ';
			case 'っ':
				return 'つ';
			case '゛':
				return ' ';
			case '゜':
				return ' ';
		}
		return ch;
	}

	public static string NormalizeText(string s)
	{
		// Full-width conversion also applies to ASCII, so a query and its target both end up in
		// the same width before the fold.
		s = Strings.StrConv(s, VbStrConv.Lowercase | VbStrConv.Wide | VbStrConv.Hiragana);
		// The builder is created only on the first changed character, so unchanged text is
		// returned without copying.
		System.Text.StringBuilder builder = null;
		int i = 0;
		int endIndex = s.Length;
		while (i < endIndex)
		{
			char newch = NormalizeChar(s[i]);
			if (newch != s[i])
			{
				if (builder == null)
					builder = new System.Text.StringBuilder(s);
				builder[i] = newch;
			}
			i += 1;
		}

		if (builder != null)
			return builder.ToString();
		return s;
	}

	public static IEnumerable<T> FilterCollection<T>(string filterText, IEnumerable<T> list, Func<string, string> normalizer, Func<T, string[]> selector)
	{
		// Splits on tab, space and ideographic space and drops empty tokens. "and" and "or" in any
		// case become uppercase operators. A leading '!' or '-' is kept while the rest of the
		// token is normalized.
		var tokens = filterText.Split(new[] {'\t', ' ', '　'}).Where(t => t.Length > 0).Select(t =>
		{
			if (IsFilterBinaryOperator(t))
				return t.ToUpper();
			if (IsFilterUnaryOperator(t[0]))
				return t[0] + normalizer(t.Substring(1));
			return normalizer(t);
		}).ToArray();
		// This is an iterator, so tokenizing and matching happen only when the result is
		// enumerated. With an empty filter every item passes.
		foreach (T e in list)
		{
			string[] arr = selector(e).Where(val => !string.IsNullOrEmpty(val)).Select(val => normalizer(val)).ToArray();
			bool success = true;
			bool next_negate = false;
			// Starting with AND against a true result makes the first keyword decide alone.
			bool next_and = true;
			bool next_or = false;
			foreach (string token in tokens)
			{
				// Operator words are recognized only when no operator is pending. A bare "-" means
				// AND NOT.
				if (!next_and && !next_or)
				{
					if (token == "AND")
					{
						next_and = true;
						continue;
					}
					else if (token == "OR")
					{
						next_or = true;
						continue;
					}
					else if (token == "-")
					{
						next_and = true;
						next_negate = true;
						continue;
					}
				}
				string keyword = token;
				if (token.Length >= 2)
				{
					switch (token[0])
					{
						case '!':
							next_negate = !next_negate;
							keyword = token.Substring(1);
							break;
						// A '-' prefix forces AND NOT, while '!' only negates and keeps whatever
						// joins it.
						case '-':
							if (!next_and && !next_or)
								next_and = true;
							next_negate = !next_negate;
							keyword = token.Substring(1);
							break;
					}
				}
				// Two keywords with no operator between them are ORed: "foo bar" passes items
				// containing either word.
				if (!next_and && !next_or)
					next_or = true;
				try
				{
					// This short-circuits: an AND on a false result or an OR on a true one cannot
					// change it. The finally block still clears the pending flags.
					if (next_and && !success)
						continue;
					else if (next_or && success)
						continue;
					// A hit is any normalized string containing the keyword, flipped by negation.
					bool hit = !(next_negate == Array.Exists(arr, val => val.Contains(keyword)));
					if (next_and) success &= hit;
					if (next_or) success |= hit;
				}
				finally
				{
					next_negate = false;
					next_and = false;
					next_or = false;
				}
			}
			if (success)
				yield return e;
		}
	}

	private static bool IsFilterBinaryOperator(string s)
	{
		if (string.Equals(s, "and", StringComparison.OrdinalIgnoreCase))
			return true;
		if (string.Equals(s, "or", StringComparison.OrdinalIgnoreCase))
			return true;
		return false;
	}

	private static bool IsFilterUnaryOperator(char ch)
	{
		if ((ch == '!') || (ch == '-'))
		{
			return true;
		}
		return false;
	}

	public static IEnumerable<T> FilterCollection<T>(string filterText, IEnumerable<T> list, Func<T, string[]> selector)
	{
		// This overload only lowercases and applies no kana folding.
		return FilterCollection(filterText, list, text => text.ToLower(), selector);
	}

}

}
