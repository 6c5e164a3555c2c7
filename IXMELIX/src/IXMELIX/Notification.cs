/*
 * Builds a message from setters and shows it. Show localizes the title and text with the main
 * window resources, then either writes one console line (Target.None) or opens a modal dialog
 * built from XAML text, with one button per reply. Each button runs ReplyCommand, and OnReply
 * stores the button's reply in the dialog's Tag before closing it. Show reads that reply back.
 * Buttons and arguments are cleared after every Show, while the message, target and replies stay
 * set.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Windows;
using System.Windows.Input;

namespace IXMELIX
{
	/// <summary>
	/// Shows localized messages with chosen buttons and returns the reply of the button picked.
	/// </summary>
	public class Notification
	{
		public enum Type { Info, Error, Warning, Question }
		public enum Target { None, PopupWindow }
		public static class Reply
		{
			public const int Cancel = 0, Okay = 1;
		}

		/// <summary>
		/// Executed by the message buttons; the parameter is the reply.
		/// </summary>
		public static readonly RoutedCommand ReplyCommand = new RoutedCommand();

		protected Window m_mainwnd;
		protected Target m_target = Target.PopupWindow;
		protected string m_message = "";
		protected string m_title = "";
		protected Type m_type = Type.Info;
		protected int m_defaultReply = Reply.Okay;
		protected int m_cancelReply = Reply.Cancel;
		protected List<KeyValuePair<string, int>> m_buttons = new List<KeyValuePair<string, int>>();
		protected List<object> m_arguments = new List<object>();

		static Notification()
		{
			// A class binding on Window reaches dialogs built from text, which carry no bindings
			// of their own for this command.
			CommandManager.RegisterClassCommandBinding(typeof(Window), new CommandBinding(ReplyCommand, OnReply));
		}

		public Notification(Window mainwnd)
		{
			m_mainwnd = mainwnd;
		}

		static void OnReply(object sender, ExecutedRoutedEventArgs e)
		{
			Window window = (Window)sender;
			// CommandParameter comes from XAML as a string, e.g. '1' becomes Reply.Okay. An int
			// Tag tells Show that a button was picked.
			window.Tag = int.Parse((string)e.Parameter);
			window.Close();
		}

		public void SetTarget(Target target)
		{
			m_target = target;
		}

		/// <summary>
		/// defaultReply: the reply of the default button (Enter) and the reply without a window;
		/// cancelReply: the reply when the window is closed without a button.
		/// </summary>
		public void SetMessage(string msg, string title, Type type, int defaultReply, int cancelReply)
		{
			m_message = msg;
			m_title = title;
			m_type = type;
			m_defaultReply = defaultReply;
			m_cancelReply = cancelReply;
		}

		public void SetButton(string text, int reply)
		{
			m_buttons.Add(new KeyValuePair<string, int>(text, reply));
		}

		/// <summary>
		/// Fills {index} of the next message.
		/// </summary>
		public void SetArgument(object arg, int index)
		{
			// Pads with nulls, so index 2 on an empty list gives [null, null, arg].
			while (m_arguments.Count <= index)
				m_arguments.Add(null);
			m_arguments[index] = arg;
		}

		public int Show(string msg, string title, Type type)
		{
			SetMessage(msg, title, type, Reply.Okay, Reply.Cancel);
			return Show();
		}

		public int Show()
		{
			string title = m_title.Localize(m_mainwnd.Resources);
			string text = m_message.Localize(m_mainwnd.Resources);
			// Formats only when arguments were set, so braces in a plain message are left alone.
			if (m_arguments.Count > 0)
				text = string.Format(text, m_arguments.ToArray());

			int reply = m_defaultReply;
			if (m_target == Target.None)
			{
				Console.WriteLine("{0} {1}: {2}", m_type, title, text);
			}
			else
			{
				// With no buttons set, a single OK button replies Okay.
				if (m_buttons.Count == 0)
					m_buttons.Add(new KeyValuePair<string, int>("OK", Reply.Okay));

				// The '{}' prefix stops text that starts with '{' from being read as a markup
				// extension.
				string xaml = "<StackPanel Margin='16' xmlns:n='clr-namespace:IXMELIX;assembly=IXMELIX'>" +
					"<TextBlock Text='{}" + Escape(text) + "' TextWrapping='Wrap' MaxWidth='400' Margin='0,0,0,16'/>" +
					"<StackPanel Orientation='Horizontal' HorizontalAlignment='Right'>";
				foreach (KeyValuePair<string, int> button in m_buttons)
				{
					xaml += "<Button Content='{}" + Escape(button.Key.Localize(m_mainwnd.Resources)) + "' MinWidth='80' Margin='8,0,0,0'" +
						" Command='{x:Static n:Notification.ReplyCommand}' CommandParameter='" + button.Value + "'" +
						(button.Value == m_defaultReply ? " IsDefault='True'/>" : "/>");
				}
				xaml += "</StackPanel></StackPanel>";

				Window window = null;
				MessageDialog.Show(ref window, title, xaml, m_mainwnd, true, false);
				// A dialog closed without a button leaves Tag unset, so the cancel reply is
				// returned.
				reply = (window.Tag is int) ? (int)window.Tag : m_cancelReply;
			}
			m_buttons.Clear();
			m_arguments.Clear();
			return reply;
		}

		static string Escape(string text)
		{
			// Newlines become &#10; because attribute parsing would otherwise turn them into
			// spaces.
			return SecurityElement.Escape(text).Replace("\n", "&#10;");
		}
	}
}
