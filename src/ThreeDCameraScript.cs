using UnityEngine;

/// <summary>
/// The camera of the 3D view (Interpreter.ThreeDCamera), driven by the DoAvoider 3D sub-calls:
/// it turns about the vertical axis, moves along its view or up and down, and returns to where
/// the scene placed it.
/// </summary>
public class ThreeDCameraScript : MonoBehaviour {
	// World units per step of MoveForward, and per unit of MoveUpDown's amount.
	const float StepSize = 0.1f;

	Vector3 startPosition;
	Quaternion startRotation;

	void Awake() {
		startPosition = transform.localPosition;
		startRotation = transform.localRotation;
	}

	/// <summary>
	/// Turns by amount degrees about the vertical axis; positive turns right.
	/// </summary>
	public void Rotate(short amount) {
		transform.localRotation = Quaternion.AngleAxis(amount, Vector3.up) * transform.localRotation;
	}

	public void MoveForward() {
		transform.localPosition += transform.localRotation * Vector3.forward * StepSize;
	}

	/// <summary>
	/// Moves up by amount steps; a negative amount moves down.
	/// </summary>
	public void MoveUpDown(short amount) {
		transform.localPosition += Vector3.up * (amount * StepSize);
	}

	public void ResetCamera() {
		transform.localPosition = startPosition;
		transform.localRotation = startRotation;
	}
}
