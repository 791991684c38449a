internal static class DisplayModeExtensions
{
	public static bool IsValidDisplayMode(this DisplayMode value)
	{
		if ((int)value >= 0)
		{
			return (int)value <= 2;
		}
		return false;
	}
}
