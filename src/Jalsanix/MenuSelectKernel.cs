/*
 * Kernel call that lets the player pick a menu item and returns the item's kernel index, or null.
 * _Initialize inspects the script's event object: a mouse press on the menu bar or Esc opens the
 * menu and starts a mouse or keyboard interaction, another key is matched against item shortcuts,
 * and a Said event is tested against each item's said spec. Continue then drives an open
 * interaction, yielding while it waits for input, and closes the menu once the state returns to
 * Done. The highlighted menu and item indices are kept on the kernel.
 */
using System.Collections.Generic;
using UnityEngine;


namespace Jalsanix {
	class MenuSelectKernel : CallKInstructionStateFrame {
		private Kernel kernel;
		private GraphicsSystem graphics;
		private List<Menu> menus;
		private Accessor eventObject;
		/// <summary>
		/// Item whose index is returned; set directly by shortcut or Said matching, or copied from
		/// chosenMenuItemByInteraction when an opened menu closes.
		/// </summary>
		private MenuItem chosenItem;
		private enum MenuOperationState {
			Done,
			Keyboard,
			Mouse,
		}
		private MenuSelectKernel.MenuOperationState operationState;

		/// <summary>
		/// Item picked during an open menu interaction; stays null when the player cancels or
		/// releases over nothing usable.
		/// </summary>
		private MenuItem chosenMenuItemByInteraction;
		/// <summary>
		/// Port that was active before StartMenuInteraction, restored when the interaction ends.
		/// </summary>
		private Port oldPort;
		/// <summary>
		/// Set when the current interaction ends; StartMenuInteraction clears it.
		/// </summary>
		private bool done;

		private void OnOpenMenu() {
			kernel.menuShowing = true;
			kernel.UpdateAudioPause();
		}

		/// <summary>
		/// Only acts if a menu was opened, so shortcut and Said choices are kept; after an
		/// interaction it takes the interactive choice, which may be null, and claims the event
		/// even on cancel.
		/// </summary>
		private void OnCloseMenu() {
			if(kernel.menuShowing) {
				kernel.menuShowing = false;
				kernel.UpdateAudioPause();
				chosenItem = chosenMenuItemByInteraction;
				eventObject.claimed = 1;
			}
		}

		protected override void _Initialize() {
			kernel = interpreter.Kernel;
			graphics = kernel.Graphics;
			// Stays Done unless an interaction starts, so shortcut and Said matches finish on the
			// first Continue.
			operationState = MenuSelectKernel.MenuOperationState.Done;

			menus = kernel.Menus;
			eventObject = new Accessor(GetArg(0), interpreter.ClassHelper);
			chosenItem = null;

			// With no menus defined nothing is matched and the call returns null.
			if(menus.Count > 0) {
				switch(eventObject.type) {
					case EventType.MouseButton:
						if(graphics.menuBarRect.Contains(eventObject.PosX, eventObject.PosY)) {
							OnOpenMenu();
							chosenMenuItemByInteraction = null;
							StartMenuInteraction();
							operationState = MenuSelectKernel.MenuOperationState.Mouse;
						}
						break;
					case EventType.Keyboard:
						ushort key = eventObject.message;
						if(key == (ushort)SCIKey.Esc) {
							OnOpenMenu();
							chosenMenuItemByInteraction = null;
							StartMenuInteraction();
							operationState = MenuSelectKernel.MenuOperationState.Keyboard;
							break;
						} else if(key != 0) {
							EventModifiers modifiers = eventObject.modifiers;
							// Tab is matched with Ctrl counted as held, so an item bound to Ctrl
							// plus Tab fires on a plain Tab; the key itself stays Tab.
							if(key == (ushort)SCIKey.Tab) {
								modifiers |= EventModifiers.Ctrl;
								key = (ushort)SCIKey.Tab;
							}
							foreach(Menu menu in kernel.Menus) {
								foreach(MenuItem item in menu.Items) {
									// The first enabled item in menu order whose key matches and whose
									// modifiers are all held wins.
									if(item.Key == key && item.Enabled && (item.Modifiers & modifiers) == item.Modifiers) {
										chosenItem = item;
										break;
									}
								}
								if(chosenItem != null) {
									break;
								}
							}
						}
						break;
					case EventType.Said:
						uint menuIndex = 1;
						foreach(Menu menu in kernel.Menus) {
							uint itemIndex = 1;
							foreach(MenuItem item in menu.Items) {
								if(item.Said != Reg.Null) {
									// Each item with a said spec is applied to kernel.globalSaid
									// and tested through SaidHelper; the first item that tests
									// true is chosen.
									if(kernel.globalSaid.ApplyFromCode(context, item.Said, 0, false)) {
										if((kernel.SaidHelper(kernel.globalSaid) == Reg.True)) {
											chosenItem = item;
											break;
										}
									}
								}
								++itemIndex;
							}
							if(chosenItem != null) {
								break;
							}
							++menuIndex;
						}
						operationState = MenuSelectKernel.MenuOperationState.Done;
						break;
				}
			}
		}

		public override StepResult Continue() {
			StepResult stepResult = StepResult.Done;
			switch(operationState) {
				case MenuOperationState.Mouse:
					stepResult = InteractWithMenuByMouse();
					if(stepResult != StepResult.Yield) {
						operationState = MenuSelectKernel.MenuOperationState.Done;
					}
					break;

				case MenuOperationState.Keyboard:
					stepResult = InteractWithMenuKeyboard();
					if(stepResult != StepResult.Yield) {
						operationState = MenuSelectKernel.MenuOperationState.Done;
					}
					break;
			}
			// Reached on the first call for the non-interactive cases, or once an interaction
			// stops yielding; a chosen item claims the event.
			if(operationState == MenuSelectKernel.MenuOperationState.Done) {
				OnCloseMenu();
				stepResult = StepResult.Done;
				if(chosenItem != null) {
					eventObject.claimed = 1;
					returnValue = Reg.MakeImmediate(kernel.GetMenuItemIndex(chosenItem));
				} else {
					returnValue = Reg.Null;
				}
			}
			return stepResult;
		}

		/// <summary>
		/// Handles one event per call: null events track the pointer, highlighting a title above
		/// the menu bar line and an item below it, and a button release ends the interaction,
		/// choosing the highlighted item only if it is enabled with a nonzero key. Any other event
		/// just yields.
		/// </summary>
		private StepResult InteractWithMenuByMouse() {
			while(!done) {
				Event e = new Event();
				kernel.GetEventHelper(EventType.Null, false, ref e);
				switch(e.Type) {
					case EventType.Null:
						int px = e.x;
						int py = e.y;
						if(py < graphics.menuBarLine.Bottom) {
							int hitIndex = graphics.HitTestMenuBar(menus, px, py);
							// A miss (-1) leaves the previous title highlighted; a hit resets the
							// item highlight to none.
							if(hitIndex != -1) {
								kernel.menuIndex = hitIndex;
								kernel.itemIndex = -1;
								graphics.DisplayDirty = true;
							}
						} else if(kernel.menuIndex != -1) {
							kernel.itemIndex = graphics.HitTestMenu(menus, kernel.menuIndex, px, py);
							graphics.DisplayDirty = true;
						}
						break;
					case EventType.MouseButtonRelease:
						if(kernel.menuIndex != -1 && kernel.itemIndex != -1) {
							MenuItem item = menus[kernel.menuIndex].Items[kernel.itemIndex];
							if(item.Enabled && item.Key != 0) {
								chosenMenuItemByInteraction = item;
							}
						}
						done = true;
						break;
				}
				if(!done) {
					return StepResult.Yield;
				}
			}
			graphics.SetPort(oldPort);
			return StepResult.Done;
		}

		/// <summary>
		/// Highlights the first menu and item and switches drawing to the menu port, saving the
		/// previous port for the end of the interaction.
		/// </summary>
		private void StartMenuInteraction() {
			kernel.menuIndex = 0;
			kernel.itemIndex = 0;
			oldPort = graphics.SetPort(graphics.MenuPort);
			graphics.DisplayDirty = true;
			done = false;
		}

		/// <summary>
		/// Handles keyboard events until Esc or Enter, looping within one call while key events
		/// keep arriving and yielding as soon as none is available.
		/// </summary>
		private StepResult InteractWithMenuKeyboard() {
			while(!done) {
				Event e = new Event();
				if(kernel.GetEventHelper(EventType.Null, false, ref e) && e.Type == EventType.Keyboard) {
					switch(e.Message) {
						case (ushort)SCIKey.Esc:
							chosenMenuItemByInteraction = null;
							done = true;
							break;
						case (ushort)SCIKey.Right:
							++kernel.menuIndex;
							// Wraps around: with 3 menus, Right from index 2 gives 3 % 3 = 0.
							kernel.menuIndex %= menus.Count;
							kernel.itemIndex = 0;
							graphics.DisplayDirty = true;
							break;
						case (ushort)SCIKey.Left:
							--kernel.menuIndex;
							// Adding Count before the modulo keeps the index non-negative: Left
							// from 0 with 3 menus gives (-1 + 3) % 3 = 2.
							kernel.menuIndex += menus.Count;
							kernel.menuIndex %= menus.Count;
							kernel.itemIndex = 0;
							graphics.DisplayDirty = true;
							break;
						case (ushort)SCIKey.Downward:
							// Steps at most Count times, wrapping at the end and skipping items
							// whose key is 0; if no item has a key it goes all the way round back
							// to the start.
							for(int i = 0; i < menus[kernel.menuIndex].Items.Count; ++i) {
								++kernel.itemIndex;
								kernel.itemIndex %= menus[kernel.menuIndex].Items.Count;
								if(menus[kernel.menuIndex].Items[kernel.itemIndex].Key != 0) {
									break;
								}
							}
							graphics.DisplayDirty = true;
							break;
						case (ushort)SCIKey.Upward:
							// Same walk upward; adding Count first keeps -1 from going negative.
							for(int i = 0; i < menus[kernel.menuIndex].Items.Count; ++i) {
								--kernel.itemIndex;
								kernel.itemIndex += menus[kernel.menuIndex].Items.Count;
								kernel.itemIndex %= menus[kernel.menuIndex].Items.Count;
								if(menus[kernel.menuIndex].Items[kernel.itemIndex].Key != 0) {
									break;
								}
							}
							graphics.DisplayDirty = true;
							break;
						case (ushort)SCIKey.Enter:
							// As with the mouse, a disabled item is not chosen.
							if(menus[kernel.menuIndex].Items[kernel.itemIndex].Enabled) {
								chosenMenuItemByInteraction = menus[kernel.menuIndex].Items[kernel.itemIndex];
							}
							done = true;
							break;
					}
				} else {
					return StepResult.Yield;
				}
			}
			graphics.SetPort(oldPort);
			return StepResult.Done;
		}
	}
}
