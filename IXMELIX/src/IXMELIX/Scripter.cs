/*
 * Runs a text script of window commands, one step per tick of a 100 ms dispatcher timer.
 * StartScript splits the script into m_commands and switches the IsActive setting on; the change
 * handler then resets the position and starts the timer. On each tick OnTimer returns early while
 * a pause, a scan-end wait or an awaited setting value is pending, and otherwise runs the next
 * command. At the end of the list it either rewinds (Loop setting) or clears IsActive. A command
 * is a window resource naming a RoutedCommand, or one of the prefixed forms p, w, r and e handled
 * in ExecuteOneCommand.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

using GUI;

namespace IXMELIX
{
	class Scripter
	{
		protected Window m_mainwnd;
		protected Settings m_settings ;
		protected WpfProgressManager m_progressManager;
		protected Notification m_notification;

		/// <summary>
		/// m_timer drives OnTimer every 100 ms; m_pauseTimer runs alone during a p pause and
		/// restarts m_timer through UnPause.
		/// </summary>
		protected DispatcherTimer m_timer ;
		protected DispatcherTimer m_pauseTimer;
		protected BoolSetting m_settingIsActive ;
		protected BoolSetting m_settingLoop ;

		/// <summary>
		/// Set by a w command: ticks wait until this setting's Value equals m_valueToWaitFor, and
		/// then the value is cleared.
		/// </summary>
		protected AttributeSetting m_settingToWaitFor ;
		protected string m_valueToWaitFor ;
		protected bool m_waitForSessionEnd ;

		protected string[] m_commands ;
		protected int m_iNextCommand ;
		/// <summary>
		/// How many more times the current command should run before the index advances; any value
		/// of 1 or less means advance after this run.
		/// </summary>
		protected int m_numRepeats ;

		protected BoolSetting m_settingUIPartHWActive ;
		protected BoolSetting m_settingUIPartSLActive ;
		protected BoolSetting m_settingUIPartSFActive ;


		public Scripter(Window mainwnd, Settings settings, WpfProgressManager progressManager, Notification notification)
		{
			m_mainwnd = mainwnd ;
			m_settings = settings ;
			m_progressManager = progressManager ;
			m_notification = notification ;
			m_waitForSessionEnd = false ;
			m_numRepeats = 0;

			settings.GetScopeSetting(ref m_settingIsActive, "/Settings/Scripter/*[@title='IsActive']");
			settings.GetScopeSetting(ref m_settingLoop    , "/Settings/Scripter/*[@title='Loop']");

			settings.GetScopeSetting(ref m_settingUIPartHWActive, "/Settings/ActiveUIPart/*[@title='Setup']");
			settings.GetScopeSetting(ref m_settingUIPartSLActive, "/Settings/ActiveUIPart/*[@title='StructuredLight']");
			settings.GetScopeSetting(ref m_settingUIPartSFActive, "/Settings/ActiveUIPart/*[@title='ShapeFusion']");

			settings.AddSettingChangedEvent("/Settings/Scripter/*[@title='IsActive']", new SettingChangedEventHandler(this.SettingIsActiveChanged), false);

			var cmd = new CommandBinding(m_mainwnd.FindResource("StartScriptOnce") as RoutedCommand, StartScriptOnce);
			m_mainwnd.CommandBindings.Add(cmd);
			cmd     = new CommandBinding(m_mainwnd.FindResource("StartScriptLoop") as RoutedCommand, StartScriptLoop);
			m_mainwnd.CommandBindings.Add(cmd);
			cmd     = new CommandBinding(m_mainwnd.FindResource("CancelScript") as RoutedCommand, Cancel);
			m_mainwnd.CommandBindings.Add(cmd);


			m_timer          = new DispatcherTimer();
			m_timer.Interval = new TimeSpan(0, 0, 0, 0, 100);
			m_timer.Tick    += this.OnTimer;

			m_pauseTimer      = new DispatcherTimer();
			m_pauseTimer.Tick+= UnPause;
		}

		protected void OnTimer(Object source, EventArgs e)
		{
			if(!m_settingIsActive.Value || m_commands==null || m_pauseTimer.IsEnabled)
				return;

			// The scan-end wait has two stages: first the progress manager must report no running
			// session and no progress, then the awaited setting value is checked.
			if(m_waitForSessionEnd)
			{
				if(m_progressManager.IsSessionRunning || m_progressManager.IsInProgress)
					return;
				else
					m_waitForSessionEnd = false;
			}

			if(m_valueToWaitFor!=null && m_settingToWaitFor!=null)
			{
				if(m_settingToWaitFor.Value != m_valueToWaitFor)
					return;
				else
					m_valueToWaitFor = null;
			}

			// After the last command, a looping script only rewinds here, so command 0 runs on the
			// following tick.
			if(m_iNextCommand<m_commands.Length)
				ExecuteOneCommand() ;
			else if(m_settingLoop.Value)
			{
				Console.WriteLine("Scripter: Done; restarting loop.");
				m_iNextCommand = 0;
			}
			else
			{
				Console.WriteLine("Scripter: Done; stopping.");
				// Clearing IsActive goes through the registered change handler, which stops both
				// timers.
				m_settingIsActive.Value = false;
			}
		}

		protected void UnPause(Object source, EventArgs e)
		{
			m_pauseTimer.Stop();
			m_timer.Start();
		}


		protected void ExecuteOneCommand()
		{
			int iCommand = m_iNextCommand;
			string command = m_commands[iCommand];

			// handle multiple occurence of same command
			int numRepeats = m_numRepeats;
			if(numRepeats>1)
				m_numRepeats = numRepeats-1;
			else
				m_iNextCommand = iCommand+1;

			// A resource lookup is tried first, so a resource whose key matches a prefixed form
			// such as p2 runs as a command.
			var action = m_mainwnd.TryFindResource(command) as RoutedCommand;
			if(null!=action)
			{
				if(action.CanExecute(null, m_mainwnd))
				{
					Console.WriteLine("Scripter: Executing command '{0}'.", command);
					action.Execute(null, m_mainwnd);
				}
				else
				{
					Console.WriteLine("Scripter: Command '{0}' cannot be executed.", command);
				}
			}
			else if(command[0]=='p')
			{
				double pause; // in seconds
				if(!double.TryParse(command.Substring(1), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out pause))
				{
					Console.WriteLine("Scripter: Command '{0}' is invalid.", command);
					return;
				}
				// p1.5 gives 1500 ms. AllowDecimalPoint permits no sign, and a bare p does not
				// parse.
				int millis = (int) (pause * 1000);
				Console.WriteLine("Scripter: Waiting for {0} ms...", millis);
				m_timer.Stop();
				m_pauseTimer.Interval = new TimeSpan(0, 0, 0, 0, millis);
				m_pauseTimer.Start();
			}
			else if(command[0]=='w')
			{
				m_settingToWaitFor = null ;
				// Waits for the scan status attribute to read "False" after the progress manager's
				// session ends.
				m_settings.GetAttributeSetting(ref m_settingToWaitFor, "/Settings/Scan/Status/*[@title='IsCurrentlyScanning']");

				m_valueToWaitFor = "False" ;
				m_waitForSessionEnd = true;
				Console.WriteLine("Scripter: Waiting for scan end...");
			}
			else if(command[0]=='r')
			{
				int numrep;
				if(!int.TryParse(command.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out numrep))
				{
					Console.WriteLine("Scripter: Command '{0}' is invalid.", command);
					return;
				}
				// r0 and r1 leave the next command running once.
				m_numRepeats = numrep ;
				Console.WriteLine("Scripter: Repeat the following Command {0} times...", numrep);
			}
			else if(command[0]=='e') // elevate UIpart
			{
				// Only eS, eF and eH are accepted; each sets one UI-part setting to true.
				if(command.Length==2)
				{
					switch(command[1])
					{
						case 'S' :
							m_settingUIPartSLActive.Value = true;
							break;
						case 'F' :
							m_settingUIPartSFActive.Value = true;
							break;
						case 'H' :
							m_settingUIPartHWActive.Value = true;
							break;
						default:
							Console.WriteLine("Scripter: Command '{0}' is invalid.", command);
							break;
					}
				}
				else
				{
					Console.WriteLine("Scripter: Command '{0}' is invalid.", command);
				}
			}
			else
			{
				Console.WriteLine("Scripter: Could not find command '{0}'", command);
			}
		}

		protected void SettingIsActiveChanged(object sender, SettingChangedEventArgs e)
		{
			// Activation rewinds to the first command and drops any pending repeat and value wait.
			// The notification target is None while a script runs and PopupWindow once it stops.
			if(m_settingIsActive.Value)
			{
				m_pauseTimer.Stop();
				m_iNextCommand = 0;
				m_numRepeats = 0;
				m_valueToWaitFor = null;
				m_notification.SetTarget(Notification.Target.None);
				m_timer.Start();
			}
			else
			{
				m_valueToWaitFor = null;
				m_waitForSessionEnd = false;
				m_timer.Stop();
				m_pauseTimer.Stop();
				m_notification.SetTarget(Notification.Target.PopupWindow);
			}
		}

		protected bool StartScript(string script)
		{
			bool startd = false ;
			if(!String.IsNullOrEmpty(script))
			{
				// "p2; Scan" splits into "p2" and "Scan". Because empty entries are removed,
				// command[0] in ExecuteOneCommand always exists.
				char[] delimiterChars = { '\n', '\r', ';', ' ' };
				m_commands = script.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries) ;
				// The callers set Loop only after this returns; the first tick comes 100 ms later,
				// so it reads the updated value.
				m_settingIsActive.Value = true ;
				startd = true;
			}
			return startd;
		}

		protected void StartScriptOnce(object sender, ExecutedRoutedEventArgs e)
		{
			// A null or empty parameter starts nothing and leaves the Loop setting unchanged.
			if(StartScript((String) e.Parameter))
				m_settingLoop.Value = false;
		}

		protected void StartScriptLoop(object sender, ExecutedRoutedEventArgs e)
		{
			if(StartScript((string) e.Parameter))
				m_settingLoop.Value = true;
		}

		protected void Cancel(object sender, ExecutedRoutedEventArgs e)
		{
			if(m_settingIsActive.Value)
			{
				m_settingIsActive.Value = false;
				Console.WriteLine("Scripter: Cancelled.");
			}
		}
	}

}
