/*
 * IsAny is true if any tested signal bit is set, and IsSet only if all of them are; an empty mask
 * passes IsSet and fails IsAny.
 */
using System;

namespace Jalsanix
{
	internal static class ExtensionMethods
	{
		public static bool IsAny(this SignalBits signal, SignalBits toTest)
		{
			return ((UInt16)((UInt16)signal & (UInt16)toTest)) != 0;
		}

		public static bool IsSet(this SignalBits signal, SignalBits toTest)
		{
			return ((UInt16)((UInt16)signal & (UInt16)toTest)) == (UInt16)toTest;
		}
	}
}
