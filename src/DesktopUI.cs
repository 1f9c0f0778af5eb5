/*
 * Defines the public-field classes that Unity's JsonUtility fills from and writes to JSON: a
 * catalog of cards, skins and maps; a room snapshot with roster, players, bodies and cues; the
 * message envelope that carries that snapshot; the outgoing command; and the device and session
 * records. It also defines DesktopEmblem, a UI Toolkit element that paints a named mark from
 * vector primitives. The emblem keeps no mesh between frames. Render runs on each repaint,
 * recomputes scale and centre from the current content box, then draws through the small Painter2D
 * helpers in a canvas of about ±50 units around the centre.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace ToDoBattle
{
    // ───────── JSON shapes (Unity's JsonUtility needs public fields) ─────────
    [Serializable] sealed class DesktopSkin { public string id, name, body, light, gun; }
    [Serializable] sealed class DesktopCard { public string id, name, icon, text, tone, family, slot; }
    [Serializable] sealed class DesktopMap { public string id, name, zone, layout; }
    [Serializable] sealed class DesktopCatalog { public int target; public DesktopCard[] cards; public DesktopSkin[] skins; public DesktopMap[] maps; }
    /// <summary>
    /// Adds the name, ability, score, bot flag, maxHp and the two cooldown values to the fields
    /// that TankState declares.
    /// </summary>
    [Serializable] sealed class DesktopPlayer : TankState { public string name; public string ability; public int score; public bool bot; public float maxHp, dashCd, pulseCd; }
    [Serializable] sealed class DesktopMember { public string id, name, skin; public bool online; }
    [Serializable] sealed class DesktopState
    {
        public string id, host, phase, map, winner; public int round, bots, target;
        public float left, clock; public DesktopMember[] roster;
        public DesktopPlayer[] players; public Body[] shots, props; public int[] blocks;
        // Rare gameplay moments. `events` carries repeated identical rulings;
        // `cues` carries stateful readiness cues (cards ready, revive available).
        public Cue[] events, cues;
    }
    [Serializable] sealed class DesktopMessage
    {
        /// <summary>
        /// The s field holds the full DesktopState snapshot when a message carries one, and offer
        /// is a list of strings sent alongside it.
        /// </summary>
        public string kind, id, text; public bool owner; public DesktopState s; public string[] offer;
    }
    [Serializable] sealed class DesktopCommand
    {
        public string kind, name, skin, map, room, card; public int bots;
        public float x, y, angle; public bool aim, fire, dash, pulse, quick;
    }
    [Serializable] sealed class DesktopDevice { public string device, code, verifyUrl; }
    [Serializable] sealed class DesktopSession { public string token, id; public bool owner; }

    // ─────────────────────── App-drawn emblems (no glyphs) ───────────────────────
    // Every ability/prop mark is drawn from primitives here, in the ability's own
    // colour, reading the same on every screen.
    sealed class DesktopEmblem : VisualElement
    {
        readonly string symbol;
        readonly Color ink;
        readonly bool tank;
        /// <summary>
        /// These fields are per-repaint scratch state that Render sets before any helper runs, so
        /// the helpers below only work while a Render call is in progress.
        /// </summary>
        Painter2D pen;
        float unit, cx, cy;

        /// <summary>
        /// Drawing is deferred: the constructor only subscribes Render, and PickingMode.Ignore lets
        /// pointer events fall through to the elements underneath.
        /// </summary>
        public DesktopEmblem(string symbol, Color ink, bool tank = false)
        {
            this.symbol = symbol; this.ink = ink; this.tank = tank;
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Render;
        }

        /// <summary>
        /// Maps canvas units to pixels around the centre; for a 200×100 content box, unit is 1 and
        /// the centre is (100,50), so At(-40,-20) gives (60,30).
        /// </summary>
        Vector2 At(float x, float y) { return new Vector2(cx + x * unit, cy + y * unit); }
        /// <summary>
        /// Line width is scaled by unit so strokes thicken with the element. An empty point array
        /// throws, because points[0] is read unconditionally.
        /// </summary>
        void Stroke(Color color, float width, params Vector2[] points)
        {
            pen.strokeColor = color; pen.lineWidth = width * unit;
            pen.BeginPath(); pen.MoveTo(At(points[0].x, points[0].y));
            for (int i = 1; i < points.Length; i++) pen.LineTo(At(points[i].x, points[i].y));
            pen.Stroke();
        }
        /// <summary>
        /// ClosePath joins the last point back to the first before filling, so callers list each
        /// corner only once.
        /// </summary>
        void Shape(Color color, params Vector2[] points)
        {
            pen.fillColor = color; pen.BeginPath(); pen.MoveTo(At(points[0].x, points[0].y));
            for (int i = 1; i < points.Length; i++) pen.LineTo(At(points[i].x, points[i].y));
            pen.ClosePath(); pen.Fill();
        }
        static Vector2 P(float x, float y) { return new Vector2(x, y); }
        void Disc(Color color, float x, float y, float r)
        {
            pen.fillColor = color; pen.BeginPath();
            // Painter2D arc angles here are in degrees, so 0 to 360 gives a full circle.
            pen.Arc(At(x, y), r * unit, 0f, 360f); pen.ClosePath(); pen.Fill();
        }
        void Box(Color color, float x, float y, float w, float h)
        {
            Shape(color, P(x, y), P(x + w, y), P(x + w, y + h), P(x, y + h));
        }
        /// <summary>
        /// Strokes an open arc from angle a to angle b in degrees, with no fill.
        /// </summary>
        void Arc(Color color, float width, float x, float y, float r, float a, float b)
        {
            pen.strokeColor = color; pen.lineWidth = width * unit;
            pen.BeginPath(); pen.Arc(At(x, y), r * unit, a, b); pen.Stroke();
        }

        void Render(MeshGenerationContext c)
        {
            // Skips drawing until layout gives a box of at least one pixel each way, which also
            // keeps unit from being zero.
            if (contentRect.width < 1f || contentRect.height < 1f) return;
            // One unit is 1% of the shorter side, so the ±50 canvas fits the square inside the
            // box; an 80×60 box gives a unit of 0.6.
            unit = Mathf.Min(contentRect.width, contentRect.height) / 100f;
            cx = contentRect.center.x; cy = contentRect.center.y;
            pen = c.painter2D;
            // Derives the highlight 58% of the way towards white and the muted tone 57% of the way
            // towards a fixed dark teal; pure red ink gives a highlight of (1, 0.58, 0.58).
            Color hi = Color.Lerp(ink, Color.white, 0.58f);
            Color dark = new Color(0.07f, 0.13f, 0.13f);
            Color muted = Color.Lerp(ink, dark, 0.57f);
            // Tested before the tank flag, so this chevron wins even on tank emblems; the wide
            // dark stroke under the narrower bright one acts as an outline.
            if (symbol == "pilot-reticle")
            {
                Stroke(dark, 14, P(-40, -20), P(0, 12), P(40, -20));
                Stroke(hi, 7, P(-40, -20), P(0, 12), P(40, -20));
                return;
            }
            // Paint order matters here: treads, tread bars, hull, grille, turret, then barrel,
            // with each later shape covering the ones before it.
            if (tank)
            {
                Box(dark, -33, -25, 13, 57); Box(dark, 20, -25, 13, 57);
                for (int i = 0; i < 7; i++) { Box(muted, -34, -23 + i * 7f, 14, 3); Box(muted, 20, -23 + i * 7f, 14, 3); }
                Shape(ink, P(-22, -29), P(16, -29), P(24, -20), P(24, 22), P(18, 30), P(-18, 30), P(-23, 23), P(-23, -19));
                Shape(muted, P(-16, 7), P(17, 7), P(17, 23), P(-16, 23));
                for (int i = 0; i < 3; i++) Box(dark, -12, 10 + i * 4f, 25, 2);
                Disc(dark, 0, -5, 18); Shape(hi, P(-13, -16), P(4, -22), P(16, -10), P(12, 2), P(0, 8), P(-15, 2));
                Box(ink, -4, -41, 8, 27); Box(hi, -5, -42, 10, 7); Disc(ink, -6, -7, 4);
                return;
            }
            // Shared glyph language: a faint grid frames the +/-50 canvas.
            Color grid = new Color(ink.r, ink.g, ink.b, 0.21f);
            // Draws five vertical lines at x -40 to 40 in steps of 20, and five horizontal lines
            // at y -34 to 34 in steps of 17. This grid appears only for non-tank, non-reticle
            // symbols.
            for (int i = -2; i <= 2; i++)
            { Stroke(grid, .6f, P(i * 20, -42), P(i * 20, 42)); Stroke(grid, .6f, P(-50, i * 17), P(50, i * 17)); }
            switch (symbol)
            {
                case "bank":
                    Stroke(ink, 4, P(-32, 25), P(3, -22), P(31, 12)); Stroke(hi, 3, P(-8, -28), P(15, -28)); Disc(hi, 30, 12, 4); break;
                case "fork": case "split":
                {
                    // Fork branches from a low-left origin and split from the centre. Both draw
                    // three branches to tips at (-7,-17), (9,-24) and (25,-17).
                    Vector2 origin = symbol == "split" ? P(0, -2) : P(-13, 24);
                    Stroke(ink, 4, P(-17, 24), origin);
                    for (int i = -1; i <= 1; i++) { Vector2 tip = P(9 + i * 16, -24 + i * i * 7); Stroke(ink, 3, origin, tip); Disc(hi, tip.x, tip.y, 4); }
                    break;
                }
                case "rear": Stroke(ink, 4, P(-25, 22), P(24, -22)); Stroke(hi, 4, P(8, -21), P(24, -22), P(22, -6)); Stroke(hi, 4, P(-24, 7), P(-25, 22), P(-10, 22)); break;
                case "rapid": case "double":
                {
                    // The spacing 36/(shard-1) puts rapid's four strokes at x -22, -10, 2 and 14,
                    // and double's two strokes at -22 and 14.
                    int shard = symbol == "double" ? 2 : 4;
                    for (int i = 0; i < shard; i++)
                    {
                        float x = -22 + i * 36f / (shard - 1);
                        Stroke(ink, 4, P(x - 6, 17), P(x + 5, -6)); Disc(hi, x + 8, -12, 4);
                    }
                    break;
                }
                case "bulk": case "shield":
                    Shape(muted, P(0, -29), P(25, -17), P(20, 12), P(0, 30), P(-20, 12), P(-25, -17));
                    Stroke(ink, 3, P(0, -29), P(25, -17), P(20, 12), P(0, 30), P(-20, 12), P(-25, -17), P(0, -29));
                    Stroke(hi, 3, P(-10, -2), P(-2, 6), P(13, -11)); break;
                case "mirror": Arc(ink, 3, 0, 0, 22, 0, 360); Stroke(hi, 3, P(-31, 20), P(-6, -2), P(-18, -28)); Stroke(ink, 2, P(-8, -11), P(-5, -1), P(-15, -3)); break;
                case "boost": case "bumper": case "ram": case "jet":
                {
                    // Ram draws three chevrons, jet draws two, and boost and bumper draw one. Each
                    // chevron shifts 15 units right, and the last one uses the highlight colour.
                    int bars = symbol == "ram" ? 3 : symbol == "jet" ? 2 : 1;
                    for (int i = 0; i < bars; i++)
                        Stroke(i == bars - 1 ? hi : ink, 4, P(-24 + 15 * i, 17), P(-8 + 15 * i, -2), P(-25 + 15 * i, -20));
                    if (symbol == "bumper") { Box(ink, 12, -20, 9, 38); Stroke(hi, 3, P(25, -12), P(35, -20)); }
                    if (symbol == "boost") { Stroke(ink, 5, P(0, 0), P(23, -17)); Disc(hi, 29, -22, 4); }
                    break;
                }
                case "fuse": case "pulse":
                    // Seven spokes are spaced 2π/7 radians apart and run from radius 15 to 31.
                    // Mathf trig uses radians, unlike the degree-based arcs.
                    for (int i = 0; i < 7; i++)
                    { float a = Mathf.PI * 2 * i / 7f; Stroke(ink, 2.4f, P(Mathf.Cos(a) * 15, Mathf.Sin(a) * 15), P(Mathf.Cos(a) * 31, Mathf.Sin(a) * 31)); }
                    Disc(ink, 0, 0, 11); Disc(hi, -2, -2, 5); break;
                case "return":
                    Arc(ink, 4, 0, 0, 22, 110, 360); Stroke(hi, 3, P(14, 0), P(22, 9), P(30, -1)); break;
                case "wave":
                {
                    Vector2[] w = new Vector2[25];
                    // Builds 25 samples from x -37 to 35 in steps of 3. The phase i·π/8 runs from
                    // 0 to 3π, giving 1.5 periods of amplitude 13 that end near y 0, where the tip
                    // dot sits.
                    for (int i = 0; i < w.Length; i++) w[i] = P(-37 + i * 3, Mathf.Sin(i * Mathf.PI / 8f) * 13);
                    Stroke(ink, 3, w); Disc(hi, 35, w[24].y, 4); break;
                }
                case "pin":
                    Box(muted, -7, -24, 14, 48); Stroke(ink, 3, P(-34, 16), P(29, -14)); Stroke(hi, 3, P(17, -15), P(29, -14), P(22, -4)); break;
                case "tow": Stroke(ink, 4, P(-30, 20), P(16, -18), P(26, -8), P(19, 1), P(9, -1)); Disc(hi, -26, 17, 5); break;
                case "kick": Stroke(ink, 4, P(-22, 22), P(-12, 10), P(-15, 3), P(-3, 6), P(-6, -2), P(7, 0), P(15, -13)); Disc(hi, 21, -20, 6); break;
                case "slick":
                    // Droplets grow to the upper right with radii 3, 4.6, 6.2 and 7.8, and the
                    // last one is highlighted. Each has a muted shadow disc offset below and to
                    // the right.
                    for (int i = 0; i < 4; i++) { Disc(i == 3 ? hi : ink, -28 + i * 16, 12 - i * 5, 3 + i * 1.6f); Disc(muted, -24 + i * 16, 17 - i * 5, 2 + i); }
                    break;
                case "mine":
                    Disc(muted, 0, 6, 18); Arc(ink, 3, 0, 6, 18, 0, 360); Disc(hi, 0, 6, 6);
                    // Only i = -1 and i = 1 run, giving two mirrored prongs above the disc.
                    for (int i = -1; i <= 1; i += 2) Stroke(ink, 3, P(i * 12, -8), P(i * 18, -19));
                    break;
                case "repair": Stroke(ink, 7, P(-22, 23), P(9, -9)); Arc(hi, 5, 12, -13, 11, 312, 216); Disc(hi, -21, 22, 3); break;
                case "revive": Arc(ink, 3, 0, 0, 24, 20, 325); Stroke(hi, 3, P(-5, -10), P(-5, 9)); Stroke(hi, 3, P(-15, 0), P(5, 0)); Stroke(ink, 3, P(14, -21), P(23, -14), P(25, -25)); break;
                case "leech": Stroke(ink, 4, P(-28, 16), P(-9, -7), P(2, 7), P(25, -21)); Disc(hi, 25, -21, 6); Disc(muted, -28, 16, 6); break;
                case "scope": Arc(ink, 3, 0, 0, 20, 0, 360); Stroke(hi, 2, P(-30, 0), P(-9, 0)); Stroke(hi, 2, P(8, 0), P(30, 0)); Stroke(hi, 2, P(0, -31), P(0, -10)); Stroke(hi, 2, P(0, 10), P(0, 31)); Disc(hi, 0, 0, 3); break;
                case "shunt": Disc(ink, -14, 10, 11); Stroke(hi, 3, P(-1, 4), P(5, -9), P(12, -2), P(26, -20)); break;
                // Four concentric arcs with radii 6, 11, 16 and 21 each span 225°, and each starts
                // 47° further round than the one before. The innermost arc is highlighted.
                case "vortex": for (int i = 0; i < 4; i++) Arc(i == 0 ? hi : ink, 3, 0, 0, 6 + i * 5, i * 47, i * 47 + 225); break;
                case "beacon": Shape(ink, P(0, 4), P(9, 24), P(-9, 24)); Disc(hi, 0, -1, 4); Arc(ink, 3, 0, 0, 14, 188, 353); Arc(ink, 2, 0, 0, 23, 195, 345); break;
                case "arc": Disc(ink, -22, 15, 7); Disc(ink, 22, -18, 7); Stroke(hi, 3, P(-22, 15), P(-5, -4), P(1, 3), P(22, -18)); break;
                // Any unmatched symbol, including null, falls through to this plain medallion.
                default: Disc(muted, 0, 0, 24); Arc(ink, 3, 0, 0, 24, 0, 360); Disc(ink, 1, -1, 16); Disc(hi, -4, -7, 4); break;
            }
        }
    }
}
