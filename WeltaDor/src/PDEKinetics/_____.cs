/*
 * Parses one description line of the form name:type={...}{...} into a name, one of four type
 * keywords and the brace contents.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace WeltaDor.PDEKinetics
{
	public class 反应描述行
	{
		private string 名称 { get; set; }

		private string 类型 { get; set; }

		private string[] 方程 { get; set; }

		public 反应描述行(string 描述)
		{
			// Example: "k1:paramX={a}{b}" matches, giving name k1, type PARAM from its first five
			// letters uppercased, and equations a and b; braces cannot nest.
			Match match = Regex.Match(描述, "^([A-z][0-9A-z]*):([A-z]{5,})=(?:{([^{}]*)})+$");
			if (match.Success)
			{
				this.名称 = match.Groups[1].Captures[0].Value;
				if (match.Groups[2].Captures[0].Value.Length < 5)
				{
					throw new 动力学解析异常("表达式类型格式错误");
				}
				string a;
				if ((a = match.Groups[2].Captures[0].Value.Substring(0, 5).ToUpper()) != null)
				{
					if (a == "PARAM" || a == "INDIV" || a == "VALUE" || a == "DELTA")
					{
						this.类型 = a;
						this.方程 = (from x in Enumerable.Range(0, match.Groups[3].Captures.Count)
						select match.Groups[3].Captures[x].Value).ToArray<string>();
						return;
					}
				}
				throw new 动力学解析异常("无法识别的表达式类型");
			}
			throw new 动力学解析异常("表达骨架无法解析");
		}
	}
}
