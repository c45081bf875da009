/*
 * Debug logging, from a format with arguments or an exception.
 */
using System;

namespace Ixtelin.Emily.Common
{
	public interface ILogger
	{
		void Debug(string format, params object[] args);

		void Debug(Exception e, string message);
	}
}
