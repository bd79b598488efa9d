/*
 * Static class that declares no members and cannot be instantiated.
 */
namespace WeltaDor.PDEKinetics
{
	public static class 动力学解析工具
	{
	}
}
