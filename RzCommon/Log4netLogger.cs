using System;
using log4net;

namespace Ixtelin.Emily.Common
{
	/// <summary>
	/// ILogger over log4net; what is written and where is set by the host's log4net configuration.
	/// </summary>
	public class Log4netLogger : ILogger
	{
		private readonly ILog log;

		public Log4netLogger(Type type)
		{
			this.log = LogManager.GetLogger(type);
		}

		public void Debug(string format, params object[] args)
		{
			this.log.DebugFormat(format, args);
		}

		public void Debug(Exception e, string message)
		{
			this.log.Debug(message, e);
		}
	}
}
