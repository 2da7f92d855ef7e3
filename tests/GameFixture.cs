using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Yard;

// The stand-in engine is one static world: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Courtyard.Tests
{
    /// <summary>
    /// Boots the game as the start does (the courtyard scene, or the bare third-person scene) with
    /// a fresh PlayerPrefs folder, runs start commands and captures everything printed.
    /// </summary>
    public abstract class GameFixture : IDisposable
    {
        protected readonly StringWriter Output = new StringWriter();
        protected readonly string PrefsFolder = Path.Combine(Path.GetTempPath(), "yard-tests-" + Guid.NewGuid().ToString("N"));
        readonly TextWriter originalOut = Console.Out;
        protected YardConsole Yard;

        protected GameFixture()
        {
            EngineLoop.Reset();
            Directory.CreateDirectory(PrefsFolder);
            PlayerPrefs.StorageFolder = PrefsFolder;
            Console.SetOut(Output);
        }

        /// <summary>Boots the engine on the courtyard scene (or the third-person one).</summary>
        protected void Boot(bool thirdPerson = false) => Yard = YardConsole.Boot(thirdPerson);

        /// <summary>Runs start commands (one a line) and returns what they printed.</summary>
        protected string Run(params string[] commands)
        {
            int start = Output.GetStringBuilder().Length;
            foreach (string command in commands) Yard.Execute(command, Output);
            return Output.ToString().Substring(start);
        }

        /// <summary>The controls of the last frame, as the start's `screen` prints them.</summary>
        protected static string Screen => GUIHost.Screen();

        protected static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindFirstObjectByType<T>();

        protected static void NoExceptions() => Assert.Empty(EngineLoop.Exceptions.Select(e => e.ToString()));

        public void Dispose()
        {
            EngineLoop.Reset();
            Console.SetOut(originalOut);
            try { Directory.Delete(PrefsFolder, true); } catch (IOException) { }
        }
    }
}
