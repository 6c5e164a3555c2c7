/*
 * Shows a borderless black splash window centred on screen, with the logo from the application's
 * gfx folder when that file exists. It closes itself three seconds after it is first shown.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace IXMELIX
{
	public class SplashScreen : Form
	{
		protected Timer m_timer;

		/// <summary>
		/// A borderless form in the screen centre showing the logo (when there is one).
		/// </summary>
		public SplashScreen()
		{
			FormBorderStyle = FormBorderStyle.None;
			StartPosition = FormStartPosition.CenterScreen;
			ShowInTaskbar = false;
			BackColor = Color.Black;
			string logo = AppDomain.CurrentDomain.BaseDirectory + "gfx/logo_inverse.png";
			if (File.Exists(logo))
			{
				BackgroundImage = Image.FromFile(logo);
				BackgroundImageLayout = ImageLayout.Center;
			}
			m_timer = new Timer();
			// The 3000 ms countdown starts in OnShown, not here, so time before the form appears
			// does not count.
			m_timer.Interval = 3000;
			m_timer.Tick += timer_Tick;
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			m_timer.Start();
		}

		protected override void Dispose(bool disposing)
		{
			// The timer is disposed only on explicit disposal, not from a finalizer.
			if (disposing)
				m_timer.Dispose();
			base.Dispose(disposing);
		}

		void timer_Tick(Object sender, EventArgs e)

		{
			Close();
		}
	}
}
