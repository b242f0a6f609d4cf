using System;
using System.IO;
using Example;

/// <summary>The example's scene as the program starts it, with the player's commands and what they print.</summary>
public sealed class Game
{
    public readonly Scene Scene = new Scene();

    public string Do(params string[] lines)
    {
        var output = new StringWriter();
        TextWriter old = Console.Out;
        Console.SetOut(output);
        try
        {
            foreach (string line in lines) Scene.Run(line);
        }
        finally { Console.SetOut(old); }
        return output.ToString();
    }

    public Part Part(string name) => Scene.FindPart(name);
    public T Module<T>(string part) where T : class => Part(part).FindModuleImplementing<T>();

    /// <summary>A model object's turn from its parent, in degrees, signed by its axis's component (0 x, 1 y, 2 z).</summary>
    public static float Turned(UnityEngine.Transform t, int axis)
    {
        t.localRotation.ToAngleAxis(out float angle, out UnityEngine.Vector3 about);
        return angle * about[axis];
    }
}
