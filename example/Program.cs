using System;

namespace Example
{
    /// <summary>The start: builds the scene, then reads the player's commands, one a line.</summary>
    public static class Program
    {
        public static void Main()
        {
            var scene = new Scene();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (Console.IsInputRedirected) Console.WriteLine("> " + line);
                scene.Run(line);
            }
        }
    }
}
