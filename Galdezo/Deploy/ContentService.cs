using System;
using System.Linq;

namespace Galdezo.Deploy
{
	/// <summary>
	/// Gives action handlers the local file of a content item. The program provides it by type (the agent from its
	/// content cache, the user host by asking the agent); <see cref="Current"/> is the one found in the loaded modules.
	/// </summary>
	public abstract class ContentService
	{
		private static ContentService current;

		/// <summary>The local path of <paramref name="content"/>, fetched when it is not cached yet.</summary>
		public abstract string GetContent(DeployContext context, Content content, ContentType type);

		public static ContentService Current
		{
			get
			{
				if (current == null)
				{
					Type type = PluginSystem.GetClasses(typeof(ContentService)).FirstOrDefault(t => t.GetConstructor(Type.EmptyTypes) != null);
					if (type != null)
						current = (ContentService)Activator.CreateInstance(type);
				}

				return current;
			}
			set { current = value; }
		}
	}
}
