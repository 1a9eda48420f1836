/*
 * Orders candidate articles by how fast their comment counts grew between two menu snapshots.
 * RankArticles first computes a per-key velocity from prev and next, then UpdateArticleRank sorts
 * the targets by it. Every target's key must appear in next, because the sort looks each one up in
 * the velocity table.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Nicort.Providers.RankingStrategies
{
    class ActivityRanking : RankingStrategy
    {
        public override MonitoringArticle[] RankArticles(MonitoringArticle[] targets, MonitoringArticle[] prev, MonitoringArticle[] next)
        {
            if (targets.Length == 0) return targets;

            var velocity = this.GetArticleVelocity(prev, next);
            return this.UpdateArticleRank(targets, velocity);
        }


        /// <summary>
        /// Velocity is the comment count gained since prev, and an article absent from prev counts
        /// all its comments. Example: 120 then 135 comments gives 15, while a new article with 8
        /// comments gives 8. Duplicate keys in either array make ToDictionary throw.
        /// </summary>
        Dictionary<ArticleKey, int> GetArticleVelocity(MonitoringArticle[] _prev, MonitoringArticle[] _next)
        {
            var prev = _prev.ToDictionary(item => item.Key);
            var next = _next.ToDictionary(item => item.Key);

            Dictionary<ArticleKey, int> velocity = new Dictionary<ArticleKey, int>();

            foreach (var key in next.Keys)
            {
                if (prev.ContainsKey(key))
                {
                    int dv = next[key].CommentCount - prev[key].CommentCount;
                    velocity[next[key].Key] = dv;
                }
                else
                {
                    velocity[next[key].Key] = next[key].CommentCount;
                }
            }

            return velocity;
        }

        private MonitoringArticle[] UpdateArticleRank(MonitoringArticle[] targets, Dictionary<ArticleKey, int> velocity)
        {
            var list = targets.ToList();
            //  - 伸びているスレを検索結果に近づけて表示
            list.Sort((e1, e2) =>
            {
                // Sorts higher velocity first. Equal velocities put the earlier CreationDate
                // first, and dated articles ahead of undated ones.
                int c = -velocity[e1.Key].CompareTo(velocity[e2.Key]);
                if (c != 0) return c;
                if (e1.CreationDate.HasValue && e2.CreationDate.HasValue) return e1.CreationDate.Value.CompareTo(e2.CreationDate.Value);
                if (!e1.CreationDate.HasValue && !e2.CreationDate.HasValue) return 0;
                if (e1.CreationDate.HasValue) return -1;
                if (e2.CreationDate.HasValue) return 1;
                return 0;
            });

            Dictionary<MonitoringArticle, int> group = new Dictionary<MonitoringArticle, int>();
            group[list[0]] = 0;
            for (int i = 1; i < list.Count; i++)
            {
                int s = group[list[i - 1]];

                // 伸び == 前のアイテムと等しい場合
                if (velocity[list[i].Key] == velocity[list[i - 1].Key])
                {
                    group[list[i]] = s;
                }
                else
                {
                    group[list[i]] = i;
                }
            }
            
            
            return list.ToArray();
            
        }

    }
}
