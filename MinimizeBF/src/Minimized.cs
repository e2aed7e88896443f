/*
 * Reports or forces the minimized state of a window given its handle, caching the Windows Forms
 * form found for the last handle seen. When the handle maps to no Form, both calls fall back to
 * the engine application's own window state, reached through a lazily created nested helper.
 */
using System;
using System.Windows.Forms;

namespace MinimizeBF
{
	public static class Minimized
	{
		static Form form = null;
		static IntPtr handle;
		class DelayedAccess
		{
			public bool Get()
			{
				return Engine.EngineApp.Instance.WindowState == Engine.EngineApp.WindowStates.Minimized;
			}

			public void Set()
			{
				if( Engine.EngineApp.Instance.WindowState != Engine.EngineApp.WindowStates.Minimized )
					Engine.EngineApp.Instance.WindowState = Engine.EngineApp.WindowStates.Minimized;
			}
		}

		static DelayedAccess delayedAccess = null;

		public static bool[] Get( IntPtr handle )
		{
			// Lookup repeats whenever the cached form is null, so a handle with no Form is
			// resolved again on each call.
			if( Minimized.form == null || Minimized.handle != handle )
			{
				Minimized.form = Control.FromHandle( handle ) as Form;
				Minimized.handle = handle;
			}

			// The single answer is returned as a one-element array.
			return new bool[] { form != null ? form.WindowState == FormWindowState.Minimized : ( delayedAccess ?? ( delayedAccess = new DelayedAccess() ) ).Get() };
		}

		public static void Set( IntPtr handle )
		{
			if( Minimized.form == null || Minimized.handle != handle )
			{
				Minimized.form = Control.FromHandle( handle ) as Form;
				Minimized.handle = handle;
			}

			if( form != null )
			{
				if( form.WindowState != FormWindowState.Minimized )
					form.WindowState = FormWindowState.Minimized;
			}
			else
				( delayedAccess ?? ( delayedAccess = new DelayedAccess() ) ).Set();
		}
	}
}
