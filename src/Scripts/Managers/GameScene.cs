/*
 * Serializable record pairing a level scene with its object, tilemap and volume.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Tilemaps;

[Serializable]
public class GameScene
{
    public LevelScene scene;
    public GameObject gameObject;
    public Tilemap circleTilemap;
    public Volume postProcessingVolume;
}
