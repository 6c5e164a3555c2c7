// Stand-in for the licence check library (protection). Reading a licence file always refuses,
// whatever file or key file is given: no key, file or setting makes it pass. The licensed
// functions are reached only through ExecuteFunction, which refuses data that is not OK.
using System;
using System.IO;
using System.Reflection;

namespace protection
{
	public class LicensedFunctionsData
	{
		public bool isOk;
		public string licenseStatusString;
		public string regId;

		public LicensedFunctionsData(string regId)
		{
			this.regId = regId;
			isOk = false;
			licenseStatusString = "_l10n_License_Status_NotLicensed_n01l_";
		}
	}

	public static class LicensedFunctionsWrapper
	{
		/// <summary>
		/// Always refuses: the data keeps the Reg.ID and tells whether a file was found.
		/// </summary>
		public static LicensedFunctionsData ReadLicenseFile(string regId, string licensePath, string pukPath)
		{
			LicensedFunctionsData lfd = new LicensedFunctionsData(regId);
			if (File.Exists(licensePath))
				lfd.licenseStatusString = "_l10n_License_Status_Invalid_n01l_";
			return lfd;
		}

		/// <summary>
		/// Calls the named static method of the licensed assembly, with the Reg.ID as first
		/// argument when passRegId is set. Data that is not OK is refused.
		/// </summary>
		public static object ExecuteFunction(LicensedFunctionsData lfd, string assemblyName, string className, string methodName, bool passRegId, object[] args)
		{
			if (lfd == null || !lfd.isOk)
				throw new UnauthorizedAccessException("_l10n_License_Status_NotLicensed_n01l_");

			Type type = Assembly.Load(assemblyName).GetType(assemblyName + "." + className, true);
			object[] callArgs = args ?? new object[0];
			if (passRegId)
			{
				callArgs = new object[callArgs.Length + 1];
				callArgs[0] = lfd.regId;
				if (args != null)
					args.CopyTo(callArgs, 1);
			}
			MethodInfo method = type.GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
			return method.Invoke(null, callArgs);
		}
	}

	public static class LicensedFunctionsWrapper_IXMELIX5
	{
		public static bool IsPro(LicensedFunctionsData lfd)
		{
			return lfd != null && lfd.isOk;
		}
	}
}
