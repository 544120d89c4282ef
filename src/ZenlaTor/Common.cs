/*
 * Holds a fixed separator for splitting decoded configuration text, a folder derived from the
 * entry assembly's location, and a reversible text encoding. EncryptString XORs each character
 * with 9000, writes the result as hex and reverses the whole string. DecryptString reverses the
 * string back and decodes it two hex digits at a time.
 */
namespace ZenlaTor
{
	using System;
	using System.Linq;
	using System.Text;
	using System.Reflection;
	using System.IO;





	public class Common
	{

        #region Properties

        /// <summary>
        /// Get the separator to parse the data during data exchange.
        /// </summary>
        public static string Separator
		{
			get
			{
				return "<<!LEPSEP!>>";
			}
		}

		public static string ExecutionPath
		{
			get
			{
                // The location is trimmed of backslashes and given exactly one trailing backslash
                // before Directory.GetParent, and Parent then climbs one further level.
                string execDir = Assembly.GetEntryAssembly().Location.TrimEnd('\\');
                return Directory.GetParent(execDir.EndsWith("\\") ? execDir : execDir + "\\").Parent.FullName;
			}
		}

        #endregion

        #region Internal methods

        internal static string DecryptString(string inputString)
		{
			StringBuilder sb = new StringBuilder();
			try
			{
				var arr1 = inputString.ToCharArray();
				var arr2 = arr1.Reverse();
				string tempString = "";
				foreach (char c in arr2)
				{
					tempString += c.ToString();
				}
				// Each pair of hex digits yields one character. For example, "69" is 0x69, XOR
				// 9000 gives 0x2341, and the byte cast keeps 0x41, which becomes 'A'. On a
				// malformed pair or an odd leftover length the catch returns what was decoded so
				// far.
				while (tempString.Length > 0)
				{
					string paragraph = tempString.Substring(0, 2);
					tempString = tempString.Substring(2);
					Int32 number = Convert.ToInt32(Convert.ToInt64(paragraph, 16));
					number = number ^ 9000;
					byte[] b = new byte[] { (byte)number };
					byte[] converted = Encoding.Convert(Encoding.Default, Encoding.Unicode, b);
					sb.Append(Convert.ToChar(converted[0]));
				}

			}
			catch { }

			return sb.ToString();
		}

		internal static string EncryptString(string plainString)
		{
			StringBuilder sb1 = new StringBuilder();
			StringBuilder sb2 = new StringBuilder();

			foreach (char c in plainString)
			{
				int intVal = (Convert.ToChar((Convert.ToInt64(c) ^ 9000)));
				string hexVal = intVal.ToString("X").TrimStart("23".ToCharArray());
				sb2.Append(hexVal);
			}

			var arr1 = sb2.ToString().ToCharArray();

			var arr2 = arr1.Reverse();

			foreach (char c in arr2)
			{
				sb1.Append(c);
			}
			return sb1.ToString();
		}

        #endregion
    }
}
