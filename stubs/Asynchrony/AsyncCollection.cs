// Stand-in for the maker's worker library (Asynchrony.Workers); see AsyncWorker.cs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Asynchrony.Workers
{

/// <summary>
/// A locked list of workers that run while the collection runs.
/// </summary>
public abstract class AsyncCollection<T> : AsyncWorker.Simple where T : AsyncWorker
{

	private readonly List<T> items = new List<T>();
	private bool running;
	private bool stopped;

	protected virtual void OnStarted()
	{
	}

	protected virtual bool CheckToAdd(T item)
	{
		return true;
	}

	protected virtual void OnItemRegistered(T item)
	{
	}

	protected virtual void OnItemUnregistered(T item)
	{
	}

	protected override void StartAsyncOperation()
	{
		T[] snapshot;
		lock (this.items)
		{
			this.running = true;
			snapshot = this.items.ToArray();
		}
		foreach (var item in snapshot)
			item.Start();
		this.OnStarted();
	}

	protected override bool InitiateShutdown()
	{
		this.Stop();
		return false;
	}

	protected override void CompleteShutdown()
	{
	}

	protected override void DestroyImmediately()
	{
		this.Stop();
	}

	private void Stop()
	{
		lock (this.items)
		{
			this.running = false;
			this.stopped = true;
		}
		this.RemoveAndShutdownItems(item => true);
	}

	/// <summary>
	/// Adds the item unless CheckToAdd refuses it or the collection was shut down, and starts it
	/// when the collection is running.
	/// </summary>
	protected bool PrepareAndAddItem(T item)
	{
		bool start;
		lock (this.items)
		{
			if (this.stopped || !this.CheckToAdd(item))
				return false;
			this.items.Add(item);
			start = this.running;
		}
		this.OnItemRegistered(item);
		if (start)
			item.Start();
		return true;
	}

	protected int RemoveAndShutdownItems(Func<T, bool> predicate)
	{
		T[] removed;
		lock (this.items)
		{
			removed = this.items.Where(predicate).ToArray();
			this.items.RemoveAll(item => removed.Contains(item));
		}
		foreach (var item in removed)
		{
			this.OnItemUnregistered(item);
			item.Shutdown();
		}
		return removed.Length;
	}

	public T[] GetCollection()
	{
		lock (this.items)
			return this.items.ToArray();
	}

	public R[] ToArrayLocked<R>(Func<T, R> selector)
	{
		lock (this.items)
			return this.items.Select(selector).ToArray();
	}

}

}
