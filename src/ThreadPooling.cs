using System;
using System.Threading;
using System.Collections.Generic;


namespace TALDANEX.Thread
{
	/// <summary>
	/// Superial Class
	/// </summary>
	public abstract class PooledThread
	{
		/// <summary>
		/// Count and Clear compare categories by string equality, so items that do not override
		/// Category all match this value.
		/// </summary>
		public static string DefaultCategory = "{A455BBB6-1AA0-405a-95F4-18031B93F8E0}";
		public abstract void Execute();
		/// <summary>
		/// Entity a pooled thread.
		/// </summary>
		public delegate void ThreadComplete(PooledThread Thread);
		
		public event ThreadComplete OnThreadComplete;

		public void Start()
		{
			// Only queues the item; it runs later on one of the pool's workers.
			ThreadPooling.Queue.Add(this);
		}	
		internal void Run()
		{
			try
			{
				this.Execute();
			}
			catch
			{
				// An exception from Execute is dropped so the worker goes on with its next item.
			}
			finally
			{
				// Runs in finally so listeners hear of completion even when Execute throws.
				if(OnThreadComplete != null) OnThreadComplete(this);
			}
		}
		/// <summary>
		/// Retrieve os thread category.
		/// </summary>
		public virtual string Category
		{
			get{ return PooledThread.DefaultCategory;}
		}
	}

	/// <summary>
	/// ThreadPooling:Thread Queue Class
	/// </summary>
	/// Use to manage a pool thread on memory. (with determined size pool of thread memory!)
	public class ThreadPooling
	{
		public delegate void ThreadAddedEventHandler(ThreadPooling Sender, ThreadAddEventArgs Args);
		public event ThreadAddedEventHandler ThreadAdded;

		#region Member.
		/// <summary>
		/// How manys Thread Queue
		/// </summary>
		List<pool> pools =  new List<pool>();
		int m_PoolSize = 2;

		/// <summary>
		/// Created on first use of Queue, which starts the two default worker threads.
		/// </summary>
		private static readonly ThreadPooling m_Queue = new ThreadPooling();
		#endregion

		#region Constructor.
		private ThreadPooling()
		{
			updatePoolSize(m_PoolSize);
		}
		#endregion
		private void updatePoolSize(int poolSize)
		{
			if((pools.Count)>poolSize) //REMOVE REDUNDENT POOL:
			{
				int rc = pools.Count - poolSize;
				for(int i=0;i<rc;i++)
				{
					// The flag is set before the pool leaves the list so its worker leaves its
					// loop once its pending items have run, and any further Add to that pool throws.
					pools[0].TerminateOnEmpty = true; //REMOVE SAFELY;
					pools.RemoveAt(0); 
				}
			}
			else
			{
				if(pools.Count<poolSize) // ADD NEW POOL:
				{
					int rc = poolSize - pools.Count;
					for(int i=0;i<rc;i++)
					{
						pools.Add(new pool("ThreadPool " + DateTime.Now.ToString()));
					}
				}
			}
		}

		/// <summary>
		/// Get how many thread pool is using!
		/// </summary>
		public int PhysicalThreadCount
		{
			get{ return m_PoolSize;	}
			set
			{
				// A value of zero removes every pool, after which Add throws because no pool can
				// be chosen.
				this.m_PoolSize = value;
				updatePoolSize( m_PoolSize);
			}
		}

		/// <summary>
		/// Get Thread Count.
		/// </summary>
		public int Count()
		{
			int c = 0;
			for(int i=0;i<pools.Count;i++)
			{
				c = c + pools[i].Count;
			}
			return c;
		}
		/// <summary>
		/// Only pending items are counted; an item already taken by a worker was removed from the
		/// list first.
		/// </summary>
		public int Count(string Category)
		{
			int c = 0;
			for(int i=0;i<pools.Count;i++)
			{
				lock(pools[i].wThread)
				foreach(PooledThread pthread in pools[i].wThread)
				{
					if(pthread.Category == Category) c++;
				}
			}
			return c;
		}
		/// <summary>
		/// ADD NEW SAME TYPE OF THREAD
		/// Requiment os your code: IPolled thread, must a declare os property Category! 
		/// (Can you, more precise os your thread class, rather than inherit os this, please!)
		/// </summary>
		public void Add(PooledThread thread)
		{
			pool leastBusy = null;
			for(int i=0;i<pools.Count;i++) // find the most decrease thread os pool.
			{
				if(leastBusy == null) leastBusy = pools[i];
				else
				{
					// On equal counts the earlier pool is kept, so with pending counts 3, 1, 1 the
					// second pool receives the item.
					leastBusy = leastBusy.Count > pools[i].Count ? pools[i] : leastBusy;
				}
			}
			if(leastBusy != null) 
			{
				leastBusy.Add(thread);
				if(ThreadAdded != null) ThreadAdded(this, new ThreadAddEventArgs(thread, thread.Category));
			}
			else throw new Exception("Pooled thread count is zero");
		}
		/// <summary>
		/// Clear all Thread There
		/// </summary>
		public void Clear()
		{
			foreach(pool tp in pools)
			{
				tp.Clear();
			}
		}
		/// <summary>
		///  XOA /CLEAR BEST EFFICEINT SPECIFIC TYHREAD
		/// </summary>
		/// <param name="Category"></param>
		public void Clear(string Category)
		{
			for(int p=0;p<pools.Count;p++)
			{
				pool pPool = pools[p];
				lock(pPool.wThread)
				for(int i=pPool.wThread.Count-1;i>=0;i--)
				{
					if(pPool.wThread[i].Category == Category) pPool.wThread.RemoveAt(i);
				}
			}
		}
		public static ThreadPooling Queue		{			get{ return ThreadPooling.m_Queue;  }		}

	}
	/// <summary>
	///  POOL CLASS considering on Thread stack
	/// </summary>
	internal class pool
	{
		public int Count {get{ return wThread.Count;} }
		System.Threading.Thread m_Thread=null;
		public bool TerminateOnEmpty
		{
			get{ return m_TerminateOnEmpty;}
			set{ m_TerminateOnEmpty = value;}
		}
		bool m_TerminateOnEmpty = false;
		internal List<PooledThread> wThread = new List<PooledThread>();
		
		void Execute()
		{
			while(!m_TerminateOnEmpty || wThread.Count>0)
			{
				if(wThread.Count>0)
				{
					PooledThread managed_thread = null;
					lock(wThread)
					if(wThread.Count>0)
					{
						managed_thread = wThread[0];
						wThread.RemoveAt(0);
					}
					// The item is run on this worker thread, so one slow item holds back every
					// item queued behind it in this pool.
					if(managed_thread!=null) managed_thread.Run(); //RUN SYNCHRONOUS!
					System.Threading.Thread.Sleep(2);
				}
				else
				{
						// An empty pool polls every 100 ms instead of waiting on a signal, so a
						// new item can wait up to that long.
						System.Threading.Thread.Sleep(100); // when emty! idle time!
				}
			}
		}
		public pool()
		{
			m_Thread = new System.Threading.Thread(new System.Threading.ThreadStart(this.Execute));
			m_Thread.Priority = System.Threading.ThreadPriority.BelowNormal;
			m_Thread.Start();
		}
		public pool(string threadName)
		{
			m_Thread = new System.Threading.Thread(new System.Threading.ThreadStart(this.Execute));
			m_Thread.Name = threadName;
			m_Thread.Priority = System.Threading.ThreadPriority.BelowNormal;
			m_Thread.Start();
		}
		public void Add(PooledThread thread)
		{
			if(!m_TerminateOnEmpty)
			{
				try
				{
					// The newest item goes to the front and the worker always takes index 0, so
					// the most recently added item runs first.
					lock(wThread) wThread.Insert(0, thread);
				}
				catch
				{
					
				}
			}
			else throw new Exception("Can not Add Thread to a Pool that are being teminate!");
		}
		public void Clear()
		{
			lock(wThread) this.wThread.Clear();
		}
	}
	public class ThreadAddEventArgs
	{
		public ThreadAddEventArgs(PooledThread Thread, string Category)
		{
			PooledThread = Thread;
			this.Category = Category;
		}
		public PooledThread PooledThread;
		public string Category;
	}

}
