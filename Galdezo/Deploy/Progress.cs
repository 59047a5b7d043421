using System;
using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.Deploy
{
	/// <summary>
	/// A progress tree: each node counts its steps done out of its total; a child counts as the part of the
	/// parent's current step that it has done. The title is the name of the outermost visible named node below
	/// the root, the action the name of the innermost running named node.
	/// </summary>
	public class Progress
	{
		[JsonProperty(Ignore = IgnoreCondition.Always)]
		private readonly object sync = new object();
		[JsonProperty(Ignore = IgnoreCondition.Always)]
		private readonly List<Progress> children = new List<Progress>();
		[JsonProperty(Ignore = IgnoreCondition.Always)]
		private Progress parent;
		private long total;
		private long current;
		private bool completed;

		public string Name { get; set; }

		public bool Hide { get; set; }

		public Progress()
			: this(1, null)
		{
		}

		public Progress(int total, Progress parent)
			: this((long)total, parent)
		{
		}

		public Progress(long total, Progress parent)
		{
			this.total = total < 0 ? 0 : total;

			if (parent != null)
				parent.Child(this);
		}

		public long Total
		{
			get { lock (sync) return total; }
			set { lock (sync) total = value < 0 ? 0 : value; }
		}

		public long Current
		{
			get { lock (sync) return current; }
		}

		public bool Completed
		{
			get { lock (sync) return completed; }
		}

		/// <summary>Hangs <paramref name="child"/> under this node (it is the work of the current step).</summary>
		public void Child(Progress child)
		{
			if (child == null || child == this)
				return;

			if (child.parent != null && child.parent != this)
				lock (child.parent.sync)
					child.parent.children.Remove(child);

			child.parent = this;

			lock (sync)
				if (!children.Contains(child))
					children.Add(child);
		}

		/// <summary>One step done.</summary>
		public void Increment()
		{
			Increase(1);
		}

		/// <summary><paramref name="count"/> steps done (bytes of a download, …).</summary>
		public void Increase(long count)
		{
			lock (sync)
			{
				current += count;
				if (total > 0 && current > total)
					current = total;

				children.RemoveAll(c => c.Completed);
			}
		}

		/// <summary>All steps done.</summary>
		public void Complete()
		{
			Progress[] running;

			lock (sync)
			{
				current = total;
				completed = true;
				running = children.ToArray();
				children.Clear();
			}

			foreach (Progress child in running)
				if (!child.Completed)
					child.Complete();
		}

		/// <summary>The part done, 0..1, the running children's parts counted within the current step.</summary>
		public double Fraction
		{
			get
			{
				Progress[] running;
				long done, all;

				lock (sync)
				{
					if (completed)
						return 1.0;

					running = children.ToArray();
					done = current;
					all = total;
				}

				if (all <= 0)
					return 0.0;

				double partial = 0.0;
				foreach (Progress child in running)
					if (!child.Completed)
						partial += child.Fraction;

				double result = (done + Math.Min(partial, Math.Max(0, all - done))) / all;
				return result > 1.0 ? 1.0 : result;
			}
		}

		/// <summary>The part done in percent (0..100).</summary>
		public int Percentage
		{
			get { return (int)Math.Floor(Fraction * 100.0); }
		}

		/// <summary>The innermost running node (this one when nothing runs below it).</summary>
		private Progress Active
		{
			get
			{
				Progress node = this;

				while (true)
				{
					Progress next = null;

					lock (node.sync)
						for (int i = node.children.Count - 1; i >= 0; i--)
							if (!node.children[i].Completed)
							{
								next = node.children[i];
								break;
							}

					if (next == null)
						return node;

					node = next;
				}
			}
		}

		/// <summary>The running chain from <paramref name="progress"/> down to its innermost running node.</summary>
		private static List<Progress> Chain(Progress progress)
		{
			List<Progress> chain = new List<Progress>();
			Progress active = progress.Active;

			for (Progress node = active; node != null; node = node.parent)
			{
				chain.Insert(0, node);
				if (node == progress)
					break;
			}

			return chain;
		}

		/// <summary>The name of the outermost visible named node of the running chain (the root's name when none).</summary>
		public static string Title(Progress progress)
		{
			if (progress == null)
				return null;

			List<Progress> chain = Chain(progress);

			for (int i = 1; i < chain.Count; i++)
				if (!chain[i].Hide && !string.IsNullOrEmpty(chain[i].Name))
					return chain[i].Name;

			return progress.Name;
		}

		/// <summary>The name of the innermost named node of the running chain.</summary>
		public static string Action(Progress progress)
		{
			if (progress == null)
				return null;

			List<Progress> chain = Chain(progress);

			for (int i = chain.Count - 1; i >= 0; i--)
				if (!string.IsNullOrEmpty(chain[i].Name))
					return chain[i].Name;

			return null;
		}

		/// <summary>Whether a node of the running chain is hidden.</summary>
		public static bool Hidden(Progress progress)
		{
			if (progress == null)
				return true;

			foreach (Progress node in Chain(progress))
				if (node.Hide)
					return true;

			return false;
		}
	}
}
