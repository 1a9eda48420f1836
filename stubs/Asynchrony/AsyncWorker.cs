// Stand-in for the maker's worker library (Asynchrony.Workers), which no registry serves:
// a small working replacement with only the members this library calls.
using System;

namespace Asynchrony.Workers
{

/// <summary>
/// A worker that is started once and shut down once; Shutdown() never waits for its thread.
/// </summary>
public abstract class AsyncWorker
{

	public abstract void Start();
	public abstract void Shutdown();

	/// <summary>
	/// Drives the start and shutdown of a worker through the hooks its subclasses override.
	/// </summary>
	public abstract class Simple : AsyncWorker
	{

		private readonly object sync = new object();
		private bool started;
		private bool shutdownRequested;
		private bool shutdownInitiated;
		private bool completionInformed;
		private bool completed;

		protected abstract void StartAsyncOperation();
		/// <summary>
		/// True: the worker calls InformShutdownCompletion() once its thread has ended; false: done at once.
		/// </summary>
		protected abstract bool InitiateShutdown();
		protected abstract void CompleteShutdown();
		/// <summary>
		/// Runs instead of the shutdown hooks when the worker was never started.
		/// </summary>
		protected abstract void DestroyImmediately();

		public override void Start()
		{
			lock (this.sync)
			{
				if (this.started || this.shutdownRequested)
					return;
				this.started = true;
			}
			this.StartAsyncOperation();
		}

		public override void Shutdown()
		{
			bool wasStarted;
			lock (this.sync)
			{
				if (this.shutdownRequested)
					return;
				this.shutdownRequested = true;
				wasStarted = this.started;
			}
			if (!wasStarted)
			{
				this.DestroyImmediately();
				return;
			}
			var waits = this.InitiateShutdown();
			lock (this.sync)
			{
				this.shutdownInitiated = true;
				if (!waits)
					this.completionInformed = true;
			}
			this.TryCompleteShutdown();
		}

		/// <summary>
		/// May come before any shutdown was asked, when the worker's thread ended by itself.
		/// </summary>
		protected void InformShutdownCompletion()
		{
			lock (this.sync)
				this.completionInformed = true;
			this.TryCompleteShutdown();
		}

		private void TryCompleteShutdown()
		{
			lock (this.sync)
			{
				if (!this.shutdownInitiated || !this.completionInformed || this.completed)
					return;
				this.completed = true;
			}
			this.CompleteShutdown();
		}

	}

}

}
