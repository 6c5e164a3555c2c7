using System.Text.RegularExpressions;
using System.Windows;

namespace IXMELIX
{
	static class LocalizeExtension
	{
		static readonly Regex s_token = new Regex("_l10n_[A-Za-z0-9_]*?_n01l_");

		/// <summary>
		/// Replaces each _l10n_KEY_n01l_ token by the string resource of that key; tokens with no
		/// resource stay.
		/// </summary>
		public static string Localize(this string text, ResourceDictionary resources)
		{
			return s_token.Replace(text, m => (resources[m.Value] as string) ?? m.Value);
		}
	}
}
