/*
 * Runs a background loop that polls a board's article menu and republishes a ranked list of
 * candidate threads whenever the menu changes. DoKeepThread takes snapshots until the menu
 * responds and wraps each entry as a MonitoringArticle. When the list differs from the previous
 * poll, KeepThread filters and ranks it and raises OnChangeCandidates. Between polls the loop
 * waits on signalExit, which ends it, and on signalMigrate, which starts an immediate poll, with
 * delays drawn from a queue. UriInfo splits a board URI into host, board and thread parts.
 */
using System;
using System.Threading;
using System.Linq;

using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System.Net;
using Asynchrony.Workers;

namespace Nicort.Providers
{
    public delegate void ArticleHandler(Article article);
    public delegate void TimeoutHandler<T>(T monitor, int chainCount);

    public delegate void SynchronizeTimeHandler(Uri uri, TimeSpan s2l_diff);


    /// <summary>
    /// 掲示板の特定のスレッドに対する監視を表す。
    /// </summary>
    public sealed class ThreadTracer : AsyncWorker.Simple
    {
        public delegate bool TraceHandler(MonitoringArticle[] candidates);
        /// <summary>
        /// Raised with the new candidate list, and its return value decides whether DoKeepThread
        /// queues extra short waits. With several subscribers only the last one's result counts.
        /// </summary>
        public event TraceHandler OnChangeCandidates;

        
        /// <summary>
        /// 監視スレッドを終了させることを通知するシグナルを取得します。
        /// </summary>
        readonly EventWaitHandle signalExit = Chronos.CreateManualResetEvent(false);
        /// <summary>
        /// スレッドの移行を通知するためのシグナルを取得します
        /// </summary>
        readonly EventWaitHandle signalMigrate = Chronos.CreateAutoResetEvent(true);

        readonly ThreadManager manager;
        readonly Board board;
        readonly FilterStrategy[] filters;
        readonly RankingStrategy ranker;
        readonly Thread threadKeep;

        MonitoringArticle[] candidates;

        public ThreadTracer(ThreadManager manager, FilterStrategy filter, RankingStrategy ranker)
        {
            this.manager = manager;
            this.board = manager.Board;
            this.ranker = ranker;
            this.filters = new FilterStrategy[] { filter };
            this.threadKeep = Chronos.CreateThread(this.DoKeepThread);
        }

        protected override void StartAsyncOperation() => this.threadKeep.Start();
        /// <summary>
        /// Only signals the loop. The thread leaves after its current wait and then calls
        /// InformShutdownCompletion.
        /// </summary>
        protected override bool InitiateShutdown()
        {
            this.signalExit.Set();
            return true;
        }

        protected override void CompleteShutdown()
        {
            this.signalExit.Close();
            this.signalMigrate.Close();
        }
        protected override void DestroyImmediately()
        {
            this.signalExit.Dispose();
            this.signalMigrate.Dispose();
        }




        /// <summary>
        /// True while a poll is in progress. It stays true after a poll that threw, until a later
        /// poll succeeds.
        /// </summary>
        public bool Migrating { get => this.migrating; }
        bool migrating;

        /// <summary>
        /// 掲示板の予測記事リストを定期的に取得する処理を表します。
        /// </summary>
        private void DoKeepThread()
        {
            Thread.CurrentThread.Name = "2CH:DoKeepThread";
            Thread.CurrentThread.IsBackground = true;

            // Delays between polls are taken in order: five short ones at start, then 60 seconds
            // whenever the queue is empty. Delays enqueued later go to the back, so a retry delay
            // is used only after every delay already waiting.
            Queue<TimeSpan> wait = new Queue<TimeSpan>();
            wait.Enqueue(TimeSpan.FromSeconds(10));
            wait.Enqueue(TimeSpan.FromSeconds(10));
            wait.Enqueue(TimeSpan.FromSeconds(10));
            wait.Enqueue(TimeSpan.FromSeconds(15));
            wait.Enqueue(TimeSpan.FromSeconds(15));

            // Index order matters here. WaitAny returns 0 only for signalExit, which ends the loop
            // and wins if both are set. signalMigrate or a timeout continue the loop.
            // signalMigrate starts set, so the first wait returns at once and the second poll
            // follows the first immediately.
            var signalArray = new[] { this.signalExit, this.signalMigrate };

            MonitoringArticle[] prev = null;
            MonitoringArticle[] next;
            TimeSpan timeout;

            do
            {
                this.migrating = true;
                try
                {
                    int timeoutCounter = 0;
                    ArticleMenu menu;
                    do
                    {
                        // The first attempt is not a timeout; each retry after it reports the
                        // failed attempts so far.
                        if (timeoutCounter++ > 0)
                        {
                            this.manager.FireMenuTimeout(this.board, timeoutCounter - 1);
                        }
                        menu = this.board.CreateSnapshot().Menu;

                    } while (!menu.HasResponse);

                    // Example: two failed attempts followed by a response report 1 and 2 during
                    // the retries and 0 here, marking recovery.
                    if (timeoutCounter > 1)
                    {
                        this.manager.FireMenuTimeout(this.board, 0);
                    }

                    next = menu.Select(item => new MonitoringArticle(item, this.board.Service.FindArticle(item.Key))).ToArray();
                    // Filtering and ranking run on the first poll and whenever the Info sequence
                    // differs in content or order from the last poll. prev advances either way.
                    if (prev == null || !prev.SequenceEqual(next, new ArticleComparator()))
                    {
                        if (this.KeepThread(prev, next))
                        {
                            // A handled change shortens the coming waits by appending 15, 15 and
                            // 30 seconds ahead of the 60-second default.
                            wait.Enqueue(TimeSpan.FromSeconds(15));
                            wait.Enqueue(TimeSpan.FromSeconds(15));
                            wait.Enqueue(TimeSpan.FromSeconds(30));
                        }
                    }
                    prev = next;
                    this.migrating = false;
                }
                catch (TimeoutException)
                {
                    wait.Enqueue(TimeSpan.FromSeconds(5));
                }
                catch (WebException)
                {
                    wait.Enqueue(TimeSpan.FromSeconds(5));
                }
                catch (SocketException)
                {
                    wait.Enqueue(TimeSpan.FromSeconds(10));
                }
                catch (Exception ex)
                {
                    wait.Enqueue(TimeSpan.FromSeconds(15));

                    System.Console.WriteLine(ex);
                }

                if (wait.Count > 0)
                {
                    timeout = wait.Dequeue();
                }
                else
                {
                    timeout = TimeSpan.FromSeconds(60);
                }


            } while (WaitHandle.WaitAny(signalArray, timeout) != 0);


            this.InformShutdownCompletion();
        }


        /// <summary>
        /// Compares articles by Info alone using ==, so changes elsewhere in a MonitoringArticle
        /// don't count as a menu change.
        /// </summary>
        class ArticleComparator : IEqualityComparer<MonitoringArticle>
        {
            public bool Equals(MonitoringArticle x, MonitoringArticle y)
            {
                return x.Info == y.Info;
            }
            public int GetHashCode(MonitoringArticle obj)
            {
                return obj.Info.GetHashCode();
            }
        }

        /// <summary>
        /// 次の監視用スレッド候補の記事リストを掲示板から取得して作成し、監視を継続させるかどうかを取得します。
        /// </summary>
        private bool KeepThread(MonitoringArticle[] prev, MonitoringArticle[] next)
        {
            IEnumerable<MonitoringArticle> filtered = next.Where(item => item.IsTerminated(this.board.Service) == false);

            foreach (var item in this.filters)
            {

                filtered = item.FilterArticles(filtered);
            }

            if (prev != null)
            {
                this.candidates = this.ranker.RankArticles(filtered.ToArray(), prev, next).ToArray();
            }
            else
            {
                this.candidates = filtered.ToArray();
            }



            if (this.OnChangeCandidates == null) return false;

            return this.OnChangeCandidates(this.candidates);
        }



        /// <summary>
        /// Wakes DoKeepThread for an immediate poll. Returns false once the handles are closed or
        /// disposed, because Set then throws ObjectDisposedException.
        /// </summary>
        public bool Migrate()
        {
            try
            {
                this.signalMigrate.Set();
                return true;
            }
            catch (ObjectDisposedException)
            {
                // スレッドが終了しているので、監視を再開するがない
            }
            return false;
        }
    }




    public struct UriInfo
    {
        /// <summary>
        /// The board is the last whole path segment made of non-digit, non-dot characters; an
        /// optional numeric segment after it is the thread, and a segment after that is ignored.
        /// When there is no thread segment, Thread is an empty string.
        /// </summary>
        static readonly Regex re = new Regex(@"//(?<host>[^/]+)(/.+)*/(?<board>[^/\.0-9]+)(?=/|$)(/(?<thread>[0-9]+))?", RegexOptions.ExplicitCapture | RegexOptions.Compiled);

        public readonly string Host;
        public readonly string Board;
        public readonly string Thread;

        UriInfo(string host, string board, string thread)
        {
            this.Host = host;
            this.Board = board;
            this.Thread = thread;
        }

        /// <summary>
        /// Throws FormatException when no path segment qualifies as a board, for example when every
        /// segment contains a digit or a dot.
        /// </summary>
        public static UriInfo Parse(string uri)
        {
            var match = re.Match(uri);
            if (!match.Success)
                throw new FormatException();

            return new UriInfo(
                match.Groups["host"].Value,
                match.Groups["board"].Value,
                match.Groups["thread"].Value
                );
        }
    }


}
