/*
 * Single-character string constants, one each for the controller face buttons, bumpers and
 * triggers, usable wherever text is accepted.
 */
namespace Jalsanix
{
	public class Glyph
	{
		public const string ButtonA = "\x7F";
		public const string ButtonY = "\x82";
		public const string ButtonB = "\x80";
		public const string ButtonX = "\x81";
		public const string LeftBumper = "\x83";
		public const string RightBumper = "\x84";
		public const string LeftTrigger = "\x85";
		public const string RightTrigger = "\x86";
	}
}
