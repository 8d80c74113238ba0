using System.Collections.Generic;
using UnityEngine;

namespace Jalsanix {
	/// <summary>
	/// Steps a screen transition once per frame, timed by elapsed seconds.
	/// </summary>
	class PicTransitionOperationFrame : OperationStateFrame {
		private float currentTime;
		private bool onFirst;
		private GraphicsSystem graphics;
		private int animation;
		private List<byte> colorMapIndices = new List<byte>();

		public void Initialize(GraphicsSystem graphics) {
			this.graphics = graphics;
			currentTime = 0.0f;
			onFirst = true;
			animation = graphics.nextAnimation;
			// The pending style is used up so the next picture does not repeat it.
			graphics.nextAnimation = -1;
			if(animation >= (int)ShowStyle.FirstSlide && animation <= (int)ShowStyle.LastSlide) {
				// The game has cached the current screen for us.
				graphics.CacheCurrentScreen();
			}
			colorMapIndices.Clear();

			// Stash this because the backing store will reset after we add the colormaps, which are
			// used to control the transition (most notably Iris, QfG1 main menu) but not the animation itself.
			graphics.GetPreviousColorMaps(colorMapIndices);
		}

		public override StepResult Continue() {
			StepResult stepResult = StepResult.Done;

			byte[] active = graphics.GetActiveScreen().GetBytes();
			byte[] transitioning = graphics.RemapScreen.GetBytes();

			bool done = false;
			// Styles up to Dissolve map directly; the four slide styles use the SCI01
			// stepper.
			if(animation <= (int)ShowStyle.Dissolve) {
				done = graphics.StepTransition((ShowStyle)animation, active, transitioning, currentTime);
			} else if(animation >= (int)ShowStyle.FirstSlide && animation <= (int)ShowStyle.LastSlide) {
				done = graphics.StepTransitionSCI01((ShowStyle)animation, active, transitioning, currentTime);
			} else if(animation >= (int)ShowStyle.HorizontalShutterClose && animation <= (int)ShowStyle.Noise) {
				// SAL only: Here, we apply those transitions to a black screen to create complex open/close effects
				// First pass is calling close animation to black the screen, and second pass reverses it to show the new image
				byte[] black = graphics.blackScreen;
				switch(animation) {
					// Each case first runs its style into black, then runs the opposite style to
					// reveal the new image.
					case (int)ShowStyle.HorizontalShutterClose: done = onFirst ? graphics.StepTransition(ShowStyle.HorizontalShutterClose, black, transitioning, currentTime) : graphics.StepTransition(ShowStyle.HorizontalShutterOpen, active, transitioning, currentTime); break;
					case (int)ShowStyle.VerticalShutterClose: done = onFirst ? graphics.StepTransition(ShowStyle.VerticalShutterClose, black, transitioning, currentTime) : graphics.StepTransition(ShowStyle.VerticalShutterOpen, active, transitioning, currentTime); break;
					case (int)ShowStyle.WipeRight: done = onFirst ? graphics.StepTransition(ShowStyle.WipeRight, black, transitioning, currentTime) : graphics.StepTransition(ShowStyle.WipeLeft, active, transitioning, currentTime); break;
					case (int)ShowStyle.WipeLeft: done = onFirst ? graphics.StepTransition(ShowStyle.WipeLeft, black, transitioning, currentTime) : graphics.StepTransition(ShowStyle.WipeRight, active, transitioning, currentTime); break;
					case (int)ShowStyle.WipeDown: done = onFirst ? graphics.StepTransition(ShowStyle.WipeDown, black, transitioning, currentTime) : graphics.StepTransition(ShowStyle.WipeUp, active, transitioning, currentTime); break;
					case (int)ShowStyle.WipeUp: done = onFirst ? graphics.StepTransition(ShowStyle.WipeUp, black, transitioning, currentTime) : graphics.StepTransition(ShowStyle.WipeDown, active, transitioning, currentTime); break;
					case (int)ShowStyle.IrisOut: done = onFirst ? graphics.StepTransition(ShowStyle.IrisOut, black, transitioning, currentTime) : graphics.StepTransition(ShowStyle.IrisIn, active, transitioning, currentTime); break;
					case (int)ShowStyle.IrisIn: done = onFirst ? graphics.StepTransition(ShowStyle.IrisIn, black, transitioning, currentTime) : graphics.StepTransition(ShowStyle.IrisOut, active, transitioning, currentTime); break;
					// Noise uses Dissolve for both passes.
					case (int)ShowStyle.Noise: done = onFirst ? graphics.StepTransition(ShowStyle.Dissolve, black, transitioning, currentTime) : graphics.StepTransition(ShowStyle.Dissolve, active, transitioning, currentTime); break;
				}
				// Finishing the first pass restarts the clock for the second pass instead of
				// ending.
				if(done && onFirst) {
					done = false;
					onFirst = false;
					currentTime = 0f;
				}
			} else {
				Debug.Log("invalid pic animation: " + animation);
				// An unknown style shows the whole port at once and ends without animating.
				graphics.BitsShowGlobal(graphics.Port.GlobalRect, true);
				done = true;
			}
			if(!done) {
				stepResult = StepResult.Yield;
			}

			// Color maps are added again on every step, since they are needed for each rendered
			// frame.
			foreach(byte colorMapIndex in colorMapIndices) {
				graphics.AddColorMapToRender(colorMapIndex);
			}

			currentTime += Time.deltaTime; // Time base follows the frame rate so transitions run at proper speed.

			return stepResult;
		}

		public override void Uninitialize() {
		}
	}
}
