/*
 * Enumerates language choices, each with a fixed numeric value.
 */
namespace RepoHudPlus;

public enum ModLanguage
{
	/// <summary>
	/// Zero, so an unset or default value of this enum is Auto.
	/// </summary>
	Auto = 0,
	English = 1,
	Portuguese = 2,
	Spanish = 3,
	Chinese = 4,
	Japanese = 5
}
