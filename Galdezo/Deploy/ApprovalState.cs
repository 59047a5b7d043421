namespace Galdezo.Deploy
{
	/// <summary>The user's answer about a server that is not among the trusted servers (user host <c>isApproved</c>).</summary>
	public enum ApprovalState
	{
		/// <summary>Not trusted (no answer yet, or the prompt failed).</summary>
		Blocked = 0,
		/// <summary>Trusted this time only.</summary>
		Allowed = 1,
		/// <summary>Trusted permanently (or already in the trusted servers).</summary>
		Approved = 2
	}
}
