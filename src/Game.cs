/*
 * Runs the interpreter's palette-indexed screen through palette lookup materials into a true-color
 * render texture, which is shown on one of two output planes. Awake fixes the picture size first,
 * because the texture sizes, the plane scaling and the camera fit all read it. It then builds the
 * graphics system before the textures, since the lookup code reads its active screen. Update
 * handles plane choice, resizing, pausing and the cursor each frame. OnPreRender uploads a new
 * frame only when the graphics system marks the display dirty, and it re-blits every frame while
 * 3D is enabled.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Jalsanix;

public class Game : MonoBehaviour
{
	public Jalsanix.Console console;
	public GameObject controlPanel;
	int currentDisplayIndex;
	/// <summary>
	/// Two byte-per-pixel frame textures used in turn; currentDisplayIndex selects the one that was
	/// uploaded last.
	/// </summary>
	Texture2D[] theDisplays = new Texture2D[2];
	RenderTexture theDisplayTrueColor;
	public MeshRenderer ourRenderer;
	public MeshRenderer regularRenderer;
	public UnityEngine.UI.Text fpsCounter;
	public RenderTexture theDispayDrone3D;
	public Material paletteMaterial3D;
	public Material paletteMaterial;
	public Material showPaletteIndexMaterial;
	public bool Widescreen = true;
	DebugSettings debugSettings;
	/// <summary>
	/// Undither setting seen by the last lookup update, so a change can force one full redraw.
	/// </summary>
	bool lastUnditherTo256;

	public void Toggle256() {
		settings.UnditherTo256 = !settings.UnditherTo256;
		// Both materials are updated, but only the first call sees the setting change and triggers
		// the redraw.
		ApplyLookupTexture(paletteMaterial);
		ApplyLookupTexture(paletteMaterial3D);
	}

	public void ToggleCRT() {
		settings.CRTEmulation = !settings.CRTEmulation;
	}

	public void SaveScreenshot() {
		RenderTexture.active = theDisplayTrueColor;

		Texture2D image = new Texture2D(theDisplayTrueColor.width, theDisplayTrueColor.height);
		image.ReadPixels(new Rect(0, 0, theDisplayTrueColor.width, theDisplayTrueColor.height), 0, 0);

		// flip the image
		Color[] pix = image.GetPixels();
		// Swaps row y with row height-1-y for the top half only, so each pair is swapped once;
		// with an odd height the middle row stays put.
		for (int y = 0; y < theDisplayTrueColor.height / 2; y++) {
			int bottom_row = y * theDisplayTrueColor.width;
			int top_row = (theDisplayTrueColor.height - y - 1) * theDisplayTrueColor.width;
			for (int x = 0; x < theDisplayTrueColor.width; x++) {
				Color col = pix[bottom_row + x];
				pix[bottom_row + x] = pix[top_row + x];
				pix[top_row + x] = col;
			}
		}
		image.SetPixels(pix);
		image.Apply();

		// Written to a fixed relative path, so each capture replaces the previous one.
		File.WriteAllBytes("SCI-Capture.png", image.EncodeToPNG());
		Destroy(image);
		RenderTexture.active = null;
	}

	void OnPreRender() {
		// There's a bug with the material not updating its texture between input/output, so we have to manually do it
		ApplyLookupTexture(paletteMaterial);
		ApplyLookupTexture(paletteMaterial3D);

		// With 3D enabled, a frame that is not dirty still re-blits the last uploaded texture, so
		// the 3D layer has something to draw over.
		if (graphics.DisplayDirty || interpreter.Kernel.Enable3D) {
			if (graphics.DisplayDirty) { // 3D draw still requires the current display
				var display = graphics.ApplyPostProcess();
				display = interpreter.ApplyVignette(display);
				display = interpreter.DrawMenuOnTop(display);

				// Smear
				currentDisplayIndex++;
				// The index alternates 0, 1, 0, … between the two frame textures.
				currentDisplayIndex %= theDisplays.Length;
				theDisplays[currentDisplayIndex].LoadRawTextureData(display);
				theDisplays[currentDisplayIndex].Apply();
				graphics.DisplayDirty = false;
			}

			GL.sRGBWrite = false;
			// The palette material maps each stored index to a color through _LookupTex; the debug
			// material is swapped in when ShowPaletteIndices is set.
			Graphics.Blit(theDisplays[currentDisplayIndex], theDisplayTrueColor, debugSettings.ShowPaletteIndices ? showPaletteIndexMaterial : paletteMaterial);
			if (interpreter.Kernel.Enable3D) {
				Graphics.Blit(theDispayDrone3D, theDisplayTrueColor, paletteMaterial3D);
			}
			ourRenderer.material.mainTexture = theDisplayTrueColor;
			regularRenderer.material.mainTexture = theDisplayTrueColor;
		}
	}

	/// <summary>
	/// Creates a one-byte-per-pixel texture of the picture size that holds palette indices; point
	/// filtering keeps neighboring indices from blending into values that are not in the palette.
	/// </summary>
	Texture2D MakeSCITexture() {
		Texture2D theDisplay = new Texture2D(
			SCIHelper.PicWidth,
			SCIHelper.PicHeight,
			TextureFormat.Alpha8, // Way faster than ARGB32, pixel by pixel (single byte)
			false,
			true);
		theDisplay.filterMode = FilterMode.Point;
		theDisplay.wrapMode = TextureWrapMode.Clamp;
		return theDisplay;
	}

	Texture2D theLookup16;
	Texture2D theLookup256;

	int lastScreenHeight;
	int lastScreenWidth;
	GameSettings settings;
	Interpreter interpreter;
	Jalsanix.GraphicsSystem graphics;

	public Texture2D InitializeMaterial(MeshRenderer theRenderer) {

		// Lookup table textures
		Texture2D theDisplay = MakeSCITexture();
		theLookup16 = new Texture2D(
			256, 1,
			TextureFormat.ARGB32,
			false,
			true);
		theLookup16.filterMode = FilterMode.Point;
		theLookup16.wrapMode = TextureWrapMode.Clamp;
		// Repeats the 16 EGA colors across all 256 entries, so any index i shows color i % 16, for
		// example index 35 shows color 3.
		for (int i = 0; i < 256; i += 16) {
			theLookup16.SetPixels(i, 0, 16, 1, PaletteHelper.g_egaColors);
		}
		theLookup16.Apply();

		theLookup256 = new Texture2D(
			256, 1,
			TextureFormat.ARGB32,
			false,
			true);
		theLookup256.filterMode = FilterMode.Point;
		theLookup256.wrapMode = TextureWrapMode.Clamp;

		theLookup256.SetPixels(PaletteHelper.g_egaColorsUnditheredGamma);
		theLookup256.Apply();

		// Seeds the change tracker, so the first lookup update does not force a redraw.
		lastUnditherTo256 = settings.UnditherTo256;
		if (theRenderer != null) {
			ApplyLookupTexture(theRenderer.material);
			theRenderer.material.mainTexture = theDisplay;
		}
		return theDisplay;
	}

	void ApplyLookupTexture(Material material) {
		// The 256-entry table is used only on the visual screen, with undithering on and CGA
		// emulation off. Every other case falls back to the 16-color table.
		if (graphics.ActiveScreen == DrawEnable.Visual && settings.UnditherTo256 && !settings.CGAEmulation) {
			material.SetTexture("_LookupTex", theLookup256);
		} else {
			material.SetTexture("_LookupTex", theLookup16);
		}
		if (lastUnditherTo256 != settings.UnditherTo256) {
			// Update the whole screen
			graphics.BitsShowGlobal(graphics.WindowManagerPort.GlobalClientRect, true);
			lastUnditherTo256 = settings.UnditherTo256;
		}
	}

	void Start() {
	}

	public static void ScaleOutputPlane(Transform tx) {
		Vector3 scale = tx.localScale;
		// Makes the plane's width-to-height ratio match the picture; with a y scale of 10 and a
		// 356×200 picture, x becomes 17.8.
		scale.x = scale.y * SCIHelper.PicWidth / SCIHelper.PicHeight;
		tx.localScale = scale;
	}

	void Awake() {
		// Widescreen widens the picture to 356 while the height stays at 200.
		if (Widescreen) {
			SCIHelper.PicHeight = 200;
			SCIHelper.PicWidth = 356;
		} else {
			SCIHelper.PicHeight = 200;
			SCIHelper.PicWidth = 320;
		}
		SCIHelper.SCIRect = new Rectangle(0, 0, SCIHelper.PicWidth, SCIHelper.PicHeight);
		ScaleOutputPlane(ourRenderer.transform);
		ScaleOutputPlane(regularRenderer.transform);

		PaletteHelper.Initialize();

		debugSettings = GetComponent<DebugSettings>();
		settings = GetComponent<GameSettings>();
		interpreter = GetComponent<Jalsanix.Interpreter>();

		lastScreenWidth = UnityEngine.Screen.width;
		lastScreenHeight = UnityEngine.Screen.height;

		ReevaluateCameraSize();

		ResourceLoader resourceLoader = new ResourceLoader();

		graphics = new Jalsanix.GraphicsSystem(settings, interpreter);
		// Passing null only builds the lookup tables and one frame texture; the materials are
		// given their lookups later, in OnPreRender.
		theDisplays[0] = InitializeMaterial(null);
		theDisplays[1] = MakeSCITexture();
		theDisplayTrueColor = new RenderTexture(SCIHelper.PicWidth, SCIHelper.PicHeight, 0,
			RenderTextureFormat.Default, RenderTextureReadWrite.Linear); // for smooth filtering
		theDisplayTrueColor.filterMode = FilterMode.Point; // linear+anisotropic in the shader
		theDisplayTrueColor.wrapMode = TextureWrapMode.Clamp;

		// Main
		interpreter.Initialize(graphics, resourceLoader);
		graphics.SetInterpreter(interpreter);
	}

	public Interpreter Interpreter {
		get { return interpreter; }
	}

	public bool CaptureInput {
		get;
		set;
	}

	void ReevaluateCameraSize() {
		// Takes the largest whole multiple of the picture that fits both screen dimensions, and at
		// least 1. For 1920×1080 with a 356×200 picture, 1080/200 = 5 and 1920/356 = 5, so the
		// multiplier is 5.
		int screenMultiplier = lastScreenHeight / SCIHelper.SCIRect.Height;
		screenMultiplier = Mathf.Min(lastScreenWidth / SCIHelper.SCIRect.Width, screenMultiplier);
		screenMultiplier = Mathf.Max(1, screenMultiplier);

		// We have to chop off the part of the screen that is outside, since we can't scroll with the mouse otherwise
		int actualHeightUsed = screenMultiplier * SCIHelper.SCIRect.Height;
		// Grows the orthographic size by the ratio of screen height to used height; in that
		// example 1080/1000 * 5 gives 5.4. The picture then fills exactly its whole-multiple
		// height, and the margin lies outside the ±5 world edges set below.
		float cropCameraToSize = (float)lastScreenHeight / actualHeightUsed * 5;

		GetComponent<Camera>().orthographicSize = cropCameraToSize;

		float topWorld = 5;
		float bottomWorld = -5;
		Vector3 outputScale = ourRenderer.gameObject.transform.lossyScale;
		float aspect = outputScale.x / outputScale.y;
		// Left and right edges come from the plane's world-scale aspect, with left at positive x
		// and right at negative x.
		float leftWorld = aspect * 5;
		float rightWorld = -aspect * 5;
		Vector3 topLeft = new Vector3(leftWorld, topWorld, 0);
		Vector3 bottomRight = new Vector3(rightWorld, bottomWorld, 0);

		interpreter.SetPlaneWorldBoundaries(topLeft, bottomRight);
		Vector2 topLeftScreen = Camera.main.WorldToScreenPoint(topLeft);
		Vector2 bottomRightScreen = Camera.main.WorldToScreenPoint(bottomRight);
		interpreter.SetPlaneBoundaries(topLeftScreen, bottomRightScreen);

		// Tells the output shaders the whole-number scale from input pixels to screen pixels.
		Vector4 outputToInput = new Vector4(screenMultiplier, screenMultiplier, 0, 0);
		ourRenderer.material.SetVector("_RatioOfOutputToInput", outputToInput);
		regularRenderer.material.SetVector("_RatioOfOutputToInput", outputToInput);
	}

	public void ClearSaves() {
		PlayerPrefs.DeleteAll();
	}

	float cursorTimeout;
	Vector3 lastMousePosition;
	private void Update() {
		ourRenderer.material.mainTexture = theDisplayTrueColor;
		regularRenderer.material.mainTexture = theDisplayTrueColor;
		// Only one of the two planes is active, chosen by the CRT setting; both get the same
		// texture.
		ourRenderer.gameObject.SetActive(settings.CRTEmulation);
		regularRenderer.gameObject.SetActive(!settings.CRTEmulation);

		// Ctrl+Shift+D pauses the interpreter.
		if (Input.GetKeyDown(KeyCode.D) && Input.GetKey(KeyCode.LeftShift) && Input.GetKey(KeyCode.LeftControl)) {
			Break();
		}
		if (Input.mousePosition != lastMousePosition) {
			lastMousePosition = Input.mousePosition;
			// Any mouse movement restarts the hide countdown; the cursor stays visible only while
			// the countdown is above zero.
			cursorTimeout = settings.CursorHideSeconds;
		}
		if (cursorTimeout > 0) {
			cursorTimeout -= Time.deltaTime;
		}
		if (lastScreenWidth != UnityEngine.Screen.width || lastScreenHeight != UnityEngine.Screen.height) {
			// Changed resolution or resized
			lastScreenWidth = UnityEngine.Screen.width;
			lastScreenHeight = UnityEngine.Screen.height;
			ReevaluateCameraSize();
		}
		bool paused = interpreter.IsPaused;
		console.gameObject.SetActive(paused);
		// Adds the stop line only on the frame where the interpreter goes from running to paused.
		if (!interpreter.WasPaused && interpreter.IsPaused) {
			console.AddDefaultStopLine();
		}
		interpreter.AcceptInput = !paused;
		if (paused) {
			// The control panel is switched on when paused but is not switched off here.
			controlPanel.SetActive(true);
		}
		if (paused) {
			// While paused, the system cursor replaces the game cursor and is always visible.
			UnityEngine.Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
			UnityEngine.Cursor.visible = true;
		} else {
			UnityEngine.Cursor.visible = interpreter.Kernel.IsCursorVisible && cursorTimeout > 0;
			if (UnityEngine.Cursor.visible) {
				Jalsanix.Cursor cursor = interpreter.Kernel.CursorResource;
				if (cursor != null) {
					// The cel's placement values set the hotspot of the game cursor.
					UnityEngine.Cursor.SetCursor(cursor.Texture, new Vector2(cursor.Cel.XPlacement, cursor.Cel.YPlacement), CursorMode.Auto);
				}
			}
		}
	}

	public void Break() {
		interpreter.IsPaused = true;
	}

	public void ShowVisual() {
		graphics.ActiveScreen = DrawEnable.Visual;
		// Each Show method switches the displayed buffer and redraws the whole global area, so the
		// change shows at once.
		graphics.BitsShowGlobal(graphics.WindowManagerPort.GlobalRect, true);
	}

	public void ShowPriority() {
		graphics.ActiveScreen = DrawEnable.Priority;
		graphics.BitsShowGlobal(graphics.WindowManagerPort.GlobalRect, true);
	}

	public void ShowControl() {
		graphics.ActiveScreen = DrawEnable.Control;
		graphics.BitsShowGlobal(graphics.WindowManagerPort.GlobalRect, true);
	}

	public void ShowRemap() {
		graphics.ActiveScreen = DrawEnable.Remap;
		graphics.BitsShowGlobal(graphics.WindowManagerPort.GlobalRect, true);
	}
}
