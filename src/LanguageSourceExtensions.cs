internal static class LanguageSourceExtensions
{
	public static bool IsValidLanguageSource(this LanguageSource value)
	{
		if (value >= LanguageSource.None)
		{
			return value <= LanguageSource.Language;
		}
		return false;
	}
}
