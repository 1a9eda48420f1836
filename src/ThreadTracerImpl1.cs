/*
 * Ranks a board's articles by how many comments each gained between two snapshots, pushes each
 * rank onto the matching thread monitor, and returns every article in rank order. GetCandidates
 * computes the velocities and then ranks them. Ranking compares each monitor's article key against
 * every ranked article. A monitor whose rank number drops is rescheduled.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Nicort.Providers
{
    class ThreadTracerImpl1 : ThreadTracer
    {
        public ThreadTracerImpl1(ThreadManager manager)
            : base(manager)
        {
        }

        protected override ArticleInfo[] GetCandidates(Dictionary<ArticleKey, ArticleInfo> prev, Dictionary<ArticleKey, ArticleInfo> next)
        {
            var velocity = GetArticleVelocity(prev, next);
            var result = UpdateArticleRank(velocity);
            return result;
        }

        /// <summary>
        /// Keys are the ArticleInfo objects from the newer snapshot, so the ranking step can read
        /// both the key and the comment count from one entry.
        /// </summary>
        private Dictionary<ArticleInfo, int> GetArticleVelocity(Dictionary<ArticleKey, ArticleInfo> prev, Dictionary<ArticleKey, ArticleInfo> next)
        {
            // 前回から今回までの増分を列挙する
            var velocity = new Dictionary<ArticleInfo, int>();
            foreach (var key in next.Keys)
            {
                // An article missing from the previous snapshot gets -1, which places it below any
                // article whose count stayed the same or grew.
                if (prev.ContainsKey(key))
                {
                    // 今回
                    velocity[next[key]] = next[key].CommentCount - prev[key].CommentCount;
                }
                else
                {
                    // 新規追加
                    velocity[next[key]] = -1;
                }
            }
            return velocity;
        }

        private ArticleInfo[] UpdateArticleRank(Dictionary<ArticleInfo, int> velocity)
        {
            // 増分で降順ソートする
            var ordering = velocity.Keys.ToList();
            // Negating CompareTo sorts from largest growth to smallest. List.Sort is unstable, so
            // equal velocities come out in no fixed order.
            ordering.Sort((e1, e2) => -velocity[e1].CompareTo(velocity[e2]));

            if (ordering.Count == 0)
            {
                return new ArticleInfo[0];
            }

            // 多い順に順位を与える (同じ伸びの場合は、同じ順位)
            var ranking = new Dictionary<ArticleInfo, int>();
            ranking[ordering[0]] = 0;
            // Tied velocities share the earlier rank, and the next distinct velocity takes its
            // list index. For example, velocities 5, 5, 3 give ranks 0, 0, 2.
            for (int i = 1; i < ordering.Count; i++)
            {
                var rank = ranking[ordering[i - 1]];
                if (velocity[ordering[i]] == velocity[ordering[i - 1]])
                {
                    ranking[ordering[i]] = rank;
                }
                else
                {
                    ranking[ordering[i]] = i;
                }
            }

            // A monitor whose article is not in the new snapshot keeps its old rank.
            foreach (var tm in manager.GetMonitorList())
            {
                foreach (var article in ranking)
                {
                    if (article.Key.Key == tm.Article.Key)
                    {
                        var last = tm.Rank;
                        tm.Rank = article.Value;
                        // A lower number means a better rank, so only a climb triggers a
                        // reschedule.
                        if (article.Value < last)
                        {
                            tm.Reschedule();
                        }
                        break;
                    }
                }
            }

            return ordering.ToArray();
        }
    }
}
