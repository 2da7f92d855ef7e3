// The start's command interpreter: boots the stand-in engine with a scene builder and drives it
// from text commands (wait, press, hold, release, mouse, scroll, click, type, slide, screen, quit).
using System;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Yard
{
    public sealed class YardConsole
    {
        /// <summary>
        /// The `wait` command turns seconds into engine steps at this rate. For example, `wait 0.5`
        /// gives 0.5 × 60 = 30 steps, and `wait 1.26` gives 75.6, which rounds to 76.
        /// </summary>
        public const int FramesPerSecond = 60;

        /// <summary>True once `quit` was read or the game called Application.Quit.</summary>
        public bool Finished { get; private set; }

        /// <summary>Registers the builder as scene 0 and boots the engine, which loads scene 0.</summary>
        public static YardConsole Boot(Action sceneBuilder)
        {
            // The builder is registered before the boot, because booting loads scene 0 and needs
            // the builder already in place.
            EngineLoop.RegisterScene(0, sceneBuilder);
            EngineLoop.Boot();
            return new YardConsole();
        }

        /// <summary>Boots the courtyard scene, or the bare third-person scene when thirdPerson is set.</summary>
        public static YardConsole Boot(bool thirdPerson) =>
            Boot(thirdPerson ? ThirdPersonScene.Build : CourtyardScene.Build);

        /// <summary>Reads commands until `quit`, the end of input, or Application.Quit.</summary>
        public void Run(TextReader input, TextWriter output)
        {
            string line;
            // Finished is checked before each read, so no further input line is consumed once the
            // run has ended.
            while (!Finished && (line = input.ReadLine()) != null)
                Execute(line, output);
        }

        /// <summary>Runs one or more command lines and returns what they printed (screens, errors).</summary>
        public string Execute(string lines)
        {
            var output = new StringWriter();
            // A null text counts as empty. Splitting on '\n' and trimming '\r' accepts both line
            // ending styles, and the loop stops at the first line that ends the run.
            foreach (string line in (lines ?? "").Split('\n'))
                if (!Execute(line.TrimEnd('\r'), output)) break;
            return output.ToString();
        }

        /// <summary>Runs one command line; returns false when the run has ended.</summary>
        public bool Execute(string line, TextWriter output)
        {
            if (Finished) return false;
            line = (line ?? "").Trim();
            // Blank lines and lines starting with '#' are skipped, and the run goes on.
            if (line.Length == 0 || line.StartsWith("#")) return true;
            int space = line.IndexOf(' ');
            // Only the command word is lower-cased. `rest` keeps its original case and inner
            // spacing for `click` and `type`.
            string command = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            // Empty entries are dropped, so repeated spaces between arguments are harmless.
            string[] words = rest.Length == 0 ? new string[0] : rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (command)
                {
                    case "wait":
                        // A negative time gives a negative count, and Frames then steps nothing.
                        Frames((int)Math.Round(Number(words, 0) * FramesPerSecond));
                        break;
                    case "press":
                        // The key is down for one step and up for the next, so `press` always
                        // advances two frames.
                        SetKeys(words, true); Frames(1);
                        SetKeys(words, false); Frames(1);
                        break;
                    case "hold":
                        // `hold` and `release` step no frames. The key state lasts until a later
                        // command advances the engine.
                        SetKeys(words, true);
                        break;
                    case "release":
                        SetKeys(words, false);
                        break;
                    case "mouse":
                        // Both deltas are required; a missing second number raises
                        // FormatException, which is reported below.
                        InputHost.AddMouseDelta(new Vector2(Number(words, 0), Number(words, 1)));
                        Frames(1);
                        break;
                    case "scroll":
                        InputHost.AddScroll(Number(words, 0));
                        Frames(1);
                        break;
                    case "click":
                        // The whole remainder, spaces included, is the text to click.
                        if (rest.Length == 0) throw new FormatException("click needs a text");
                        GUIHost.QueueClick(rest);
                        Frames(1);
                        break;
                    case "type":
                    {
                        int cut = rest.IndexOf(' ');
                        // The first word must be an integer. `type 2` queues an empty text, and
                        // `type 2 a b` queues "a b".
                        int n = int.Parse(cut < 0 ? rest : rest.Substring(0, cut), CultureInfo.InvariantCulture);
                        GUIHost.QueueType(n, cut < 0 ? "" : rest.Substring(cut + 1));
                        Frames(1);
                        break;
                    }
                    case "slide":
                        // The cast truncates the index, so `slide 1.7 0.5` targets 1.
                        GUIHost.QueueSlide((int)Number(words, 0), Number(words, 1));
                        Frames(1);
                        break;
                    case "screen":
                        // `screen` prints the current frame and does not advance the engine.
                        output.WriteLine("--- screen (frame " + Time.frameCount + ", " + Time.time.ToString("0.00", CultureInfo.InvariantCulture) + " s) ---");
                        output.WriteLine(GUIHost.Screen().TrimEnd());
                        output.WriteLine("---");
                        break;
                    case "quit":
                        Finished = true;
                        break;
                    default:
                        output.WriteLine("[error] unknown command: " + command +
                            " (wait S, press KEY…, hold KEY…, release KEY…, mouse DX DY, scroll DY, click TEXT, type N TEXT, slide N VALUE, screen, quit)");
                        break;
                }
            }
            catch (Exception error) when (error is FormatException || error is ArgumentException || error is IndexOutOfRangeException || error is OverflowException)
            {
                // Only parse and argument errors are caught; the offending line is echoed and the
                // run continues. Other exceptions propagate to the caller.
                output.WriteLine("[error] " + line + ": " + error.Message);
            }
            output.Flush();
            // A quit requested by the game during this command's steps ends the run, even when the
            // command was not `quit`.
            if (EngineLoop.QuitRequested) Finished = true;
            return !Finished;
        }

        void Frames(int count)
        {
            // Stepping stops early once quit is requested. For example, `wait 2` with a quit at
            // step 10 runs only 10 of its 120 steps.
            for (int i = 0; i < count && !EngineLoop.QuitRequested; i++) EngineLoop.Step();
        }

        static void SetKeys(string[] keys, bool down)
        {
            // A key command with no key names is a format error.
            if (keys.Length == 0) throw new FormatException("no key given");
            foreach (string key in keys) InputHost.SetKey(key, down);
        }

        static float Number(string[] words, int index)
        {
            if (index >= words.Length) throw new FormatException("missing number");
            // Invariant culture makes "0.5" parse the same on every locale, and NumberStyles.Float
            // also accepts a sign and an exponent.
            return float.Parse(words[index], NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            // The game's own flags (-yard-name, -yard-port, -yard-host, -yard-join, -yard-ready)
            // stay on the command line: the session reads them through Environment.GetCommandLineArgs.
            bool thirdPerson = Array.IndexOf(args, "-third-person") >= 0;
            // The backend is set before booting, which loads the scene.
            if (Array.IndexOf(args, "-legacy-voice") >= 0) CourtyardScene.VoiceBackend = ZenteTro.Multiplayer.CourtyardVoiceBackend.Legacy;
            var console = YardConsole.Boot(thirdPerson);
            // Run blocks until `quit`, the end of standard input, or a quit request, and the exit
            // code is 0 in every case.
            console.Run(Console.In, Console.Out);
            return 0;
        }
    }
}
