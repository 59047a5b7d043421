using System.Threading.Tasks;

namespace Galdezo.WebServer
{
	/// <summary>Serves the requests whose path starts with <see cref="Path"/>.</summary>
	public abstract class RequestHandlerAsync
	{
		protected RequestHandlerAsync(string path)
		{
			Path = path;
		}

		/// <summary>The URL path prefix this handler serves (e.g. "/ui/").</summary>
		public string Path { get; }

		/// <summary>Whether <see cref="Service.GetSessionAsync"/> is asked for a session before the handler runs.</summary>
		public bool Session { get; set; } = true;

		protected abstract Task HandleRequestAsync(HttpContext context);

		internal Task InvokeAsync(HttpContext context)
		{
			return HandleRequestAsync(context);
		}

		/// <summary>The request path below <see cref="Path"/> (without a leading '/').</summary>
		protected string GetRelativePath(HttpContext context)
		{
			string path = context.Request.Path;
			if (Path != null && path.StartsWith(Path, System.StringComparison.OrdinalIgnoreCase))
			{
				path = path.Substring(Path.Length);
			}

			return path.TrimStart('/');
		}
	}
}
