using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace IXMELIX
{
	/// <summary>
	/// Borderless window that shows the current pattern full-screen on the projector screen
	/// (screen ScreenID). Its keys call the handlers added by the structured light UI: Right,
	/// Space or PageDown the next pattern, Home the first pattern, S saves the sequence.
	/// </summary>
	internal class SLPatternWindow : Window
	{
		public static readonly DependencyProperty ScreenIDProperty = DependencyProperty.Register("ScreenID",
			typeof(int), typeof(SLPatternWindow), new PropertyMetadata(0, OnScreenIDChanged));
		public static readonly DependencyProperty ScreenCountProperty = DependencyProperty.Register("ScreenCount",
			typeof(int), typeof(SLPatternWindow), new PropertyMetadata(0));
		public static readonly DependencyProperty PatternIDProperty = DependencyProperty.Register("PatternID",
			typeof(int), typeof(SLPatternWindow), new PropertyMetadata(0));
		public static readonly DependencyProperty PatternCountProperty = DependencyProperty.Register("PatternCount",
			typeof(int), typeof(SLPatternWindow), new PropertyMetadata(0));

		private Image m_image;
		private ExecutedRoutedEventHandler m_saveToDisc;
		private ExecutedRoutedEventHandler m_showFirstPattern;
		private ExecutedRoutedEventHandler m_showNextPattern;

		public SLPatternWindow(Window owner, Notification notification)
		{
			Owner = owner;
			Title = "SLPatternWindow";
			WindowStyle = WindowStyle.None;
			ResizeMode = ResizeMode.NoResize;
			ShowInTaskbar = false;
			ShowActivated = false;
			Background = Brushes.Black;
			m_image = new Image();
			m_image.Stretch = Stretch.Fill;
			Content = m_image;
			KeyDown += OnKeyDown;
		}

		public int ScreenID
		{
			get { return (int)GetValue(ScreenIDProperty); }
			set { SetValue(ScreenIDProperty, value); }
		}

		public int ScreenCount
		{
			get { return (int)GetValue(ScreenCountProperty); }
			set { SetValue(ScreenCountProperty, value); }
		}

		public int PatternID
		{
			get { return (int)GetValue(PatternIDProperty); }
			set { SetValue(PatternIDProperty, value); }
		}

		public int PatternCount
		{
			get { return (int)GetValue(PatternCountProperty); }
			set { SetValue(PatternCountProperty, value); }
		}

		public void AddSaveToDiscEventHandler(ExecutedRoutedEventHandler handler) { m_saveToDisc += handler; }

		public void AddShowFirstPatternEventHandler(ExecutedRoutedEventHandler handler) { m_showFirstPattern += handler; }

		public void AddShowNextPatternEventHandler(ExecutedRoutedEventHandler handler) { m_showNextPattern += handler; }

		/// <summary>
		/// Shows the image full-screen on the projector screen; without that screen the window
		/// stays hidden.
		/// </summary>
		public void SetPatternImage(ImageSource image)
		{
			m_image.Source = image;
			if (!IsVisible)
				PlaceOnScreen();
		}

		private static void OnScreenIDChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
		{
			// a window with a pattern moves, or shows up when it was hidden on a missing screen
			SLPatternWindow wnd = (SLPatternWindow)obj;
			if (wnd.m_image.Source != null)
				wnd.PlaceOnScreen();
		}

		private void PlaceOnScreen()
		{
			System.Windows.Forms.Screen[] screens = System.Windows.Forms.Screen.AllScreens;
			// the count goes to the settings through the binding
			if (ScreenCount != screens.Length)
				ScreenCount = screens.Length;
			if (ScreenID < 0 || ScreenID >= screens.Length)
			{
				Hide();
				return;
			}
			// a normal window moved onto the screen is maximized there
			System.Drawing.Rectangle bounds = screens[ScreenID].Bounds;
			WindowState = WindowState.Normal;
			Left = bounds.Left;
			Top = bounds.Top;
			Width = bounds.Width;
			Height = bounds.Height;
			Show();
			WindowState = WindowState.Maximized;
		}

		// closing (Alt+F4) only hides it, so that the next pattern can show it again
		protected override void OnClosing(CancelEventArgs e)
		{
			e.Cancel = true;
			Hide();
		}

		private void OnKeyDown(object sender, KeyEventArgs e)
		{
			ExecutedRoutedEventHandler handler = null;
			if (e.Key == Key.Right || e.Key == Key.Space || e.Key == Key.PageDown)
				handler = m_showNextPattern;
			else if (e.Key == Key.Home)
				handler = m_showFirstPattern;
			else if (e.Key == Key.S)
				handler = m_saveToDisc;
			if (handler != null)
			{
				handler(this, null);
				e.Handled = true;
			}
		}
	}
}
