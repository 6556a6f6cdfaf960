// Stand-in for Android's base types (Java.Lang.Object, Context, Application, Activity): the class
// hierarchy that the rest of the Android stand-in fills in, file by file, as partial classes.
using System;

namespace Java.Lang
{
	public partial class Object : IDisposable
	{
		public void Dispose()
		{
		}
	}
}

namespace Android.Content
{
	public abstract partial class Context : Java.Lang.Object
	{
	}

	public partial class ContextWrapper : Context
	{
	}
}

namespace Android.App
{
	public partial class Application : Android.Content.ContextWrapper
	{
		/// <summary>The application's context; the host sets it when it starts the app.</summary>
		public static Android.Content.Context Context { get; set; }
	}

	public partial class Activity : Android.Content.ContextWrapper
	{
	}
}
