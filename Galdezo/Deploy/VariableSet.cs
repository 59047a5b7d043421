using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Galdezo.Deploy
{
	/// <summary>
	/// Named values, optionally layered over other sets (a later layer wins; the set's own values win over all layers).
	/// Text refers to a variable as <c>${name}</c>: <see cref="Parse"/> expands such references,
	/// <see cref="Resolve"/> turns a real path back into one that starts with the variable of its folder.
	/// </summary>
	public class VariableSet
	{
		private const int MaximumDepth = 8;

		private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		private readonly HashSet<string> sensitive = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		private readonly VariableSet[] layers;

		/// <summary>What a sensitive value is written as where values are not to be revealed (logs).</summary>
		public const string Masked = "********";

		public VariableSet()
		{
			layers = new VariableSet[0];
		}

		public VariableSet(params VariableSet[] sets)
		{
			List<VariableSet> list = new List<VariableSet>();
			if (sets != null)
				foreach (VariableSet set in sets)
					if (set != null)
						list.Add(set);
			layers = list.ToArray();
		}

		public VariableSet(API.Server.V2.Common.VariableSet set) : this()
		{
			if (set?.variables != null)
				foreach (API.Server.V2.Common.Variable variable in set.variables)
					if (variable?.Key != null)
					{
						values[variable.Key] = variable.Value;
						if (variable.sensitive)
							sensitive.Add(variable.Key);
					}
		}

		public VariableSet(Dictionary<string, object> variables) : this()
		{
			if (variables != null)
				foreach (KeyValuePair<string, object> variable in variables)
					values[variable.Key] = variable.Value?.ToString();
		}

		/// <summary>All variables (layers merged), for serialization; setting it replaces the set's own values.</summary>
		public Dictionary<string, string> Variables
		{
			get { return new Dictionary<string, string>(List(), StringComparer.OrdinalIgnoreCase); }
			set
			{
				lock (values)
				{
					values.Clear();
					if (value != null)
						foreach (KeyValuePair<string, string> variable in value)
							values[variable.Key] = variable.Value;
				}
			}
		}

		public void Set(string name, string value)
		{
			if (name == null)
				return;

			lock (values)
				values[name] = value;
		}

		/// <summary>Whether the value of <paramref name="name"/> is not to be revealed.</summary>
		public bool IsSensitive(string name)
		{
			if (name == null)
				return false;

			lock (values)
				if (values.ContainsKey(name))
					return sensitive.Contains(name);

			for (int i = layers.Length - 1; i >= 0; i--)
				if (layers[i].Get(name) != null)
					return layers[i].IsSensitive(name);

			return false;
		}

		/// <summary>
		/// Sets every value of <paramref name="variables"/> and returns the names whose value changed
		/// (compared with <paramref name="comparer"/>).
		/// </summary>
		public HashSet<string> Set(Dictionary<string, string> variables, StringComparer comparer)
		{
			HashSet<string> changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			if (variables == null)
				return changed;

			comparer = comparer ?? StringComparer.Ordinal;

			lock (values)
				foreach (KeyValuePair<string, string> variable in variables)
				{
					if (variable.Key == null)
						continue;

					string old = Get(variable.Key);
					if (!comparer.Equals(old ?? "", variable.Value ?? "") || (old == null) != (variable.Value == null))
						changed.Add(variable.Key);

					values[variable.Key] = variable.Value;
				}

			return changed;
		}

		/// <summary>The value of <paramref name="name"/>, or null when no layer has it.</summary>
		public string Get(string name)
		{
			if (name == null)
				return null;

			lock (values)
				if (values.TryGetValue(name, out string value))
					return value;

			for (int i = layers.Length - 1; i >= 0; i--)
			{
				string value = layers[i].Get(name);
				if (value != null)
					return value;
			}

			return null;
		}

		/// <summary>All variables: the layers in order, then the set's own values.</summary>
		public IDictionary<string, string> List()
		{
			Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

			foreach (VariableSet layer in layers)
				foreach (KeyValuePair<string, string> variable in layer.List())
					result[variable.Key] = variable.Value;

			lock (values)
				foreach (KeyValuePair<string, string> variable in values)
					result[variable.Key] = variable.Value;

			return result;
		}

		/// <summary>
		/// Expands every <c>${name}</c> in <paramref name="text"/> with the variable's value (values may refer to
		/// other variables). Unknown names stay as they are.
		/// </summary>
		public string Parse(string text)
		{
			return Parse(text, true, null, 0);
		}

		/// <summary>
		/// As <see cref="Parse(string)"/>; sensitive values are masked unless <paramref name="reveal"/>, and each
		/// value is passed through <paramref name="encode"/> (e.g. URL escaping) when given.
		/// </summary>
		public string Parse(string text, bool reveal, Func<string, string> encode = null)
		{
			return Parse(text, reveal, encode, 0);
		}

		private string Parse(string text, bool reveal, Func<string, string> encode, int depth)
		{
			if (string.IsNullOrEmpty(text) || text.IndexOf("${", StringComparison.Ordinal) < 0)
				return text;

			StringBuilder result = new StringBuilder(text.Length);
			int position = 0;

			while (position < text.Length)
			{
				int start = text.IndexOf("${", position, StringComparison.Ordinal);
				int end = start < 0 ? -1 : text.IndexOf('}', start + 2);

				if (start < 0 || end < 0)
				{
					result.Append(text, position, text.Length - position);
					break;
				}

				result.Append(text, position, start - position);

				string name = text.Substring(start + 2, end - start - 2);
				string value = Get(name);

				if (value == null)
					result.Append(text, start, end - start + 1);
				else if (!reveal && IsSensitive(name))
					result.Append(Masked);
				else
				{
					value = depth < MaximumDepth ? Parse(value, reveal, null, depth + 1) : value;
					result.Append(encode == null ? value : encode(value));
				}

				position = end + 1;
			}

			return result.ToString();
		}

		/// <summary>
		/// Turns a real path into the form that refers to the variable of its folder: the variable whose (expanded)
		/// value is the longest folder prefix of <paramref name="path"/> replaces that prefix.
		/// </summary>
		public string Resolve(string path)
		{
			if (string.IsNullOrEmpty(path))
				return path;

			string bestName = null;
			string bestValue = null;

			foreach (KeyValuePair<string, string> variable in List())
			{
				string value = Parse(variable.Value);
				if (string.IsNullOrEmpty(value) || !IsRooted(value))
					continue;

				value = value.TrimEnd('\\', '/');
				if (value.Length == 0 || path.Length < value.Length || !path.StartsWith(value, StringComparison.OrdinalIgnoreCase))
					continue;

				if (path.Length > value.Length && path[value.Length] != '\\' && path[value.Length] != '/')
					continue;

				if (bestValue == null || value.Length > bestValue.Length)
				{
					bestName = variable.Key;
					bestValue = value;
				}
			}

			return bestName == null ? path : "${" + bestName + "}" + path.Substring(bestValue.Length);
		}

		private static bool IsRooted(string value)
		{
			try
			{
				return Path.IsPathRooted(value) || (value.Length > 2 && value[1] == ':' && (value[2] == '\\' || value[2] == '/'));
			}
			catch (ArgumentException)
			{
				return false;
			}
		}
	}
}
