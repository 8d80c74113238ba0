using UnityEngine;

namespace Jalsanix {
	/// <summary>
	/// The overlay for one cast member, on Interpreter.DebugCastPrefab. Interpreter.CopyCastInfo
	/// refreshes it each animation cycle while DebugSettings.DebugCast is set.
	/// </summary>
	public class DebugCast : MonoBehaviour {
		/// <summary>
		/// The actor's cel rectangle on the picture.
		/// </summary>
		public Rectangle Bounds { get; private set; }
		/// <summary>
		/// The actor's name.
		/// </summary>
		public string Label { get; private set; }
		internal SignalBits Signal { get; private set; }

		public void SetBounds(Rectangle rect) {
			Bounds = rect;
		}

		internal void SetText(string text, SignalBits signal) {
			Label = text;
			Signal = signal;
		}
	}
}
