/*
 * Shows a splash form on its own background STA thread with its own message loop, fading it in and
 * out by stepping the form's opacity on one-shot timers. A single static instance means Start is
 * ignored while a splash is showing. Stop or FadeOut closes the splash and clears that instance,
 * so a later Start works again. Start blocks until the splash thread has created the form and
 * begun the fade-in, so a Stop issued right afterwards finds the form in place.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;

namespace EVRIVIK.GUI
{
	public class SplashScreenDriver
	{
		private class Factory : ISplashFormFactory
		{
			private Assembly m_asm = null;
			private string	 m_strSplashForm = "";
			public Factory(Assembly asm, string strSplashForm)
			{
				this.m_asm = asm;
				this.m_strSplashForm = strSplashForm;
			}
			public Form createForm()
			{
				// The splash type is looked up by full name in the given assembly and built
				// through its parameterless constructor.
				Type tp =  m_asm.GetType(m_strSplashForm);
				System.Reflection.ConstructorInfo ctr = tp.GetConstructor(new Type[]{});
				return (Form) ctr.Invoke(new object[]{});
			}
		}
		private class FaderParams
		{
			public int FadeTime;
			public int NumberOfIntervals;
		}
		private class Fader
		{
			protected Fader(Form frm, int begin, int end, int time, int number, bool close)
			{
				this.m_Form = frm;
				this.m_BeginOpacity = begin;
				this.m_EndOpacity = end;
				if (number == 0)
				{
					m_OpacityStep = 0;
				}
				else
				{
					m_OpacityStep = (this.m_EndOpacity - this.m_BeginOpacity) / number;
				}
				this.m_NumberOfIntervals = number;
				// The total time is split evenly, for example 1000 ms over 10 intervals gives 100
				// ms per step; zero intervals mean no stepping at all.
				this.m_Interval = number == 0 ? 0 : time / number;
				this.m_CloseOnFinish = close;
				this.m_CurrentOpacity = this.m_BeginOpacity;
			}

			public double m_BeginOpacity;
			public double m_EndOpacity = 1;
			public double m_OpacityStep = 0.10;
			public bool m_CloseOnFinish;
			public int  m_NumberOfIntervals = 10;
			public int  m_Interval = 100;

			private double m_CurrentOpacity = 0;
			private Form   m_Form;

			public Form Form
			{
				get
				{
					return m_Form;
				}
			}

			private bool	m_ActiveFade = true;
			public void Execute()
			{
				if (!m_ActiveFade)
				{
					return;
				}
				// With no intervals left the fade is over: a fade-out closes the form on the
				// form's thread, and the fader stops reacting.
				if (m_NumberOfIntervals == 0)
				{
					if (m_CloseOnFinish)
					{
						ExecuteThreadMethod(new EventHandler(this.CloseMe));
					}
					m_ActiveFade = false;
					return;
				}
				m_NumberOfIntervals--;
				// One-shot timer: a period of -1 fires it once after m_Interval. The constructor
				// without a state argument passes the timer itself as state, which OpacityTimer
				// disposes.
				System.Threading.Timer t = new System.Threading.Timer(new TimerCallback(this.OpacityTimer));
				t.Change(m_Interval, -1);
			}
			public void CancelExecution()
			{
				m_ActiveFade = false;
			}


			/// <summary>
			/// Runs on a thread-pool thread, so the opacity change is marshalled to the form's
			/// thread before the next tick is armed through Execute.
			/// </summary>
			private void OpacityTimer(object state)
			{
				if (!m_ActiveFade)
				{
					return;
				}
				((System.Threading.Timer)state).Dispose();
				m_CurrentOpacity += m_OpacityStep;
				ExecuteThreadMethod(new EventHandler(this.Fade));
				Execute();
			}

			private void ExecuteThreadMethod(EventHandler handler)
			{
				if (this.m_Form.InvokeRequired)
				{
					// Invoke blocks until the form's thread has run the handler.
					this.m_Form.Invoke(handler, new object[] { null, null });
				}
				else
				{
					handler(null, null);
				}
			}

			private void Fade(object o, EventArgs e)
			{
				this.m_Form.Opacity = this.m_CurrentOpacity;
			}

			private void CloseMe(object o, EventArgs e)
			{
				this.m_Form.Close();
				this.m_Form = null;
			}

		}

		private class FaderIn : Fader
		{
			public FaderIn(Form frm, FaderParams pars) : this (frm, pars.FadeTime,pars.NumberOfIntervals)
			{
			}

			public FaderIn(Form frm, int fadeTime, int numberOfIntervals) : base (frm, 0, 1, fadeTime, numberOfIntervals, false)
			{
			}
		}
		private class FaderOut : Fader
		{
			public FaderOut(Form frm, FaderParams pars): this (frm, pars.FadeTime,pars.NumberOfIntervals)
			{
			}
			public FaderOut(Form frm, int fadeTime, int numberOfIntervals) : base (frm, 1, 0, fadeTime, numberOfIntervals, true)
			{
			}
		}
		private class ImmediateIn : FaderIn
		{
			/// <summary>
			/// Zero intervals make the form show at full opacity at once without timers.
			/// </summary>
			public ImmediateIn(Form frm) : base(frm, 0, 0)
			{
			}
		}
		private class ImmediateOut : FaderOut
		{
			/// <summary>
			/// Zero intervals make the fade-out close the form on the first Execute.
			/// </summary>
			public ImmediateOut(Form frm) : base(frm, 0, 0)
			{
			}
		}

		static private SplashScreenDriver s_Splash = null;

		static public void Start(ISplashFormFactory factory)
		{
			_Start(factory);
		}

		static public void Start(System.Reflection.Assembly asm, string strSplashForm)
		{
			_Start(new Factory(asm, strSplashForm));
		}
		
		/// <summary>
		/// NoInlining keeps GetCallingAssembly pointing at the code that called Start rather than
		/// at a method this one was inlined into.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		static public void Start(string strSplashForm)
		{
			_Start(new Factory(System.Reflection.Assembly.GetCallingAssembly(), strSplashForm));
		}

		static public void Start(Type tpSplashForm)
		{
			Start(tpSplashForm.Assembly, tpSplashForm.FullName);
		}
		static public void FadeIn(Type tpSplashForm, int fadeTime, int numberOfIntervals)
		{
			Factory factory = new Factory(tpSplashForm.Assembly, tpSplashForm.FullName);
			FaderParams fade = new FaderParams();
			fade.FadeTime = fadeTime;
			fade.NumberOfIntervals = numberOfIntervals;

			_Start(factory, fade);
		}


		static private void _Start(ISplashFormFactory factory)
		{
			_Start(factory, null);
		}

		static private void _Start(ISplashFormFactory factory, FaderParams fade)
		{
			if (s_Splash != null)
			{
				return;
			}
			if (factory == null)
			{
				return;
			}
			s_Splash = new SplashScreenDriver(factory, fade);
			Thread t = new Thread(new ThreadStart(s_Splash._StartSplash));
			// A background thread does not keep the process alive; Windows Forms needs the STA
			// apartment.
			t.IsBackground = true;
			t.ApartmentState = ApartmentState.STA;		
			t.Start();
			s_Splash.WaitInitialized();
		}

		static public void Stop()
		{
			SplashScreenDriver.Stop(null, null);
		}
		static public void Stop(Form frm)
		{
			SplashScreenDriver.Stop(frm, null);
		}
		static public void FadeOut(int fadeTime, int numberOfIntervals)
		{
			FadeOut(null, fadeTime, numberOfIntervals);
		}

		static public void FadeOut(Form frm, int fadeTime, int numberOfIntervals)
		{
			FaderParams fade = new FaderParams();
			fade.FadeTime = fadeTime;
			fade.NumberOfIntervals = numberOfIntervals;
			SplashScreenDriver.Stop(frm, fade);
		}
		static private void Stop(Form frm, FaderParams fade)
		{
			if (s_Splash == null)
			{
				return;
			}
			s_Splash._Close(fade);
			s_Splash = null;
			if (frm != null)
			{
				frm.Activate();
			}
		}

		SplashScreenDriver(ISplashFormFactory factory ,FaderParams fade)
		{
			m_factory = factory;
			m_fade = fade;
			m_Initialized = new ManualResetEvent(false);
		}
		SplashScreenDriver(ISplashFormFactory factory) : this (factory, null)
		{

		}

		private void Init()
		{
			Form frm = m_factory.createForm();

			if (m_fade != null)
			{
				m_fadeIn = new FaderIn(frm, m_fade);
			}
			else
			{
				m_fadeIn = new ImmediateIn(frm);
			}

			// Immediate fades start fully opaque; timed fade-ins start from their begin opacity of
			// 0.
			if (m_fadeIn.m_NumberOfIntervals == 0)
			{
				frm.Opacity = m_fadeIn.m_EndOpacity;
			}
			else
			{
				frm.Opacity = m_fadeIn.m_BeginOpacity;
			}
			m_fadeIn.Execute();
		}

		private void _StartSplash()
		{
			Init();
			m_Initialized.Set();
			// The message loop ends when the splash form closes, which also ends this thread.
			Application.Run(m_fadeIn.Form);
		}

		public void WaitInitialized()
		{
			m_Initialized.WaitOne();
			// The event is used once per instance, so it is released after the wait.
			m_Initialized.Close();
			m_Initialized = null;
		}


		private void _Close()
		{
			_Close(null);
		}

		private void _Close(FaderParams fade)
		{
			if (fade == null)
			{
				m_fadeOut = new ImmediateOut(m_fadeIn.Form);
			}
			else
			{
				m_fadeOut = new FaderOut(m_fadeIn.Form, fade);
			}
			// Cancelling stops the fade-in's pending tick from changing opacity while the fade-out
			// works on the same form.
			m_fadeIn.CancelExecution();
			m_fadeIn = null;
			m_fadeOut.Execute();
			m_fadeOut = null;
		}
		private ISplashFormFactory m_factory;
		private FaderParams m_fade;
		private FaderIn  m_fadeIn;
		private FaderOut m_fadeOut;
		private ManualResetEvent m_Initialized;
	}
}
