using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// dotnet run --project host -- GAMEFOLDER [Name=value ...]. Runs the game in the folder
    /// (RESOURCE.MAP, RESOURCE.00n) until it quits; each Name=value sets an inspector field first.
    /// Keys typed in the terminal are the game's input; while the interpreter is paused, whole
    /// lines are read: a control panel button name clicks it, any other line goes to the debugger
    /// console, whose output is printed.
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
            Scene scene = args.Length >= 1 && Directory.Exists(args[0]) ? new Scene(Path.GetFullPath(args[0])) : null;
            for (int i = 1; scene != null && i < args.Length; i++)
            {
                if (!Set(scene, args[i]))
                {
                    scene = null;
                }
            }
            if (scene == null)
            {
                System.Console.Error.WriteLine("usage: Host GAMEFOLDER [Name=value ...] (a folder with RESOURCE.MAP and RESOURCE.00n; "
                    + "each Name=value sets that public field of the scene's DebugSettings, GameSettings or Game)");
                return 2;
            }
            scene.Start();
            scene.Run(beforeFrame: () => BeforeFrame(scene), realTime: true);
            System.Console.Write(scene.NewConsoleOutput());
            return 0;
        }

        // Name=value, as the inspector would set it: the public bool or number field of that name
        // on the scene's DebugSettings, GameSettings or Game. False if there is none or the value
        // doesn't fit it.
        static bool Set(Scene scene, string setting)
        {
            int equals = setting.IndexOf('=');
            foreach (object target in new object[] { scene.DebugSettings, scene.Settings, scene.Game })
            {
                FieldInfo field = equals > 0 ? target.GetType().GetField(setting.Substring(0, equals), BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly) : null;
                if (field == null || !field.FieldType.IsPrimitive || field.FieldType == typeof(char))
                {
                    continue;
                }
                string value = setting.Substring(equals + 1);
                try
                {
                    field.SetValue(target, field.FieldType == typeof(bool) ? bool.Parse(value) : Convert.ChangeType(value, field.FieldType, CultureInfo.InvariantCulture));
                    return true;
                }
                catch (Exception e) when (e is FormatException || e is OverflowException)
                {
                    return false;
                }
            }
            return false;
        }

        // Frames go on while the game is paused, as in Unity: the frame after a pause begins
        // prints its stop line, and a button's effect is presented. Once the pause has been
        // shown, one typed line is read a frame; keys typed while paused are not the game's.
        static void BeforeFrame(Scene scene)
        {
            System.Console.Write(scene.NewConsoleOutput());
            if (scene.Interpreter.IsPaused)
            {
                if (scene.Interpreter.WasPaused)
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
            }
            else if (!System.Console.IsInputRedirected)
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
