// Stand-in for Xamarin's Java.Lang binding: no Java VM here, objects are plain .NET objects.
using System;

namespace Java.Lang
{
	public class Object : IDisposable
	{
		public IntPtr Handle { get { return IntPtr.Zero; } }

		public void Dispose()
		{
		}
	}
}
