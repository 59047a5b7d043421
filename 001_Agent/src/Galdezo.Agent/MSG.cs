/*
 * Format strings for the action engine's log lines and the filter evaluation trace, filled through
 * numbered placeholders. The caller supplies the arguments in placeholder order. A text that names
 * a placeholder the caller does not pass fails at formatting time.
 */
namespace Galdezo.Agent
{
	/// <summary>Log texts of the action engine (Action.cs, ActionSet.cs).</summary>
	internal static class MSG
	{
		/// <summary>The name of the credential attribute of an action.</summary>
		internal const string CREDENTIAL = "credential";
		internal const string PROMPT_REFUSED = "Credential prompt for action {0} was refused";
		internal const string NO_PROMPT_HOST = "Action {0} needs a credential prompt but no user host is connected";
		internal const string NO_USER_HOST = "Action {0} runs in the user's context but no user host is connected";
		internal const string ACTION_BEGIN = "Begin action {0} ({1}, {2})";
		internal const string ACTION_END = "End action {0} ({1}, {2})";
		internal const string FILTERED_SET = "Action set {0} filtered";
		/// <summary>
		/// The placeholders appear in reverse order, so the third argument passed is printed first
		/// and the first argument last.
		/// </summary>
		internal const string FILTERED_ACTION = "Action {2} ({1}, {0}) filtered";
		internal const string SHUTDOWN_STOPPED = "Action set stopped: shutdown requested, remaining actions resume later";
		internal const string STOPPED_BY_ACTION = "Action set stopped as requested by an action";
		internal const string UNKNOWN_RESUME_ACTION = "Action {0} failed with unknown resume action {1}: {2}";
		internal const string EXEC_ERROR = "Action {0} ({1}, {2}) failed: {3}";
		internal const string REQUESTED_EXIT = "Action set ended: shutdown requested";
		internal const string ACTION_SET_ERROR = "Action set ended with a shutdown request";
	}

	/// <summary>Trace texts of filter evaluation (Filter.cs).</summary>
	internal static class TraceEvents
	{
		/// <summary>
		/// These three share their first four placeholders. The completion text adds a fifth after
		/// the colon, and the exception text adds a fifth after "failed:".
		/// </summary>
		internal const string DEPLOY_FILTER = "Filter {0} ({1}) {2} {3}";
		internal const string FILTER_COMPLETE = "Filter {0} ({1}) {2} {3}: {4}";
		internal const string DEPLOY_FILTER_EXCEPTION = "Filter {0} ({1}) {2} {3} failed: {4}";
	}
}
