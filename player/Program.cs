using System;
using UnityStandIn;

namespace MoxiPlayer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var scene = args.Length > 0 ? args[0] : "";
            Engine.Reset();
            switch (scene)
            {
                default:
                    Console.Error.WriteLine("usage: dotnet run --project player -- <scene>");
                    return 2;
            }
        }
    }
}
