// Stand-in for the game engine (UnityEngine): Debug (the console log) and Screen, written from how src/ and the other stand-ins call them.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }
}
