using System;
using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test starts from a fresh example world with the default config, drives it by the
    /// host's commands with the console captured, and unloads the plug-in when it ends.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        protected const string ConfigPath = "BepInEx/config/BetterBuildingMode.cfg";
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter output = new StringWriter();

        protected HostTest()
        {
            if (File.Exists(ConfigPath))
            {
                File.Delete(ConfigPath);
            }

            Console.SetOut(output);
            Host = new Host();
        }

        protected Host Host { get; set; }
        protected string Output => output.ToString();

        /// <summary>Runs the commands and returns what they printed.</summary>
        protected string Run(params string[] lines)
        {
            int start = output.GetStringBuilder().Length;
            foreach (string line in lines)
            {
                Host.Execute(line);
            }

            return output.ToString().Substring(start);
        }

        /// <summary>Wood in hand, the hammer equipped inside station range: free cam is on.</summary>
        protected string EnterFreeCam() => Run("give wood 40", "frames 1", "equip", "frames 1");

        /// <summary>Area fill on, Point A at (0, 0, 0) and Point B at (6, 0, 4) with wood_floor.</summary>
        protected string SelectGrid() => Run("select wood_floor", "tap F8", "ghost 0 0 0", "tap Mouse0", "ghost 6 0 4", "tap Mouse0");

        protected static T[] Live<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsOfType<T>();

        protected static WearNTear[] PiecesNamed(string name) => Live<WearNTear>().Where(piece => piece.name == name + "(Clone)").ToArray();

        protected static void Near(Vector3 expected, Vector3 actual)
        {
            Assert.True((expected - actual).magnitude < 0.01f, "expected (" + expected.x + ", " + expected.y + ", " + expected.z + "), got (" + actual.x + ", " + actual.y + ", " + actual.z + ")");
        }

        public void Dispose()
        {
            Host.Execute("quit");
            Console.SetOut(console);
        }
    }
}
