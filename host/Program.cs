using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// dotnet run --project host -- GAMEFOLDER. Runs the game in the folder (RESOURCE.MAP,
    /// RESOURCE.00n) until it quits. Keys typed in the terminal are the game's input; while the
    /// interpreter is paused, whole lines are read: a control panel button name clicks it, any
    /// other line goes to the debugger console, whose output is printed.
    /// </summary>
    public static class Program
    {
        static readonly Dictionary<ConsoleKey, KeyCode> keys = new Dictionary<ConsoleKey, KeyCode> {
            { ConsoleKey.Enter, KeyCode.Return },
            { ConsoleKey.Escape, KeyCode.Escape },
            { ConsoleKey.Tab, KeyCode.Tab },
            { ConsoleKey.Delete, KeyCode.Delete },
            { ConsoleKey.Insert, KeyCode.Insert },
            { ConsoleKey.UpArrow, KeyCode.UpArrow },
            { ConsoleKey.DownArrow, KeyCode.DownArrow },
            { ConsoleKey.LeftArrow, KeyCode.LeftArrow },
            { ConsoleKey.RightArrow, KeyCode.RightArrow },
            { ConsoleKey.PageUp, KeyCode.PageUp },
            { ConsoleKey.PageDown, KeyCode.PageDown },
            // Unity's Home and End; the interpreter maps neither.
            { ConsoleKey.Home, (KeyCode)278 },
            { ConsoleKey.End, (KeyCode)279 },
        };

        public static int Main(string[] args)
        {
            if (args.Length != 1 || !Directory.Exists(args[0]))
            {
                System.Console.Error.WriteLine("usage: Host GAMEFOLDER (a folder with RESOURCE.MAP and RESOURCE.00n)");
                return 2;
            }
            Scene scene = new Scene(Path.GetFullPath(args[0]));
            scene.Start();
            scene.Run(beforeFrame: () => BeforeFrame(scene), realTime: true);
            System.Console.Write(scene.NewConsoleOutput());
            return 0;
        }

        static void BeforeFrame(Scene scene)
        {
            System.Console.Write(scene.NewConsoleOutput());
            while (scene.Interpreter.IsPaused)
            {
                System.Console.Write("> ");
                string line = System.Console.ReadLine();
                if (line == null)
                {
                    Application.Quit();
                    return;
                }
                System.Console.Write(scene.Command(line));
            }
            if (!System.Console.IsInputRedirected)
            {
                ReadKeys();
            }
        }

        // The keys typed since the last frame become this frame's presses. A terminal sends no
        // key releases, so a key is held only during the frame it is pressed.
        static void ReadKeys()
        {
            Input.KeysHeld.Clear();
            StringBuilder typed = new StringBuilder();
            while (System.Console.KeyAvailable)
            {
                ConsoleKeyInfo key = System.Console.ReadKey(true);
                KeyCode code;
                if ((key.Modifiers & ConsoleModifiers.Shift) != 0)
                {
                    Input.KeysHeld.Add(KeyCode.LeftShift);
                }
                if ((key.Modifiers & ConsoleModifiers.Control) != 0 && key.Key >= ConsoleKey.A && key.Key <= ConsoleKey.Z)
                {
                    Input.KeysDown.Add(KeyCode.A + (key.Key - ConsoleKey.A));
                    Input.KeysHeld.Add(KeyCode.LeftControl);
                    // A terminal can't tell Ctrl+Shift+D from Ctrl+D; Game.Update breaks on the former.
                    if (key.Key == ConsoleKey.D)
                    {
                        Input.KeysHeld.Add(KeyCode.LeftShift);
                    }
                }
                else if (key.Key >= ConsoleKey.F1 && key.Key <= ConsoleKey.F9)
                {
                    Input.KeysDown.Add(KeyCode.F1 + (key.Key - ConsoleKey.F1));
                }
                else if (key.Key == ConsoleKey.Backspace)
                {
                    typed.Append('\b');
                }
                else if (keys.TryGetValue(key.Key, out code))
                {
                    Input.KeysDown.Add(code);
                }
                else if (!char.IsControl(key.KeyChar))
                {
                    typed.Append(key.KeyChar);
                }
            }
            Input.inputString = typed.ToString();
        }
    }
}
