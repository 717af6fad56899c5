// Stand-in for Valheim's WorldGenerator and Heightmap.Biome: which biome a point lies in, written from the plug-in's calls.
using System;
using UnityEngine;

public class WorldGenerator
{
    public static WorldGenerator instance;

    // Stand-in only: the biome of every point (Meadows unless a test changes it), or a function deciding it.
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public Func<Vector3, Heightmap.Biome> m_biomeAt;

    public WorldGenerator()
    {
        instance = this;
    }

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        return m_biomeAt != null ? m_biomeAt(point) : m_biome;
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }
}
