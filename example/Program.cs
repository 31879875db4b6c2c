/*
 * Reads the scene file named by the first argument, prints how many entries each of its ten
 * collections holds and their keys, and prints the sun's altitude and azimuth in degrees. It then
 * writes the scene to the second path. Exit code 2 means wrong usage, 1 a failed read or write,
 * and 0 success.
 */
using System;
using System.Collections.Generic;
using MivoVo;

namespace MivoVo.Example
{
    /// <summary>
    /// Reads a scene, prints what it holds and the sun's angles, and writes it out again.
    /// Usage: mono MivoVo.Example.exe IN.ArScene OUT.ArScene
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Generic so that one helper can print any of the scene's string-keyed dictionaries; keys
        /// appear in the dictionary's own enumeration order.
        /// </summary>
        static void Print<T>(string what, Dictionary<string, T> items)
        {
            Console.WriteLine("{0}: {1} [{2}]", what, items.Count, string.Join(", ", items.Keys));
        }

        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: MivoVo.Example IN.ArScene OUT.ArScene");
                return 2;
            }
            Scene scene = new Scene();
            // Read and Write signal failure by returning 0, and any other value is taken as
            // success.
            if (scene.Read(args[0]) == 0)
            {
                Console.Error.WriteLine("cannot read " + args[0]);
                return 1;
            }
            Print("layers", scene.Layers);
            Print("materials", scene.Materials);
            Print("cameras", scene.Cameras);
            Print("meshes", scene.Meshes);
            Print("instance defs", scene.InstanceDefs);
            Print("instances", scene.Instances);
            Print("plant defs", scene.PlantDefs);
            Print("plants", scene.Plants);
            Print("lights", scene.Lights);
            Print("light channels", scene.Channels);
            float az, alt;
            // GetSunAngles returns radians, hence the Utils.Degrees conversions; the message
            // prints altitude first, the reverse of the out-parameter order.
            scene.sun.GetSunAngles(out az, out alt);
            Console.WriteLine("sun: altitude {0:F2}, azimuth {1:F2} degrees", Utils.Degrees(alt), Utils.Degrees(az));
            if (scene.Write(args[1]) == 0)
            {
                Console.Error.WriteLine("cannot write " + args[1]);
                return 1;
            }
            return 0;
        }
    }
}
