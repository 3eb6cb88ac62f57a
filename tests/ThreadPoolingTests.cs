using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace TALDANEX.Thread.Tests
{
	/// <summary>
	/// Logs where it ran, then waits on its gate, if it has one.
	/// </summary>
	class Item : PooledThread
	{
		public static List<Item> Log = new List<Item>();
		public string Name;
		public int ThreadId;
		public ManualResetEvent Started = new ManualResetEvent(false);
		public ManualResetEvent Done = new ManualResetEvent(false);
		public bool Throws;
		string m_Category;
		ManualResetEvent m_Gate;

		public Item(string name, string category, ManualResetEvent gate)
		{
			Name = name;
			m_Category = category;
			m_Gate = gate;
			OnThreadComplete += delegate(PooledThread item) { ((Item)item).Done.Set(); };
		}
		public override string Category
		{
			get{ return m_Category ?? base.Category; }
		}
		public override void Execute()
		{
			ThreadId = Environment.CurrentManagedThreadId;
			lock(Log) Log.Add(this);
			Started.Set();
			if(m_Gate != null) m_Gate.WaitOne();
			if(Throws) throw new InvalidOperationException(Name);
		}
	}

	/// <summary>
	/// One class, so the tests share ThreadPooling.Queue one at a time. Each starts with one
	/// fresh worker and ends with none, so the foreground workers let the test process end.
	/// </summary>
	public class ThreadPoolingTests : IDisposable
	{
		ThreadPooling Queue = ThreadPooling.Queue;
		ManualResetEvent gate = new ManualResetEvent(false);

		public ThreadPoolingTests()
		{
			lock(Item.Log) Item.Log.Clear();
			Queue.PhysicalThreadCount = 1;
		}
		public void Dispose()
		{
			Queue.Clear();
			Queue.PhysicalThreadCount = 0;
			gate.Set();
		}

		/// <summary>
		/// Raises the pool one worker at a time and holds each new worker on the gate. A running
		/// item is no longer pending, so a filler first goes to the earlier, busy workers.
		/// </summary>
		void Block(int workers)
		{
			for(int i=0;i<workers;i++)
			{
				Queue.PhysicalThreadCount = i + 1;
				if(i > 0) new Item("F" + i, null, gate).Start();
				Item blocker = new Item("B" + i, null, gate);
				blocker.Start();
				Assert.True(blocker.Started.WaitOne(5000));
			}
		}
		static string RunOrder(string first)
		{
			lock(Item.Log)
			{
				int id = Item.Log.Find(delegate(Item i) { return i.Name == first; }).ThreadId;
				return string.Concat(Item.Log.FindAll(delegate(Item i) { return i.ThreadId == id; }).ConvertAll(delegate(Item i) { return i.Name; }));
			}
		}

		[Fact]
		public void StartRunsItemOnAWorkerThenRaisesOnThreadComplete()
		{
			Item bad = new Item("bad", null, null);
			bad.Throws = true;
			Item item = new Item("a", null, null);
			bad.Start();
			Assert.True(bad.Done.WaitOne(5000));
			item.Start(); // the worker goes on after an Execute that throws
			Assert.True(item.Done.WaitOne(5000));
			Assert.NotEqual(Environment.CurrentManagedThreadId, item.ThreadId);
		}

		[Fact]
		public void ThreadAddedReportsEachItemWithItsOwnCategory()
		{
			List<ThreadAddEventArgs> heard = new List<ThreadAddEventArgs>();
			ThreadPooling.ThreadAddedEventHandler listener = delegate(ThreadPooling sender, ThreadAddEventArgs args) { heard.Add(args); };
			Queue.ThreadAdded += listener;
			Item io = new Item("io", "io", null);
			Item plain = new Item("plain", null, null);
			io.Start();
			plain.Start();
			Queue.ThreadAdded -= listener;
			Assert.Equal(2, heard.Count);
			Assert.Same(io, heard[0].PooledThread);
			Assert.Equal("io", heard[0].Category);
			Assert.Same(plain, heard[1].PooledThread);
			Assert.Equal(PooledThread.DefaultCategory, heard[1].Category);
		}

		[Fact]
		public void CountCountsPendingItemsInAllAndByCategory()
		{
			Block(1);
			new Item("io1", "io", null).Start();
			new Item("io2", "io", null).Start();
			new Item("cpu", "cpu", null).Start();
			Assert.Equal(3, Queue.Count());
			Assert.Equal(2, Queue.Count("io"));
			Assert.Equal(1, Queue.Count("cpu"));
			// Adding and counting while the worker takes items must neither throw nor lose one.
			gate.Set();
			List<Item> items = new List<Item>();
			for(int i=0;i<200;i++)
			{
				items.Add(new Item("n" + i, null, null));
				items[i].Start();
			}
			while(Queue.Count() > 0) Queue.Count("io");
			foreach(Item i in items) Assert.True(i.Done.WaitOne(5000));
		}

		[Fact]
		public void ClearRemovesPendingItemsSoTheyNeverRun()
		{
			Block(1);
			new Item("x", null, null).Start();
			Queue.Clear();
			Assert.Equal(0, Queue.Count());
			Item io = new Item("io", "io", null);
			Item cpu = new Item("cpu", "cpu", null);
			io.Start();
			cpu.Start();
			Queue.Clear("cpu");
			Assert.Equal(1, Queue.Count());
			Assert.Equal(0, Queue.Count("cpu"));
			gate.Set();
			// Newest runs first, so cpu would have run before io.
			Assert.True(io.Done.WaitOne(5000));
			Assert.False(cpu.Started.WaitOne(0));
		}

		[Fact]
		public void PhysicalThreadCountSetsHowManyItemsRunAtOnce()
		{
			Block(3);
			Item pending = new Item("p", null, null);
			pending.Start();
			Queue.PhysicalThreadCount = 0;
			Exception e = Assert.Throws<Exception>(delegate { new Item("a", null, null).Start(); });
			Assert.Equal("Pooled thread count is zero", e.Message);
			gate.Set();
			Assert.True(pending.Done.WaitOne(5000)); // a removed worker still runs what it holds
		}

		[Fact]
		public void AddPicksFewestPendingEarlierOnTieAndWorkerRunsNewestFirst()
		{
			Block(2); // B0 runs on the first worker, F1 waits there (tie), B1 runs on the second
			Item d = new Item("D", null, null);
			Item e = new Item("E", null, null);
			d.Start(); // second worker: 0 pending against 1
			e.Start(); // first worker: 1 pending each
			gate.Set();
			Assert.True(d.Done.WaitOne(5000));
			Assert.True(e.Done.WaitOne(5000));
			Assert.StartsWith("B0E", RunOrder("B0"));
			Assert.Equal("B1D", RunOrder("B1"));
		}
	}
}
