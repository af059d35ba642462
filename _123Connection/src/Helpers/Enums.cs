/*
 * Enumerations naming a screen orientation and a rotation preference.
 */
namespace _123Helpers
{
	public enum OrientationEnum
	{
		Portrait,
		Landscape
	}

	public enum RotationPreferenceEnum
	{
		ScreenOrientationSensorAware,
		Portrait,
		Landscape
	}
}
