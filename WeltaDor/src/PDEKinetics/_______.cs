/*
 * Exception with an optional message, thrown by 反应描述行 on unparseable lines.
 */
using System;

namespace WeltaDor.PDEKinetics
{
	public class 动力学解析异常 : Exception
	{
		internal 动力学解析异常(string 错误 = "") : base(错误)
		{
		}
	}
}
