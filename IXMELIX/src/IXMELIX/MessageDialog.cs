using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;

namespace IXMELIX
{
	/// <summary>
	/// A window whose content is given as XAML text (the WPF namespace is the default one).
	/// </summary>
	static class MessageDialog
	{
		/// <summary>
		/// window is set before the dialog shows. Modal: returns the DialogResult; otherwise null.
		/// The command bindings serve the commands of the dialog's own buttons.
		/// </summary>
		public static bool? Show(ref Window window, string title, string xamlText, Window owner, bool modal, bool resizable, params CommandBinding[] commandBindings)
		{
			ParserContext context = new ParserContext();
			context.XmlnsDictionary.Add("", "http://schemas.microsoft.com/winfx/2006/xaml/presentation");
			context.XmlnsDictionary.Add("x", "http://schemas.microsoft.com/winfx/2006/xaml");

			window = new Window();
			window.Title = title;
			window.Content = XamlReader.Parse(xamlText, context);
			window.CommandBindings.AddRange(commandBindings);
			// the names of the text are found through the window (FindName)
			NameScope.SetNameScope(window, NameScope.GetNameScope((DependencyObject)window.Content));
			window.Owner = owner;
			window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			window.SizeToContent = SizeToContent.WidthAndHeight;
			window.ResizeMode = resizable ? ResizeMode.CanResize : ResizeMode.NoResize;
			if (modal)
				return window.ShowDialog();
			window.Show();
			return null;
		}
	}
}
