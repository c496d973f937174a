using System;
using UnityEngine;

// The sample game's main component: the loader adds it and hands it the start information.
public class SampleGame : MonoBehaviour
{
    void InitStartInfo(string info)
    {
        Console.WriteLine("game: InitStartInfo " + info);
    }
}
