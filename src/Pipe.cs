using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace RalroNix {
    // one saved pipe, on the server and on every client alike
    internal class Pipe {
        public GameObject Object;
        public MeshRenderer Renderer;
        public List<Vector3> Points;
        // which way the hose leaves and enters each end, pointing out of the surface
        public Vector3 OutNormal, InNormal;
        // the piece at each end while it is loaded, and its network id
        public Piece OutPiece, InPiece;
        /// <summary>
        /// The Piece fields hold only while loaded; the ids still name each end after it unloads.
        /// </summary>
        public ZDOID OutId, InId;
        public int OutIndex, InIndex;
        // what this pipe is allowed to carry: null means everything
        public HashSet<string> OutItems, InItems;
        // whether a collar is drawn at each end
        public bool OutFlange = true, InFlange = true;
        // where each end's piece stood and what it was, to find it again after a load
        public Vector3 OutPos, InPos;
        public int OutPrefab, InPrefab;
        // index into PipeColors
        public int ColorIndex;
    }
}
