// Example host's start: builds the world, then reads one command a line from standard input,
// applies it and prints what the player would see. See README.md for the commands.
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var world = new World(args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "firstperson-config"));
            world.Frames(1);
            Print(world);
            for (string line; (line = System.Console.ReadLine()) != null;)
            {
                if (line.Trim().Length == 0) continue;
                if (line.Trim() == "quit") break;
                try
                {
                    Run(world, line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                    Print(world);
                }
                catch (Exception e)
                {
                    System.Console.WriteLine($"error: {e.Message}");
                }
            }
        }

        static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        public static void Run(World world, string[] words)
        {
            bool on = words.Length < 2 || words[1] != "off";
            var player = world.Player;
            switch (words[0])
            {
                case "frames": world.Frames(int.Parse(words[1])); break;
                case "key": ZInput.KeysDown.Add(Enum.Parse<KeyCode>(words[1])); world.Frames(1); break;
                case "wheel": ZInput.MouseScroll = Number(words[1]); world.Frames(1); break;
                case "mouse": ZInput.MouseDelta = new Vector2(Number(words[1]), Number(words[2])); world.Frames(1); break;
                case "block": if (on) ZInput.ButtonsHeld.Add("Block"); else ZInput.ButtonsHeld.Remove("Block"); break;
                case "gamepad": ZInput.GamepadActive = on; break;
                case "button": if (words.Length < 3 || words[2] != "off") ZInput.ButtonsHeld.Add(words[1]); else ZInput.ButtonsHeld.Remove(words[1]); break;
                case "menu": InventoryGui.m_visible = on; break;
                case "bed": world.Attach(on ? world.Bed : null, bed: on); break;
                case "seat": world.Attach(on ? world.Chair : null); break;
                case "gun": world.Attach(on ? world.Gun.m_attachPoint : null, on ? world.Gun : null); break;
                case "cart": world.AttachCart(on); break;
                case "skillup": player.GetComponent<Skills>().RaiseSkill(Skills.SkillType.Bows); break;
                case "freefly": world.GameCamera.ToggleFreeFly(); break;
                case "shake": world.GameCamera.AddShake(world.Camera.transform.position, 10f, Number(words[1]), false); break;
                case "flag":
                    var field = typeof(Player).GetField(words[1]) ?? throw new ArgumentException($"no player flag {words[1]}");
                    field.SetValue(player, words.Length < 3 || words[2] != "off");
                    break;
                case "fire":
                    if (player.GetDoodadController() != null)
                        System.Console.WriteLine($"gun shot dir={world.Gun.Fire()} precision={world.Gun.Precision}");
                    else if (player.StartAttack())
                        System.Console.WriteLine($"shot from={player.m_lastSpawnPoint} dir={player.m_lastAimDir}");
                    break;
                default: throw new ArgumentException($"unknown command '{words[0]}'");
            }
        }

        public static void Print(World world)
        {
            var camera = world.Camera;
            var crosshair = world.Hud.m_crosshair;
            var player = world.Player;
            string hover = player.GetHoverObject() ? player.GetHoverObject().name : "-";
            System.Console.WriteLine(
                $"camera pos={camera.transform.position} rot={camera.transform.rotation} fov={camera.fieldOfView:F1} " +
                $"firstPerson={(world.FirstPersonOn ? "on" : "off")} crosshair={(Vector3)crosshair.transform.position} {(crosshair.enabled ? "shown" : "hidden")} " +
                $"aim={player.GetAimDir(player.GetEyePoint())} hover={hover} message=\"{MessageHud.instance.m_lastText}\"");
        }
    }
}
