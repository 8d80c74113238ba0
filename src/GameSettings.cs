/*
 * Inspector-set options that Game reads; CGAEmulation is hidden from the inspector.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class GameSettings : MonoBehaviour {
	public bool UnditherTo256;
	public bool CRTEmulation;
	public bool GammaCorrection;
	public bool Strict;
	public bool UseNewAnimate;
	[HideInInspector] public bool CGAEmulation;
	public float CursorHideSeconds = 3;
}
