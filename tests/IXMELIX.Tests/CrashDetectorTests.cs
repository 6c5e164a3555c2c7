/*
 * Checks that a CrashDetector left undisposed leaves its marker file, so the next detector reports
 * a crash, and that disposing it removes the marker and the carved dump file, after which a fresh
 * detector reports none.
 */
using System;
using System.IO;
using Xunit;

namespace IXMELIX.Tests
{
	public class CrashDetectorTests
	{
		[Fact]
		public void ARunThatIsNotDisposedIsReportedAsCrashByTheNextRun()
		{
			string file = AppDomain.CurrentDomain.BaseDirectory + "RalroNoRunning.txt";
			// Deleting the marker first lets the first detector start as if no earlier run had
			// crashed.
			File.Delete(file);

			CrashDetector crashed = new CrashDetector();
			Assert.False(crashed.DidDetectApplicationCrash());
			Assert.True(File.Exists(file));

			CrashDetector next = new CrashDetector();
			Assert.True(next.DidDetectApplicationCrash());

			string carved = next.getCarvedFilePath() + "_dump.txt";
			File.WriteAllText(carved, "dump");
			next.Dispose();
			Assert.False(File.Exists(file));
			Assert.False(File.Exists(carved));

			CrashDetector clean = new CrashDetector();
			Assert.False(clean.DidDetectApplicationCrash());
			clean.Dispose();
		}
	}
}
