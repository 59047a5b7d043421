using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Galdezo.Agent
{
	/// <summary>
	/// Runs task handlers and keeps the ones started for the REST API (running and finished) so they can be polled.
	/// </summary>
	internal static class TaskManager
	{
		/// <summary>How long a finished task stays listed.</summary>
		private static readonly TimeSpan KeepFinished = TimeSpan.FromHours(1);

		private static readonly Dictionary<Guid, TaskHandler> tasks = new Dictionary<Guid, TaskHandler>();
		private static readonly List<TaskHandler> running = new List<TaskHandler>();

		/// <summary>
		/// Starts a task handler.
		/// </summary>
		/// <param name="handler">The task.</param>
		/// <param name="wait">Waits until the task has ended.</param>
		/// <param name="background">An internal task: it is not listed for the REST API.</param>
		internal static void Enqueue(TaskHandler handler, bool wait, bool background)
		{
			lock (tasks)
			{
				if (!background)
					tasks[handler.TaskId] = handler;
				running.Add(handler);
			}
			handler.TaskRun();
			if (wait)
				handler.TaskWait();
		}

		/// <summary>Starts several task handlers; with <paramref name="wait"/> until all have ended.</summary>
		internal static void Enqueue(IEnumerable<TaskHandler> handlers, bool wait, bool background)
		{
			List<TaskHandler> list = handlers.ToList();
			foreach (TaskHandler handler in list)
				Enqueue(handler, false, background);
			if (wait)
				TaskHandler.TaskWaitAll(list);
		}

		/// <summary>Waits until the task handlers have ended and forgets them.</summary>
		internal static void Dispose(IEnumerable<TaskHandler> handlers)
		{
			List<TaskHandler> list = handlers.ToList();
			TaskHandler.TaskWaitAll(list);
			lock (tasks)
			{
				foreach (TaskHandler handler in list)
				{
					tasks.Remove(handler.TaskId);
					running.Remove(handler);
				}
			}
		}

		internal static TaskHandler GetByID(Guid id)
		{
			lock (tasks)
				return tasks.TryGetValue(id, out TaskHandler handler) ? handler : null;
		}

		internal static IEnumerable<TaskHandler> GetAll()
		{
			lock (tasks)
				return tasks.Values.ToList();
		}

		/// <summary>Returns the unfinished install task of a package in a context (or of its user).</summary>
		internal static TaskHandler GetInstalledTaskForPackage(ZoneContext context, Guid packageId)
		{
			lock (tasks)
			{
				foreach (TaskHandler handler in tasks.Values)
				{
					if (handler.Completed || !(handler is TaskHandlers.PackageInstall install) || install.PackageID != packageId)
						continue;
					if (handler.Context == context || (handler.Context?.User != null && context?.User != null && string.Equals(handler.Context.User.UserName, context.User.UserName, StringComparison.OrdinalIgnoreCase)))
						return handler;
				}
			}
			return null;
		}

		/// <summary>Waits until every running task has ended.</summary>
		/// <returns><code>false</code> when tasks were still running after <paramref name="timeout"/> ms.</returns>
		internal static bool WaitAll(int timeout)
		{
			DateTime end = DateTime.UtcNow.AddMilliseconds(timeout);
			while (true)
			{
				lock (tasks)
				{
					running.RemoveAll(t => t.Completed);
					if (running.Count == 0)
						return true;
				}
				if (DateTime.UtcNow >= end)
					return false;
				Thread.Sleep(100);
			}
		}

		/// <summary>Forgets finished tasks that ended more than an hour ago.</summary>
		/// <returns>The number of tasks removed.</returns>
		internal static int Clean()
		{
			DateTime limit = DateTime.UtcNow - KeepFinished;
			lock (tasks)
			{
				running.RemoveAll(t => t.Completed);
				List<Guid> old = tasks.Values.Where(t => t.Completed && t.TaskEndTimeUtc < limit).Select(t => t.TaskId).ToList();
				foreach (Guid id in old)
					tasks.Remove(id);
				return old.Count;
			}
		}
	}
}
