namespace Galdezo.Agent.BLL
{
	/// <summary>The state of a <see cref="Task"/>.</summary>
	public enum TaskState
	{
		InProgress,
		Success,
		Failed
	}
}
