/*
 * Serializable snapshot data for a match, marked Preserve so that Unity's code stripping keeps
 * these types. A Frame bundles the tanks, shots, props, block indices, cues, zones, clock and
 * phase at one instant.
 */
using System;
using UnityEngine.Scripting;

namespace ToDoBattle {
    [Serializable, Preserve]
    public class Block {
        /// <summary>
        /// ArenaArt reads w as width along x and h as depth along z. For fields only the sign of dy
        /// reaches the shader.
        /// </summary>
        public float x, y, w, h, dy;
        public string kind;
    }

    [Serializable, Preserve]
    public class Layout {
        public string id;
        public float w, h;
        public Block[] walls, fields;
    }

    [Serializable, Preserve]
    public class TankState {
        public string id, skin, paint, trim, gun;
        public float x, y, a, t, hp, vx, vy, dash, guard;
        public string[] cards;
    }

    [Serializable, Preserve]
    public class Body {
        public int id, i;
        public float x, y, vx, vy, r;
        public bool hot;
        public string fx;
    }

    [Serializable, Preserve]
    public class Cue {
        public string type;
        public string p;
        /// <summary>
        /// For chain, recall and pull cues, tx and ty give the end point, placed at (tx, 9, −ty).
        /// </summary>
        public float x, y, a, tx, ty;
    }

    [Serializable, Preserve]
    public class ZoneState {
        public int id;
        public string kind;
        public float x, y, r, left, arm;
    }

    [Serializable, Preserve]
    public class Frame {
        public TankState[] players;
        public Body[] shots;
        public Body[] props;
        public int[] blocks;
        public Cue[] cues;
        public ZoneState[] zones;
        public float clock;
        public string phase;
    }
}
