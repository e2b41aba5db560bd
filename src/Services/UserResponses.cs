/*
 * User answers as bit flags, so Cancel and Ok can combine.
 */
using System;

namespace Cyviria.MostraLog.Services
{
	[Flags]
	public enum UserResponses
	{
		Cancel = 1,
		Ok = 2
	}
}
