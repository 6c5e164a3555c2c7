/*
 * Reaches the nested TakeScreenshotGUI type through reflection and checks how its static New
 * factory splits a semicolon-separated argument into file name and region. A five-field argument
 * gives a wait of 5 and auto-close, and too few fields give null.
 */
using System;
using System.Drawing;
using System.Reflection;
using Xunit;

namespace IXMELIX.Tests
{
	public class TakeScreenshotGUITests
	{
		static object New(string parameter)
		{
			// Passing true makes GetType throw when the type cannot be found, rather than return
			// null.
			Type type = Type.GetType("IXMELIX.MainClass+TakeScreenshotGUI, IXMELIX", true);
			// New is static, so it is invoked with a null target.
			return type.GetMethod("New").Invoke(null, new object[] { parameter });
		}

		static T Get<T>(object gui, string property)
		{
			return (T)gui.GetType().GetProperty(property).GetValue(gui);
		}

		[Fact]
		public void ScreenshotArgumentIsParsedIntoFileRegionAndWait()
		{
			object gui = New("shot.png;10;20;300;200");
			Assert.Equal("shot.png", Get<string>(gui, "Filename"));
			Assert.Equal(new Rectangle(10, 20, 300, 200), Get<Rectangle>(gui, "Roi"));
			Assert.Equal(5.0, Get<double>(gui, "WaitTime"));
			Assert.True(Get<bool>(gui, "IsAutoClose"));

			// Empty fields are dropped, so four values are too few.
			Assert.Null(New("shot.png;;10;20;300"));
			// A value that does not parse counts as 0.
			Assert.Equal(new Rectangle(0, 20, 300, 200), Get<Rectangle>(New("shot.png;x;20;300;200;2"), "Roi"));
		}
	}
}
