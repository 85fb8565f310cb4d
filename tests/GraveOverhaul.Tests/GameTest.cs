using System;
using System.Collections.Generic;
using System.IO;
using GraveyardOrbit;
using GraveyardOrbit.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

// The patches and the game's statics are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GraveOverhaul.Tests
{
    /// <summary>
    /// Starts the plugin once for the whole run, as the example host does, and gives each test a
    /// live game of its own, with its own save file, and a UI panel.
    /// </summary>
    public abstract class GameTest : IDisposable
    {
        private static readonly Lazy<string> Started = new Lazy<string>(() => Capture(() =>
        {
            Host.Program.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "GraveOverhaul.dll"));
            GameConfig.Load();
        }));

        protected readonly string SavePath = Path.Combine(Path.GetTempPath(), "go-test-" + Guid.NewGuid().ToString("N") + ".json");
        protected readonly VisualElement Ui = new Panel().visualTree;

        protected GameTest()
        {
            _ = Started.Value;
            GameState.I = new GameState(SavePath);
            RefineryLine.Board = null;
        }

        /// <summary>What the plugin's start printed.</summary>
        protected static string StartLog => Started.Value;

        /// <summary>Writes this profile to the save file and loads it as the live game.</summary>
        protected void LoadSave(JObject profile)
        {
            File.WriteAllText(SavePath, profile.ToString());
            GameState.I = new GameState(SavePath);
        }

        protected static Machine M(MachineKind kind, int level = 1, int lane = 0) =>
            new Machine { kind = kind, level = level, lane = lane };

        /// <summary>What the action printed to the console.</summary>
        protected static string Capture(Action action)
        {
            TextWriter was = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { action(); }
            finally { Console.SetOut(was); }
            return log.ToString();
        }

        /// <summary>Every non-empty text in the tree, in tree order.</summary>
        protected static List<string> Texts(VisualElement el, List<string> into = null)
        {
            into = into ?? new List<string>();
            if (el is TextElement t && t.text.Length > 0) into.Add(t.text);
            for (int i = 0; i < el.childCount; i++) Texts(el[i], into);
            return into;
        }

        protected static void Click(VisualElement el) => el.SendEvent(new ClickEvent());

        /// <summary>Ends the test as a player would: closes any research panel with Escape.</summary>
        public void Dispose()
        {
            Handbook.Showing = false;
            PadNav.Active = false;
            Loc.Load(null, null);
            In.Press(KeyCode.Escape);
            new GameRoot().Update();
            File.Delete(SavePath);
        }
    }
}
