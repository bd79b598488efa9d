/*
 * Defines a parameterless marker attribute allowed only on classes.
 */
using System;

namespace WeltaDor.CodeGenerators
{
	[AttributeUsage(AttributeTargets.Class)]
	public class AutoStatisticsAttribute : Attribute
	{
		public AutoStatisticsAttribute() { }
	}
}
