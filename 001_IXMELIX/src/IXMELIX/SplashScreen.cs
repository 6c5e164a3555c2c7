using System;
using System.Windows.Forms;

namespace IXMELIX
{
	/// <summary>
	/// Splash window that closes itself when its timer fires.
	/// </summary>
	public class SplashScreen : Form
	{

		void timer_Tick(Object sender, EventArgs e)

		{
			Close();
		}
	}
}
