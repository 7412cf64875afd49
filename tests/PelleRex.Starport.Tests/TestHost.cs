using System;
using System.IO;
using System.Linq;
using Host;
using PelleRex.Starport;

namespace PelleRex.Starport.Tests
{
    /// <summary>
    /// One host session for the whole test run: the plug-in is loaded once, as the loader does, and
    /// each test starts from a new game. Everything printed (log lines, command output) is kept.
    /// </summary>
    public static class TestHost
    {
        private static readonly StringWriter Output = new StringWriter();
        private static HostSession session;

        public static HostSession Session => session;

        public static string Log => Output.ToString();

        public static HostSession NewGame()
        {
            if (session == null)
            {
                Environment.SetEnvironmentVariable("STARPORT_SAVE_DIR", Path.Combine(Path.GetTempPath(), "starport-tests-" + Environment.ProcessId));
                Console.SetOut(Output);
                session = new HostSession(Output);
                session.Start();
            }
            else
            {
                session.NewGame();
            }

            Output.GetStringBuilder().Clear();
            return session;
        }

        public static void Run(params string[] lines)
        {
            foreach (string line in lines) session.Run(line);
        }

        /// <summary>
        /// What `screen` prints now.
        /// </summary>
        public static string Screen()
        {
            int start = Output.GetStringBuilder().Length;
            session.Run("screen");
            return Output.ToString().Substring(start);
        }

        /// <summary>
        /// Launches a starport from the panel (double click) and waits for the ship to arrive. The
        /// panel outlives a new game, so the orbit is always typed (0 = a free orbit).
        /// </summary>
        public static StarportPlanet LaunchStation(string name = null, string orbit = "0")
        {
            OpenPanel();
            if (name != null) Run("type Name " + name);
            Run("type Orbit " + orbit);
            int before = StarportManager.Starports.Count;
            Run("click LaunchStarport", "click LaunchStarport");
            for (int i = 0; i < 200 && StarportManager.Deployments.Count > 0; i++) session.Frames(30);
            return StarportManager.Starports.Count > before ? StarportManager.Starports.Last() : null;
        }

        public static void OpenPanel()
        {
            if (!StarportManager.Instance.GetComponent<UI.StarportPanel>().IsOpen) Run("key F9");
        }

        /// <summary>
        /// Puts the player on the selected station through the panel's teleport and waits until
        /// the factory is loaded and the landing hold is over.
        /// </summary>
        public static void TeleportToSelected()
        {
            OpenPanel();
            Run("click Teleport");
            session.Frames(360);
        }
    }
}
