/*
 * Unity component for the heap view. When enabled, it fills the sprite's texture with white pixels
 * from a width-long array and uploads them with Apply. ToggleVisualization flips the object's
 * active state, so each show repaints through OnEnable.
 */
using UnityEngine;
using UnityEngine.UI;

public class VisualizeHeap : MonoBehaviour {

    private Image image;
    private Sprite heapSprite;
    public Jalsanix.Interpreter interpreter = null;

	// Use this for initialization
	void Awake() {
        image = GetComponent<Image>();
        // OnEnable reads this cached sprite, which relies on Awake having run first.
        heapSprite = image.sprite;
	}
	
	// Update is called once per frame
	void Update() {
	}

    private void OnEnable()
    {
        Texture2D sourceTexture = heapSprite.texture;
        Color[] pixels = new Color[sourceTexture.width];
        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i] = Color.white;
        }
        sourceTexture.SetPixels(pixels);
        sourceTexture.Apply();
    }

    public void ToggleVisualization()
    {
        if (gameObject.activeSelf)
        {
            gameObject.SetActive(false);
        }
        else
        {
            gameObject.SetActive(true);
        }
    }
}
