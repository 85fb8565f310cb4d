// The example host: does the host's part only. It loads the plugin as BepInEx would, then starts
// the game stand-in and prints what its screens show.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using GraveyardOrbit;
using GraveyardOrbit.ColourRules;
using GraveyardOrbit.UI;
using UnityEngine.UIElements;

namespace Host
{
    public static class Program
    {
        /// <summary>
        /// Finds the [BepInPlugin] class in the plugin's assembly, creates it and runs its Awake.
        /// </summary>
        public static BaseUnityPlugin LoadPlugin(string path)
        {
            Type type = Assembly.LoadFrom(path).GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            var plugin = (BaseUnityPlugin)Activator.CreateInstance(type);
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Invoke(plugin, null);
            return plugin;
        }

        /// <summary>Usage: Host [save file]; the save defaults to one in the temp folder.</summary>
        public static void Main(string[] args)
        {
            LoadPlugin(Path.Combine(AppContext.BaseDirectory, "GraveOverhaul.dll"));

            GameConfig.Load();
            GameState.I = new GameState(args.Length > 0 ? args[0]
                : Path.Combine(Path.GetTempPath(), "graveyard-orbit-save.json"));
            RefineryLine.Board = new RefineryLine(1,
                new Machine { kind = MachineKind.Laser, lane = 0, colour = Colour.Red },
                new Machine { kind = MachineKind.Crusher, lane = 0 },
                new Machine { kind = MachineKind.Kickback, lane = 0 });
            RefineryLine.Board.Pending[Colour.Red] = 3;
            RefineryLine.Board.Pending[Colour.Blue] = 1;

            VisualElement ui = new Panel().visualTree;
            var refinery = new RefineryScreen(ui);
            refinery.BuildPage();
            refinery.Refresh();
            refinery.PaintExpand();
            new DroneBayScreen().BindInto(ui);

            Console.WriteLine("Model card: " + refinery.State(RefineryScreen.CardKind.Model).progress);
            Console.WriteLine("Screens:");
            Print(ui, 1);
        }

        private static void Print(VisualElement el, int depth)
        {
            if (el is TextElement t && t.text.Length > 0)
                Console.WriteLine(new string(' ', depth * 2) + (el is Button ? "[" + t.text + "]" : t.text));
            for (int i = 0; i < el.childCount; i++) Print(el[i], depth + 1);
        }
    }
}
