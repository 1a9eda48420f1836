/*
 * Runs one background thread per monitored article that repeatedly reads new comments and passes
 * them to the manager's events. When a retrieve is pending, the thread reads and raises the prep,
 * done, receive or timeout events. It then waits up to the manager's Duration on two events: the
 * manual-reset exit event ends the loop, and the auto-reset exec event wakes it early for Retrieve
 * or Reschedule. Shutdown sets the exit event, and the thread reports completion when it returns.
 * Because retrieveRequested starts true, the first pass reads immediately.
 */
using System;
using System.Threading;
using Asynchrony.Workers;

namespace Nicort.Providers
{

class ThreadMonitor : AsyncWorker.Simple
{

	internal readonly ThreadManager manager;
	private readonly Article article;
	private readonly Thread thread;

	private readonly EventWaitHandle signalExec = Chronos.CreateAutoResetEvent(false);
	private readonly EventWaitHandle signalExit = Chronos.CreateManualResetEvent(false);

	public volatile int Rank = 1;
	private volatile bool rescheduleRequested = false;
	private volatile bool retrieveRequested = true;

	public ThreadMonitor(ThreadManager manager, Article article)
	{
		this.manager = manager;
		this.article = article;

		this.thread = Chronos.CreateThread(DoReadComment);
		// The flag is copied once, so later changes on the manager do not affect existing
		// monitors.
		this.UseRealtimeReader = manager.UseRealtimeReader;
	}

	protected override void StartAsyncOperation()
	{
		this.thread.Start();
	}

	protected override bool InitiateShutdown()
	{
		this.signalExit.Set();
		return true;
	}

	protected override void CompleteShutdown()
	{
		this.signalExit.Close();
		this.signalExec.Close();
	}

	protected override void DestroyImmediately()
	{
		this.signalExec.Dispose();
		this.signalExit.Dispose();
	}

	public override string ToString()
	{
		try
		{
			return this.article.Key.ToString();
		}
		catch
		{
			return "(N/A)";
		}
	}

	public Article Article { get { return this.article; } }
	private TimeSpan Duration { get { return this.manager.Duration; } }

	public bool UseRealtimeReader { get; set; }

	/// <summary>
	/// This counter is static and shared by every monitor, so it counts consecutive timeouts across
	/// all articles.
	/// </summary>
	private static int timeoutcnt;

	private void DoReadComment()
	{
		Thread.CurrentThread.Name = "2CH:RECV:" + this.article.Key.ToString();
		Thread.CurrentThread.IsBackground = true;

		try
		{
			// The reader is disposed when the loop ends for any reason.
			using (var reader = this.article.CreateReader(this.UseRealtimeReader))
				this.DoReadCommentInternal(reader);
		}
		catch (Exception exception)
		{
			Console.WriteLine("Unhandled Exception in DoReadComment()");
			Console.WriteLine(exception.ToString());
		}
		finally
		{
			// Completion is reported even after an exception, so shutdown can finish.
			base.InformShutdownCompletion();
		}
	}

	private void DoReadCommentInternal(ArticleReader reader)
	{
		// Mixing the time with the instance hash keeps monitors started together from jittering
		// alike.
		var rand = new Random(Chronos.Now.GetHashCode() ^ this.GetHashCode());
		var handles = new[] { this.signalExit, this.signalExec };

		do
		{
			if (this.retrieveRequested)
			{
				this.retrieveRequested = false;
				this.manager.FireRetrievePrep(this.article);
				try
				{
					//読み込み
					CommentArchive archive = null;
					Exception ex = null;
					try
					{
						archive = reader.GetNewComments();
					}
					catch (Exception ex_) { ex = ex_; }

					// fire event regardless of result value, then hand a read error to the handlers below
					this.manager.FireRetrieveDone(this.article, archive, ex);
					if (ex != null) throw ex;

					// A null archive with no error (the thread is gone) stops this monitor's loop.
					if (archive == null)
						break;

					// Exchange reads and clears the counter in one step, so a single success
					// reports the recovery once.
					if (Interlocked.Exchange(ref timeoutcnt, 0) > 0)
						this.manager.FireTimeout(this.article, 0);

					ThreadManagerBase.FireReceiveComment(this.manager, this.article, archive);
				}
				catch (TimeoutException)
				{
					var cnt = Interlocked.Increment(ref timeoutcnt);
					this.manager.FireTimeout(this.article, cnt);
				}
				catch (System.Net.WebException ex)
				{
					// The listed statuses leave the reader as it is, while any other status resets
					// it. Exceptions not caught here leave the loop and end the monitor.
					switch (ex.Status)
					{
						case System.Net.WebExceptionStatus.Success:
						case System.Net.WebExceptionStatus.NameResolutionFailure:
						case System.Net.WebExceptionStatus.ConnectFailure:
						case System.Net.WebExceptionStatus.Timeout:
						case System.Net.WebExceptionStatus.ProxyNameResolutionFailure:
							break;
						default:
							reader.Reset();
							break;
					}
				}

				if (this.article.IsTerminated)
					break;
			}

			var interval = this.Duration;
			var deadline = Chronos.UtcNow + interval;

			// リスケジュールが必要な場合は再スケジュール
			if (this.rescheduleRequested)
			{
				this.rescheduleRequested = false;
				// With a 15-second interval, NextDouble 0.9 adds 6 seconds and 0.0 subtracts 7.5.
				var s = (rand.NextDouble() - 0.5) * interval.TotalSeconds; // ランダムに±50%
				deadline += TimeSpan.FromSeconds(s);
			}

			// If the deadline has already passed, the monitor reads at once. Clearing the exec
			// event keeps a stale signal from causing an extra wake.
			var ts = deadline - Chronos.UtcNow;
			if (ts <= TimeSpan.Zero)
			{
				this.signalExec.Reset();
				this.retrieveRequested = true;
				continue;
			}
			// WaitAny returns the lowest signaled index, so exit wins over exec. An exec wake from
			// Reschedule loops back to recompute the deadline without reading.
			var index = WaitHandle.WaitAny(handles, ts);
			if (index == 0)
				break;
			if (index == WaitHandle.WaitTimeout)
				this.retrieveRequested = true;
		} while (!this.article.IsTerminated);
	}

	/// <summary>
	/// After shutdown the handle may be closed, so a Set that fails that way is ignored.
	/// </summary>
	public void Retrieve()
	{
		this.retrieveRequested = true;
		try
		{
			this.signalExec.Set();
		}
		catch (ObjectDisposedException) { }
	}

	public void Reschedule()
	{
		this.rescheduleRequested = true;
		try
		{
			this.signalExec.Set();
		}
		catch (ObjectDisposedException) { }
	}

}

}
