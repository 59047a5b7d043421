using System;

namespace Galdezo.Deploy
{
	/// <summary>
	/// A deploy step that stopped, with the way its callers are to go on (<see cref="ResumeAction"/>).
	/// </summary>
	public class DeployException : Exception
	{
		public ResumeAction ResumeAction { get; set; }

		public DeployException()
		{
		}

		public DeployException(string message) : base(message)
		{
		}

		public DeployException(string message, ResumeAction resumeAction) : base(message)
		{
			ResumeAction = resumeAction;
		}

		public DeployException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
