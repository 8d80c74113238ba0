/*
 * Models a titled menu and its items; each item keeps its text, enabled flag, tag and shortcut,
 * and the shortcut's display text is built once when the item is constructed.
 */
using System;
using System.Collections.Generic;

namespace Jalsanix
{
	internal class Menu
	{
		public string Title;
		public List<MenuItem> Items = new List<MenuItem>();

		public Menu(string s)
		{
			this.Title = s;
		}
	}

	internal class MenuItem
	{
		const char ControlChar = (char)3;
		const char AltChar = (char)2;

		public bool Enabled;
		public Reg TextPointer;
		public string Text;
		public string KeyText;
		public Reg Said;

		//Key code and its modifier.
		public ushort Key;
		public EventModifiers Modifiers;

		public Reg Tag;

		public MenuItem(Reg sPointer, string s, ushort key, EventModifiers modifiers)
		{
			this.TextPointer = sPointer;
			this.Text = s;
			this.Said = Reg.Null;
			this.Enabled = true;
			this.Key = key;
			this.Modifiers = modifiers;
			DetermineKeyText();
		}

		private void DetermineKeyText()
		{
			KeyText = string.Empty;

			// The Ctrl marker comes before the Alt marker; with Ctrl, a code below 0x20 is shown
			// as a letter, e.g. 1 + 64 gives 'A'.
			if ((Modifiers & EventModifiers.Ctrl) != 0)
			{
				KeyText += ControlChar;
			}

			if ((Modifiers & EventModifiers.Alt) != 0)
			{
				KeyText += AltChar;
			}

			// Check "printable" ranges
			if (Key <= 0x127 && Key >= 0x20)
			{
				KeyText += (char)Key;
			}
			else if (Key < 0x20 && (Modifiers & EventModifiers.Ctrl) != 0)
			{
				// This can also include 9 (CTRL-I), 10 (CTRL-J), 13 (CTRL-M) and 27.
				KeyText += (char)(Key + 64);
			}
			else if (Key == 9)
			{
				// Tab without Ctrl is shown as itself.
				KeyText += (char)Key;
			}
			else if ((Key & 0xff) == 0x00)
			{
				// F-Keys
				UInt16 funcKeyNr = (UInt16)(Key >> 8);
				// Function keys carry the scan code in the high byte: 0x3B..0x44 give F1..F10,
				// e.g. 59 - 58 gives F1, and other codes add nothing.
				if (funcKeyNr >= 0x3B && funcKeyNr <= 0x44)
				{
					KeyText += $"F{funcKeyNr - 58}";
				}
			}
		}
	}
}
