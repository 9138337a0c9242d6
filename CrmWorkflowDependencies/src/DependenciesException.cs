/*
 * Exception for graph-building failures whose message always starts with a fixed prefix, with
 * ThrowIf helpers for guard checks.
 */
using System;

namespace CrmWorkflowDependencies
{
	public class DependenciesException : Exception
	{
		private const string _Msg = "Error when generating dependencies graph: ";

		public DependenciesException(Exception innerException, string msg) : base(_Msg + msg, innerException)
		{ }

		public DependenciesException(string msg) : this(null, msg)
		{ }

		public DependenciesException(string format, params object[] args) : this(null, string.Format(format, args))
		{ }

		public static void ThrowIf(bool condition, string msg)
		{
			if (condition) {
				throw new DependenciesException(msg);
			}
		}
		/// <summary>
		/// The message is formatted before the condition is tested, so string.Format runs even when
		/// nothing is thrown.
		/// </summary>
		public static void ThrowIf(bool condition, string format, params object[] args)
		{
			ThrowIf(condition, string.Format(format, args));
		}
	}
}
