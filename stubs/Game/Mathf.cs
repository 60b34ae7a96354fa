// Stands in for the game's engine code, which can't be had here: the one math call the station
// code makes.
using System;

namespace UnityEngine
{
    public static class Mathf
    {
        public static float Log(float f) => (float)Math.Log(f);
    }
}
