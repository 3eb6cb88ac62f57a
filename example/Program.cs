/*
 * Queues six jobs, alternating "io" and "cpu", on the shared pool queue, printing each addition
 * and completion. It then drops the pending cpu jobs, waits for the three io jobs and sets the
 * worker count to zero.
 */
using System;
using System.Threading;
using TALDANEX.Thread;

namespace Example
{
	class Job : PooledThread
	{
		public string Name;
		string m_Category;

		public Job(string name, string category)
		{
			Name = name;
			m_Category = category;
		}
		public override string Category
		{
			get{ return m_Category; }
		}
		public override void Execute()
		{
			System.Threading.Thread.Sleep(200); // stands in for real work
		}
	}

	class Program
	{
		static void Main()
		{
			ThreadPooling queue = ThreadPooling.Queue;
			string[] categories = { "io", "cpu", "io", "cpu", "io", "cpu" };
			// Starts at three, one for each "io" entry in categories; only io completions signal
			// it, so cleared cpu jobs never leave Wait hanging.
			CountdownEvent ioLeft = new CountdownEvent(3);
			queue.ThreadAdded += delegate(ThreadPooling sender, ThreadAddEventArgs args)
			{
				Console.WriteLine("queued " + ((Job)args.PooledThread).Name + " (" + args.Category + ")");
			};
			for(int i=0;i<categories.Length;i++)
			{
				// For example, index 1 gives "cpu1".
				Job job = new Job(categories[i] + i, categories[i]);
				job.OnThreadComplete += delegate(PooledThread done)
				{
					Console.WriteLine("completed " + ((Job)done).Name);
					if(done.Category == "io") ioLeft.Signal();
				};
				job.Start();
			}
			// Counts only jobs still pending, so jobs already taken by a worker are left out.
			Console.WriteLine("pending: " + queue.Count() + " (io " + queue.Count("io") + ", cpu " + queue.Count("cpu") + ")");
			queue.Clear("cpu");
			Console.WriteLine("after Clear(\"cpu\"): " + queue.Count() + " (io " + queue.Count("io") + ", cpu " + queue.Count("cpu") + ")");
			ioLeft.Wait(); // a cpu item a worker took before the clear still completes
			queue.PhysicalThreadCount = 0; // the workers are foreground threads: let them end
		}
	}
}
