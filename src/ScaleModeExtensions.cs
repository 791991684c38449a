internal static class ScaleModeExtensions
{
	public static bool IsValidScaleMode(this LanguageSource value)
	{
		if ((int)value >= 0)
		{
			return (int)value <= 2;
		}
		return false;
	}
}
