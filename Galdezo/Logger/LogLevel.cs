/*
 * Severity runs from Trace to None; the later names are aliases sharing those values.
 */
namespace Galdezo.Logger
{
	public enum LogLevel
	{
		Trace = 0,
		Debug = 1,
		Information = 2,
		Warning = 3,
		Error = 4,
		Fatal = 5,
		None = 6,

		DETAIL = Trace,
		Depth = Trace,
		Verbose = Trace,
		DEBUG = Debug,
		Info = Information,
		Message = Information,
		Warn = Warning,
		Critical = Fatal
	}
}
