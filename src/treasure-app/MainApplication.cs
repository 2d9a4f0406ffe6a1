/*
 * Registers the application as the lifecycle listener for all its activities and hands each
 * created, started or resumed activity to CrossCurrentActivity, so plugin code can reach the
 * current foreground activity. Registration is undone on termination.
 */
using System;
using Android.App;
using Android.OS;
using Plugin.CurrentActivity;

namespace treasure
{
	// You can specify additional application information in this attribute.
	[Application]
	public class MainApplication : Application, Application.IActivityLifecycleCallbacks
	{
		/// <summary>
		/// Handle-based constructor through which the Android runtime creates the managed
		/// application object.
		/// </summary>
		public MainApplication(IntPtr handle, Android.Runtime.JniHandleOwnership transer)
		  : base(handle, transer)
		{
		}


		public override void OnCreate()
		{
			base.OnCreate();
			RegisterActivityLifecycleCallbacks(this);
		}

		public override void OnTerminate()
		{
			base.OnTerminate();
			UnregisterActivityLifecycleCallbacks(this);
		}

		public void OnActivityCreated(Activity activity, Bundle savedInstanceState)
		{
			CrossCurrentActivity.Current.Activity = activity;
		}

		public void OnActivityDestroyed(Activity activity)
		{
		}

		public void OnActivityPaused(Activity activity)
		{
		}

		public void OnActivityResumed(Activity activity)
		{
			CrossCurrentActivity.Current.Activity = activity;
		}

		public void OnActivitySaveInstanceState(Activity activity, Bundle outState)
		{
		}

		public void OnActivityStarted(Activity activity)
		{
			CrossCurrentActivity.Current.Activity = activity;
		}

		public void OnActivityStopped(Activity activity)
		{
		}
	}
}
