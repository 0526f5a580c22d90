/*
 * Builds the scene with Scene.Build, then calls Player.Run.
 */
using UnityEngine;

namespace ElviLorUpdater
{
    public static class Program
    {
        public static void Main()
        {
            Scene.Build();
            Player.Run();
        }
    }
}
