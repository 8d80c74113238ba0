using UnityEngine;
using Jalsanix;

/// <summary>
/// Debugging switches, on the same object as Game and Interpreter. EnabledDebug makes the game's
/// debug sentinel files exist and keeps disposed objects for the debugger.
/// </summary>
public class DebugSettings : MonoBehaviour {
	public bool EnabledDebug;
	public bool StartInRoom;
	public ushort RoomNumber;
	public bool ShowPaletteIndices;
	public bool DebugCast;
	public bool runInBackground;
	public bool BreakAtStartup;
	public bool CollectParseAnalytics;

	/// <summary>
	/// The game ships without source, so the line names the script whose segment holds the
	/// address and the offset from the start of that script.
	/// </summary>
	public string GetSourceLine(Reg instructionPtr) {
		Script script = GetComponent<Interpreter>().GetScriptThatHasObjectAddress(instructionPtr);
		if (script == null) {
			return string.Format("{0}: not in a loaded script", instructionPtr);
		}
		return string.Format("{0}: script {1:d3} +{2:x4}", instructionPtr, script.Number, (instructionPtr - script.LoadAddress).Value);
	}

	public void ReportFailedInput(int room, string realInput, string promptInput) {
		Debug.Log(string.Format("Failed input in room {0}: \"{1}\" (typed \"{2}\")", room, realInput, promptInput));
	}

	internal void ReportFailedInput(int room, ParseFailType type, string line) {
		Debug.Log(string.Format("Failed input in room {0} ({1} fail): \"{2}\"", room, type, line));
	}
}
