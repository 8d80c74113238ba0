/*
 * Spawns one cube per colour in PaletteHelper's table, placing each at its RGB values as
 * coordinates and tinting it that colour, then spins the parent about the vertical axis.
 */
using UnityEngine;
using Jalsanix;

public class TestPaletteColors : MonoBehaviour 
{
	public GameObject LittleCubePrefab;
	public float degreesPerSecond = 100f;
	private float currentAngle = 0f;

	// Use this for initialization
	void Start () 
	{
		PaletteHelper.Initialize();

		for(int i = 0; i < PaletteHelper.g_egaColorsUnditheredCompactGamma.Length; ++i)
		{
			GameObject cube = Instantiate(LittleCubePrefab);
			cube.transform.parent = this.transform;
			Color thisColor = PaletteHelper.g_egaColorsUnditheredCompactGamma[i];
			// Going through Vector4 to Vector3 drops alpha, so red, green and blue become x, y and
			// z.
			cube.transform.position = (Vector3)(Vector4)(thisColor);
			cube.GetComponent<MeshRenderer>().material.color = thisColor;
		}
	
	}
	
	// Update is called once per frame
	void Update () 
	{
		currentAngle += Time.deltaTime * degreesPerSecond;
		// Wrapping at 360 keeps the angle within one turn.
		currentAngle %= 360f;
		transform.rotation = Quaternion.AngleAxis(currentAngle, Vector3.up);
	}
}
