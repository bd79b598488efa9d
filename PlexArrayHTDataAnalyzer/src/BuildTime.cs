/// <summary>
/// Build moment as DateTime ticks, read as UTC for version text.
/// </summary>
internal static class BuildTime
{
	
	public static long CompileTime = 639093499479622513;
}
