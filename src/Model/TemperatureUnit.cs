namespace Cyviria.MostraLog.Model
{
	/// <summary>
	/// Temperature measurement units.
	/// </summary>
	public enum TemperatureUnit : uint
	{
		/// <summary>
		/// The numeric values are sent to and read from the device as its unit code, so they must
		/// not change.
		/// </summary>
		Celsius = 0,
		Fahrenheit = 1
	}
}
