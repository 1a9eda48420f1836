/*
 * Picks candidate articles by how closely their titles resemble one reference article. The
 * reference is the first article reported through the join event. Titles are normalized and scored
 * by shared character trigrams. Each monitor's rank is set to its article's position in the
 * similarity ordering, and the two best matches are returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualBasic;

namespace Nicort.Providers
{
    class ThreadTracerImpl2 : ThreadTracer
    {
        /// <summary>
        /// This is set by the first join only, and later joins leave it unchanged.
        /// </summary>
        private Article ainfo = null;

        public ThreadTracerImpl2(ThreadManager manager)
            : base(manager)
        {
            manager.OnJoinArticle += new ArticleHandler(manager_OnJoinArticle);
            manager.OnDropArticle += new ArticleHandler(manager_OnDropArticle);
        }

        void manager_OnJoinArticle(Article article)
        {
            if ( ainfo == null)
            {
                ainfo = article;
            }
        }

        void manager_OnDropArticle(Article article)
        {
            var list = manager.Board.Articles;
            string replace_title = NormalizeTitleText(ainfo.Title);

            var q = (from a in list where a.Key != article.Key && a.CommentCount < 500 orderby calcSimilarity(NormalizeTitleText(a.Title), replace_title) descending select a).First();
        }

        protected override ArticleInfo[] GetCandidates(Dictionary<ArticleKey, ArticleInfo> prev, Dictionary<ArticleKey, ArticleInfo> next)
        {
            // No candidates can be chosen until some article has joined and become the reference.
            if ( ainfo == null)
            {
                return new ArticleInfo[0];
            }

            // Articles with 990 or more comments are left out.
            var list = next.Values.Where(a => a.CommentCount < 990).ToArray();
            string replace_title = NormalizeTitleText(ainfo.Title);

            var q = (from a in list orderby calcSimilarity(NormalizeTitleText(a.Title), replace_title) descending select a).ToList();
            var q_keys = (from item in q select item.Key).ToList();

            foreach (ThreadMonitor tm in manager.GetMonitorList())
            {
                // IndexOf returns -1 for a monitor whose article was filtered out or is absent
                // from the snapshot.
                tm.Rank = q_keys.IndexOf(tm.Article.Key);
            }

            if (q.Count() > 2)
            {
                q.RemoveRange(2, q.Count() - 2);
            }
            return q.ToArray();
        }

        // 類似度
        private double calcSimilarity(string s1, string s2)
        {
            int n = 0;

            // Counts the trigrams of s1 that occur anywhere in s2. For example, "abcd" against
            // "abcx" matches only "abc", giving 1 / (4 + 4) = 0.125.
            foreach (string s in ToNgram(s1, 3))
            {
                if (s2.Contains(s))
                {
                    n++;
                }
            }
            return ((double)n) / (s1.Length + s2.Length);
        }
        private IEnumerable<string> ToNgram(string s, int n)
        {
            for (int i = 0; i <= s.Length - n; i++)
            {
                yield return s.Substring(i, n);
            }
        }

        private string NormalizeTitleText(string s)
        {
            // Removing half-width and ideographic spaces, then converting to lowercase, full-width
            // and hiragana, lets titles that differ only in spacing, letter case, character width
            // or kana script compare equal.
            s = s.Replace(" ", "");
            s = s.Replace("\u3000", "");
            return Strings.StrConv(s, VbStrConv.Lowercase | VbStrConv.Wide | VbStrConv.Hiragana);
        }

    }
}
