// Stand-in for the native helper DLL of the progress manager (namespace GUI): raw memory
// (operator new/delete), the CoutWatcher, which counts a magic character written to Console.Out
// and posts a message to a window for it, and SendCommand, which executes a named RoutedCommand
// on a window.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Input;

namespace GUI
{
	/// <summary>
	/// The watcher's unmanaged part; its writer is kept in NativeMethods by its address.
	/// </summary>
	public unsafe struct CoutWatcher
	{
		public int m_charsPerMessage;
	}

	/// <summary>
	/// A window handle seen as a pointer.
	/// </summary>
	public unsafe struct HWND__
	{
		public int unused;
	}

	public static unsafe class NativeMethods
	{
		/// <summary>
		/// lParam of every posted message; the window procedure checks it.
		/// </summary>
		const int COUT_WATCHER_LPARAM = 685433;

		static readonly Dictionary<IntPtr, CoutWriter> s_writers = new Dictionary<IntPtr, CoutWriter>();

		[DllImport("user32.dll")]
		static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

		public static void* OperatorNew(ulong size)
		{
			return Marshal.AllocHGlobal((IntPtr)(long)size).ToPointer();
		}

		public static void OperatorDelete(void* memory, ulong size)
		{
			Marshal.FreeHGlobal((IntPtr)memory);
		}

		/// <summary>
		/// Constructs a watcher in place that posts one message per charsPerMessage magic characters.
		/// </summary>
		public static CoutWatcher* CoutWatcherConstruct(CoutWatcher* watcher, int charsPerMessage)
		{
			watcher->m_charsPerMessage = charsPerMessage;
			return watcher;
		}

		/// <summary>
		/// Routes Console.Out through the watcher until CoutWatcherStop.
		/// </summary>
		public static void CoutWatcherStart(CoutWatcher* watcher, int magicChar, HWND__* hwnd, uint msg)
		{
			CoutWatcherStop(watcher);
			CoutWriter writer = new CoutWriter(Console.Out, (char)magicChar, watcher->m_charsPerMessage, (IntPtr)hwnd, msg);
			s_writers[(IntPtr)watcher] = writer;
			Console.SetOut(writer);
		}

		public static void CoutWatcherStop(CoutWatcher* watcher)
		{
			CoutWriter writer;
			if (s_writers.TryGetValue((IntPtr)watcher, out writer))
			{
				s_writers.Remove((IntPtr)watcher);
				Console.SetOut(writer.m_target);
			}
		}

		/// <summary>
		/// Executes the RoutedCommand resource of that name on the window when it can execute.
		/// </summary>
		public static void SendCommand(Window window, string commandName)
		{
			RoutedCommand command = window.TryFindResource(commandName) as RoutedCommand;
			if (command != null && command.CanExecute(null, window))
				command.Execute(null, window);
		}

		/// <summary>
		/// Passes everything on to the former Console.Out and posts msg for the magic characters.
		/// </summary>
		class CoutWriter : TextWriter
		{
			public readonly TextWriter m_target;
			readonly char m_magicChar;
			readonly int m_charsPerMessage;
			readonly IntPtr m_hwnd;
			readonly uint m_msg;
			int m_count;

			public CoutWriter(TextWriter target, char magicChar, int charsPerMessage, IntPtr hwnd, uint msg)
			{
				m_target = target;
				m_magicChar = magicChar;
				m_charsPerMessage = charsPerMessage;
				m_hwnd = hwnd;
				m_msg = msg;
			}

			public override Encoding Encoding
			{
				get { return m_target.Encoding; }
			}

			public override void Write(char value)
			{
				m_target.Write(value);
				if (value == m_magicChar && ++m_count % m_charsPerMessage == 0)
					PostMessage(m_hwnd, m_msg, IntPtr.Zero, (IntPtr)COUT_WATCHER_LPARAM);
			}

			public override void Flush()
			{
				m_target.Flush();
			}
		}
	}
}
