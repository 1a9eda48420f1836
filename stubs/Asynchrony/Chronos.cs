// Stand-in for the maker's worker library (Asynchrony.Workers); see AsyncWorker.cs.
using System;
using System.Threading;

namespace Asynchrony.Workers
{

/// <summary>
/// Makes the clocks, signals and threads that the workers use.
/// </summary>
public static class Chronos
{

	public static DateTime Now { get { return DateTime.Now; } }
	public static DateTime UtcNow { get { return DateTime.UtcNow; } }

	public static EventWaitHandle CreateAutoResetEvent(bool initialState)
	{
		return new AutoResetEvent(initialState);
	}

	public static EventWaitHandle CreateManualResetEvent(bool initialState)
	{
		return new ManualResetEvent(initialState);
	}

	public static Thread CreateThread(ThreadStart start)
	{
		return new Thread(start);
	}

}

/// <summary>
/// A TimeSpan kept as one 64-bit count of ticks, so that it is read and written whole.
/// </summary>
public struct AtomicTimeSpan
{

	private readonly long ticks;

	private AtomicTimeSpan(long ticks)
	{
		this.ticks = ticks;
	}

	public static implicit operator TimeSpan(AtomicTimeSpan value)
	{
		return new TimeSpan(value.ticks);
	}

	public static implicit operator AtomicTimeSpan(TimeSpan value)
	{
		return new AtomicTimeSpan(value.Ticks);
	}

}

}
