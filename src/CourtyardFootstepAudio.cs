/*
 * Loads the recorded footstep clips for one surface index from the matching Resources folder. The
 * clips are sorted by ordinal name, so a variant index names the same clip on every machine.
 */
using System;
using UnityEngine;

namespace ZenteTro
{
    public static class CourtyardFootstepAudio
    {
        static readonly string[] Folders = { "Asphalt", "Tile", "Grass", "Soil", "WetAsphalt", "WetTile", "WetGrass", "WetSoil", "Puddle" };

        public static AudioClip[] Load(int surface)
        {
            var clips = Resources.LoadAll<AudioClip>("Audio/Footsteps/" + Folders[surface]);
            Array.Sort(clips, (a, b) => string.CompareOrdinal(a.name, b.name));
            // An empty folder is only logged; callers get an empty array and play nothing.
            if (clips.Length == 0) Debug.LogError("Missing recorded footsteps: " + Folders[surface]);
            return clips;
        }
    }
}
