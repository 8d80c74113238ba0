/*
 * A Unity component that spins its object about the world up axis at 120 degrees per second. The
 * spin is applied on top of the rotation the object had at Awake.
 */
using UnityEngine;

public class SpinCube : MonoBehaviour 
{
    private Quaternion rotationOrig;
    private float angle = 0.0f;

    void Awake () 
    {
        rotationOrig = transform.rotation;
    }
 
    void Start () 
    {
    }
		
    void Update () 
    {
        angle += Time.deltaTime * 120f;
        // Wrapping keeps the angle between 0 and 360, so it does not grow and lose float precision
        // over long runs.
        angle %= 360f;

        transform.rotation = Quaternion.AngleAxis(angle, Vector3.up) * rotationOrig;
    }
}
