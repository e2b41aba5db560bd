/*
 * Enums for data import: the kinds of column a record needs, each labelled through a localized
 * resource description, and the field separator choices.
 */
using Cyviria.MostraLog.Properties;

namespace Cyviria.MostraLog.Model
{
	internal enum RequiredDataType
	{
		[LocalizedDescription(typeof(Resources), nameof(Resources.columnDate))]
		Date,
		[LocalizedDescription(typeof(Resources), nameof(Resources.columnTimestamp))]
		Timestamp,
		[LocalizedDescription(typeof(Resources), nameof(Resources.columnTemperature))]
		Temperature,
		[LocalizedDescription(typeof(Resources), nameof(Resources.textBlockHumidity))]
		Humidity
	}
	internal enum FieldDelimiter
	{
		Tab,
		Comma,
		Semicolon,
		Slash,
		/// <summary>
		/// Custom has no separator character of its own here.
		/// </summary>
		Custom
	}
}
