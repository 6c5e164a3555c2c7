/*
 * Checks that a licence file that does not validate gives data that is not OK and not Pro but
 * still keeps the given registration id. Running the OBJ export through ExecuteFunction with that
 * data must throw UnauthorizedAccessException and leave the output file empty.
 */
using System;
using System.IO;
using protection;
using Xunit;

namespace IXMELIX.Tests
{
	public class LicensedFunctionsTests
	{
		[Fact]
		public void ExportIsRefusedBehindTheLicenceCheck()
		{
			string licensePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lic");
			File.WriteAllText(licensePath, "YUD4P0-TEST-LICENCE");
			try
			{
				LicensedFunctionsData lfd = LicensedFunctionsWrapper.ReadLicenseFile("D5P-1234", licensePath, "puk.dat");
				Assert.False(lfd.isOk);
				Assert.Equal("D5P-1234", lfd.regId);
				Assert.False(LicensedFunctionsWrapper_IXMELIX5.IsPro(lfd));

				string objPath = licensePath + ".obj";
				using (StreamWriter writer = new StreamWriter(objPath))
				{
					// The writer is followed by nine floats (three x,y,z points), two nulls and
					// the indices 0, 1, 2.
					object[] args = { writer, new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, null, null, new int[] { 0, 1, 2 } };
					Assert.Throws<UnauthorizedAccessException>(() =>
						LicensedFunctionsWrapper.ExecuteFunction(lfd, "LicensedFunctions", "MeshIO", "SaveOBJ", true, args));
				}
				// A length of zero shows nothing reached the writer before the export was refused.
				Assert.Equal(0, new FileInfo(objPath).Length);
				File.Delete(objPath);
			}
			finally
			{
				File.Delete(licensePath);
			}
		}
	}
}
