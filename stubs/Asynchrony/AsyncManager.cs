// Stand-in for the maker's worker library (Asynchrony.Workers); see AsyncWorker.cs.
using System;
using System.Collections.Generic;

namespace Asynchrony.Workers
{

/// <summary>
/// Starts its inner workers in the order they were registered and shuts them all down with itself.
/// </summary>
public abstract class AsyncManager : AsyncWorker.Simple
{

	private readonly List<AsyncWorker> workers = new List<AsyncWorker>();

	protected void RegisterInnerWorker(AsyncWorker worker)
	{
		this.workers.Add(worker);
	}

	protected override void StartAsyncOperation()
	{
		foreach (var worker in this.workers)
			worker.Start();
	}

	protected override bool InitiateShutdown()
	{
		foreach (var worker in this.workers)
			worker.Shutdown();
		return false;
	}

	protected override void CompleteShutdown()
	{
	}

}

}
