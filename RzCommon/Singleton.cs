using System;
using System.Threading;

namespace Ixtelin.Emily.Common
{
	/// <summary>
	/// One instance per T, made once through its non-public constructor; thread-safe.
	/// </summary>
	public abstract class Singleton<T> where T : class
	{
		private static readonly Lazy<T> instance = new Lazy<T>(() => (T)Activator.CreateInstance(typeof(T), true), LazyThreadSafetyMode.ExecutionAndPublication);

		public static T Instance
		{
			get { return instance.Value; }
		}
	}
}
