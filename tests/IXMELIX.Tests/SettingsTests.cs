/*
 * Checks that boolean and double settings write their attribute text independently of the culture.
 * Under de-DE, where the decimal separator is a comma, false must be written as False and 0.25 as
 * 0.25, and a ListSetting must read that text back as 0.25.
 */
using System.Globalization;
using System.Threading;
using System.Xml;
using Xunit;

namespace IXMELIX.Tests
{
	public class SettingsTests
	{
		[Fact]
		public void SettingsStoreBoolsAsTrueFalseAndNumbersInvariantWhateverTheCulture()
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml("<Setting value=''/>");
			XmlAttribute value = document.DocumentElement.Attributes["value"];
			CultureInfo culture = Thread.CurrentThread.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				// the scripter compares the text with "False", ScanView parses it with bool.Parse
				new BoolSetting(value).Value = false;
				Assert.Equal("False", value.Value);
				new SettingDouble(value).Value = 0.25;
				Assert.Equal("0.25", value.Value);
				Assert.Equal(0.25, new ListSetting(value).Value);
			}
			finally
			{
				// Restoring the culture keeps later code on this thread from running under de-DE.
				Thread.CurrentThread.CurrentCulture = culture;
			}
		}
	}
}
