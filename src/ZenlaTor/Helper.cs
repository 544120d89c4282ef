/*
 * Decodes text with the same steps as Common.DecryptString: reverse the string, read two hex
 * digits at a time, XOR with 9000 and keep the low byte as a character.
 */
using System.Linq;
using System.Text;
using System;
namespace ZenlaTor
{
    class Helper
	{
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
				// The catch swallows malformed input, leaving the characters decoded so far.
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
	}
}
