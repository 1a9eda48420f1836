/*
 * Filter strategies that narrow a sequence of MonitoringArticle items before ranking.
 * SimilarTitleFilter scores each article's title against one fixed title. Both titles pass through
 * NormalizeText, and calcCrossSimilarity combines two directional bigram scores with a
 * keyword-mismatch penalty. FilterArticles then sorts by that score and drops articles far below
 * the best one still under the comment redzone. UnconditionalFilter passes everything through, and
 * KeywordFilter leaves matching to FilterUtility.FilterCollection, using titles only.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;

namespace Nicort.Providers.FilterStrategies
{
    class SimilarTitleFilter : FilterStrategy
    {
        private readonly Service service;
        private readonly Board board;
        private readonly string original;

     
        /// <summary>
        /// Holds three stages of one title: the raw text, the FilterUtility result that
        /// getSpecialFactor searches for keywords, and the fully stripped form that bigram matching
        /// uses.
        /// </summary>
        struct NormalizedText
        {
            public string Original;
            public string Filtered;
            public string Normalized;

            public NormalizedText(string o, string f, string n)
            {
                Original = o;
                Filtered = f;
                Normalized = n;
            }

            /// <summary>
            /// Lets calcNgramSimilarity receive the Normalized form wherever it expects a string.
            /// </summary>
            public static implicit operator String(NormalizedText t)
            {
                return t.Normalized;
            }
        }
        /// <summary>
        /// Blanks each listed bracket, digit, symbol and CJK character, lowers ASCII capitals, then
        /// deletes fixed phrases and every space. Titles that differ only in those characters
        /// therefore reduce to the same string.
        /// </summary>
        static NormalizedText NormalizeText(string text)
        {
            var filteredText = FilterUtility.NormalizeText(text);

            StringBuilder filteredBuilder = new StringBuilder(filteredText);
            for (int i = 0; i < filteredBuilder.Length; i++)
            {
                char c = filteredBuilder[i];
                switch (c)
                {
                    case '(': 
                    case ')': 
                    case '0': 
                    case '1': 
                    case '2': 
                    case '3': 
                    case '4': 
                    case '5': 
                    case '6': 
                    case '7': 
                    case '8': 
                    case '9': 
                    case '<': 
                    case '>': 
                    case '[': 
                    case ']': 
                    case '‥': 
                    case '…': 
                    case '◆': 
                    case '◇': 
                    case '★': 
                    case '☆': 
                    case '〈': 
                    case '〉': 
                    case '《': 
                    case '》': 
                    case '「': 
                    case '」': 
                    case '『': 
                    case '』': 
                    case '【': 
                    case '】': 
                    case '〔': 
                    case '〕': 
                    case '・': 
                    case '第': 
                    case '話': 
                    case '（': 
                    case '）': 
                    case '０': 
                    case '１': 
                    case '２': 
                    case '３': 
                    case '４': 
                    case '５': 
                    case '６': 
                    case '７': 
                    case '８': 
                    case '９': 
                    case '＜': 
                    case '＞': 
                    case '［': 
                    case '］': 
                    case '｛': 
                    case '｝':
                        filteredBuilder[i] = ' ';
                        break;
                }

                if ('A' <= c && c <= 'Z')
                {
                    filteredBuilder[i] = (char)(c - 'A' + 'a');
                }
            }

            
            filteredBuilder.Replace("無断", "");
            filteredBuilder.Replace("転載", "");
            filteredBuilder.Replace("禁止", "");
            filteredBuilder.Replace("[]", "");
            filteredBuilder.Replace("©", "");
            filteredBuilder.Replace("&#169;", "");
            filteredBuilder.Replace("2ch.net", "");
            // Runs after the character pass so the spaces it produced are removed too, joining
            // what remains into one run of text.
            filteredBuilder.Replace(" ", "").Replace("\u3000", "");
            // FilterUtility has already lowered and widened the text, so "Part" and "PART" arrive
            // as full-width "ｐａｒｔ".
            filteredBuilder.Replace("ｐａｒｔ", "");
            filteredBuilder.Replace("修正", "");

            return new NormalizedText(text, filteredText, filteredBuilder.ToString());
        }
        
        /// <summary>
        /// board supplies the Service whose CommentCountLimit sets the redzone in FilterArticles;
        /// original is the title every candidate is scored against.
        /// </summary>
        public SimilarTitleFilter(Board board, string original)
        {
            this.service = board.Service;
            this.board = board;
            this.original = original;
        }


        public override IEnumerable<MonitoringArticle> FilterArticles(IEnumerable<MonitoringArticle> next)
        {
            NormalizedText title = NormalizeText(this.original);

            var list = next
                .Select(a => new { reference = a, similarity = calcCrossSimilarity(title, NormalizeText(a.Title)) })
                .OrderByDescending(item => item.similarity)
                .ToList();


            // With fewer than two candidates nothing is dropped. Otherwise the reference is the
            // highest-scoring article whose LastCommentNumber is under 95% of the limit.
            // Higher-scoring articles past the redzone stay, and if no article is under it the
            // list is kept whole.
            if (list.Count >= 2)
            {
                double th = 0;
                int redzone = service.CommentCountLimit * 95 / 100;
                var item = list.FirstOrDefault(item2 => item2.reference.LastCommentNumber < redzone );
                if (item != null)
                {
                    // Keeps scores of at least 81% of the reference. Example: CommentCountLimit
                    // 1000 gives redzone 950; if the best article under it scores 0.8, th is 0.648
                    // and every lower score is removed.
                    th = item.similarity * 0.9 * 0.9;
                    list.RemoveAll(item2 => item2.similarity < th);
                }
            }

            return list.Select(item => item.reference);
        }



        /// <summary>
        /// The geometric mean of both directions marks down a short title wholly contained in a
        /// long one, since only one direction scores high; the keyword factor then scales the
        /// result.
        /// </summary>
        static double calcCrossSimilarity(NormalizedText s1, NormalizedText s2)
        {
            double ratio1 = calcNgramSimilarity(s1, s2);
            double ratio2 = calcNgramSimilarity(s2, s1);
            double ratio = Math.Sqrt(ratio1 * ratio2) * getSpecialFactor(s1.Filtered, s2.Filtered);

            return ratio;
        }
        /// <summary>
        /// Gives the share of original's bigrams found anywhere in value, weighted linearly from
        /// 1.15 for the first bigram to 0.85 for the last. Example: with three bigrams the weights
        /// are 1.15, 1.0 and 0.85; finding only the first gives 1.15 / 3 ≈ 0.383, and finding all
        /// gives 1.0. A string under two characters has no bigrams and scores 0.
        /// </summary>
        static double calcNgramSimilarity(string original, string value)
        {
            var list = ToNgram(original, 2);
            int max_s = list.Count();
            int sum_s = 0;
            double sum = 0;

            foreach (var s in list)
            {
                if (value.IndexOf(s) >= 0)
                {
                    double x = 1.0;
                                        
                    if (max_s >= 2)
                    {
                        x = 1.15 - 0.3 * sum_s / (max_s - 1);
                    }

                    sum += x;
                }
                sum_s++;
            }
            sum /= (Math.Max(1, max_s));

            return sum;
        }

        /// <summary>
        /// Each listed keyword found in exactly one of the two texts multiplies the score by 0.8,
        /// so all seven mismatching reduce it to about 0.21.
        /// </summary>
        static double getSpecialFactor(string original, string value)
        {

            return 1.0 
                    * getFactorIfExistKeyword(original, value, "酒")
                    * getFactorIfExistKeyword(original, value, "専用")
                    * getFactorIfExistKeyword(original, value, "雑談")
                    * getFactorIfExistKeyword(original, value, "またーり")
                    * getFactorIfExistKeyword(original, value, "ｓａｇｅ")
                    * getFactorIfExistKeyword(original, value, "あにめ")
                    * getFactorIfExistKeyword(original, value, "ｂｓ１１");
        }

        static double getFactorIfExistKeyword(string s1, string s2, string keyword)
        {
            var x1 = s1.Contains(keyword);
            var x2 = s2.Contains(keyword);

            return x1 == x2 ? 1.0: 0.8;                            
        }

        /// <summary>
        /// A string shorter than n yields nothing. As an iterator it is rebuilt on each
        /// enumeration, which calcNgramSimilarity does twice.
        /// </summary>
        static IEnumerable<string> ToNgram(string s, int n)
        {
            for (int i = 0; i <= s.Length - n; i++)
            {
                yield return s.Substring(i, n);
            }
        }
    }
    

    /// <summary>
    /// Returns the incoming sequence unchanged, so every article reaches ranking.
    /// </summary>
    class UnconditionalFilter : FilterStrategy
    {
        public override IEnumerable<MonitoringArticle> FilterArticles(IEnumerable<MonitoringArticle> next)
        {
            return next;
        }
    }


    class KeywordFilter : FilterStrategy
    {
        public KeywordFilter(string filterExpression)
        {
            this.Expression = filterExpression;
        }

        readonly string Expression;
        

        public override IEnumerable<MonitoringArticle> FilterArticles(IEnumerable<MonitoringArticle> next)
        {
            return FilterUtility.FilterCollection(Expression, next, FilterUtility.NormalizeText, entry => new[] { entry.Title });
        }

    }
}
