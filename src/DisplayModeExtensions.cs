/// <summary>
/// Checks that a DisplayMode value falls between Original and Both, inclusive.
/// </summary>
internal static class DisplayModeExtensions
{
	public static bool IsValidDisplayMode(this DisplayMode value)
	{
		if (value >= DisplayMode.Original)
		{
			return value <= DisplayMode.Both;
		}
		return false;
	}
}
