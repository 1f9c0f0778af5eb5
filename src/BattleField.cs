/*
 * Builds the arena's scenery and particle effects in Unity from layout data. ArenaArt turns walls,
 * crates, floor fields and zones into child GameObjects. Painted props share one upright quad, and
 * low stone walls get a mesh built in code. The materials it creates come from a cache keyed by
 * name. ArenaArtEffects creates five particle systems that are driven by hand through that same
 * cache, and maps gameplay cues to flashes, rings, fragments and chains. Meshes built for a stage
 * are released by ResetStage, while cached materials and the quad last until Dispose.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ToDoBattle {
    internal sealed class ArenaArt {
        internal const float ProjectDepth = 0.809017F;
        const float ProjectHeight = 0.587785F;

        readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
        readonly List<Mesh> customMeshes = new List<Mesh>();
        /// <summary>
        /// Unit quad, 1 wide and 1 tall, with its origin at the bottom centre, so scaling it in y
        /// grows it upward from the ground line.
        /// </summary>
        readonly Mesh upright;
        readonly Mesh floor;
        readonly Material shadow;
        readonly Quaternion view;

        public ArenaArt(Mesh ground, Material contact, Quaternion cameraRotation) {
            floor = ground;
            shadow = contact;
            view = cameraRotation;
            upright = new Mesh { name = "Painted prop plane" };
            upright.vertices = new[] {
                new Vector3(-.5F, 0), new Vector3(.5F, 0), new Vector3(.5F, 1), new Vector3(-.5F, 1)
            };
            upright.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
            // Both triangles wind clockwise as seen from negative z, which is the side Unity
            // treats as the front.
            upright.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            upright.RecalculateBounds();
        }

        /// <summary>
        /// The name is the only cache key, so a later call with the same name returns the first
        /// material even if the shader or texture differ. Every caller shares, and can change, that
        /// one instance. Shader and texture go through Resources.Load, and textures are looked up
        /// beneath ArenaKit.
        /// </summary>
        public Material MaterialFor(string name, string shader, string texture = null) {
            Material material;
            if (materials.TryGetValue(name, out material)) return material;
            material = new Material(Resources.Load<Shader>(shader)) { name = name };
            if (texture != null) material.mainTexture = Resources.Load<Texture2D>("ArenaKit/" + texture);
            materials.Add(name, material);
            return material;
        }

        /// <summary>
        /// SetParent with worldPositionStays false leaves the part at the parent's local origin
        /// with identity rotation and scale, so callers set local position and scale afterwards.
        /// </summary>
        public static GameObject MeshPart(Transform parent, string name, Mesh mesh, Material material) {
            GameObject part = new GameObject(name);
            part.transform.SetParent(parent, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return part;
        }

        /// <summary>
        /// Stands the shared quad as a card over a footprint of width by footprintDepth. The card
        /// is pushed toward negative z by just under half the depth, so it sits near that edge, and
        /// raised 0.32 above the floor and contact layers. Its height is height plus the depth
        /// times ProjectDepth / ProjectHeight (about 1.376). For a crate with depth 27 and height
        /// 17 that gives 27 × 1.376 + 17 ≈ 54.2. A negative x scale mirrors the painting.
        /// </summary>
        void Painted(Transform root, string source, Vector3 pos, float width, float footprintDepth, float height,
                     bool flip) {
            Material material = MaterialFor(source, "ArenaProp", source);
            Transform part = MeshPart(root, source, upright, material).transform;
            part.localPosition = pos + Vector3.back * footprintDepth * .49F + Vector3.up * .32F;
            part.localScale = new Vector3(flip ? -width : width,
                footprintDepth * ProjectDepth / ProjectHeight + height, 1);
            // Wind is set on the shared cached material, so it affects every card using that
            // texture.
            if (source == "meadow" || source == "snow") material.SetFloat("_Wind", .007F);
        }

        /// <summary>
        /// Lays two flat copies of the floor mesh under a footprint: an occlusion pad slightly
        /// larger than the footprint, and a cast shadow shifted toward negative x and z in
        /// proportion to height. For height 31 the cast shadow moves 9.92 in x and 6.82 in z. The
        /// 0.01 height difference keeps the two layers on separate planes.
        /// </summary>
        public void Contact(Transform root, float width, float depth, float height) {
            Transform occlusion = MeshPart(root, "Ambient contact", floor, shadow).transform;
            occlusion.localScale = new Vector3(width * 1.22F, 1, depth * 1.24F);
            occlusion.localPosition = new Vector3(-height * .1F, .28F, -height * .1F);
            Transform drop = MeshPart(root, "Cast shadow", floor, shadow).transform;
            drop.localScale = new Vector3(width * 1.16F, 1, depth * 1.09F);
            drop.localPosition = new Vector3(-height * .32F, .29F, -height * .22F);
        }

        /// <summary>
        /// Block w is the width along x and h the depth along z. Rock walls pick a painted rock set
        /// by biome, and steel walls tile valve cards. Any other kind becomes either one long
        /// masonry card or a built stone wall. Index parity alternates mirroring between
        /// neighbouring walls.
        /// </summary>
        public void Wall(Transform root, Block block, string biome, int index) {
            float width = block.w;
            float depth = block.h;
            if (block.kind == "rock") {
                Contact(root, width, depth, 31);
                string rockset = biome == "works" ? "copper" : biome == "depot" ? "snow" : "meadow";
                Painted(root, rockset, Vector3.zero, width * 1.08F, depth, 33, index % 2 != 0);
            } else if (block.kind == "steel") {
                Contact(root, width, depth, 22);
                // Each panel targets at least 65 units or 3.25 times the depth, whichever is
                // larger, with at least one panel. For width 200 and depth 20 this gives round(200
                // / 65) = 3 panels, centred at −66.7, 0 and 66.7. Each is 67.7 wide, so neighbours
                // overlap slightly.
                int panels = Mathf.Max(1, Mathf.RoundToInt(width / Mathf.Max(65, depth * 3.25F)));
                for (int i = 0; i < panels; i++)
                    Painted(root, "valve", Vector3.right * ((i + .5F) * width / panels - width / 2), width / panels * 1.015F,
                            depth, 24, (i + index) % 2 == 1);
            } else {
                Contact(root, width, depth, 23);
                // Walls longer than 1.8 times their depth use a single painted card, and squarer
                // blocks get real geometry.
                if (width > depth * 1.8F) Painted(root, "masonry", Vector3.zero, width * 1.04F, depth, 22, index % 2 == 1);
                else StoneWall(root, width, depth, biome);
            }
        }

        /// <summary>
        /// Builds one mesh per call: a base slab almost the full footprint rising to 14, topped by
        /// a grid of capstones whose tops alternate between 20 and 21 in a checkerboard. Sides and
        /// tops go into separate submeshes so each can take its own material. The mesh is tracked
        /// in customMeshes so that ResetStage can destroy it.
        /// </summary>
        void StoneWall(Transform root, float w, float d, string biome) {
            List<Vector3> vertices = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> sides = new List<int>();
            List<int> tops = new List<int>();

            // Every quad gets its own four vertices, so RecalculateNormals keeps faces flat
            // instead of smoothing across corners. a, b, c, e run counter-clockwise seen from
            // outside, so the triangles take them the other way round to face out.
            void Face(Vector3 a, Vector3 b, Vector3 c, Vector3 e, List<int> indices) {
                int s = vertices.Count;
                vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(e);
                uv.Add(Vector2.zero); uv.Add(Vector2.right); uv.Add(Vector2.one); uv.Add(Vector2.up);
                indices.AddRange(new[] { s, s + 2, s + 1, s, s + 3, s + 2 });
            }

            // Adds one octagonal prism centred at (x, z), spanning bottom to top. Its sx by sz
            // corners are cut by a chamfer of at most 1.7 and at most 14% of each half-size.
            void Stone(float x, float z, float sx, float sz, float bottom, float top) {
                float x2 = sx / 2;
                float z2 = sz / 2;
                float chamfer = Mathf.Min(1.7F, x2 * .14F, z2 * .14F);
                Vector3[] ground = {
                    new Vector3(-x2 + chamfer, 0, -z2), new Vector3(x2 - chamfer, 0, -z2), new Vector3(x2, 0, -z2 + chamfer),
                    new Vector3(x2, 0, z2 - chamfer), new Vector3(x2 - chamfer, 0, z2), new Vector3(-x2 + chamfer, 0, z2),
                    new Vector3(-x2, 0, z2 - chamfer), new Vector3(-x2, 0, -z2 + chamfer)
                };
                Vector3 offset = new Vector3(x, 0, z);
                int topBase = vertices.Count;
                // The eight top vertices are used only by the top fan, and their UVs map the
                // footprint onto 0..1.
                for (int i = 0; i < 8; i++) {
                    Vector3 g = ground[i] + offset + Vector3.up * top;
                    vertices.Add(g);
                    uv.Add(new Vector2(ground[i].x / sx + .5F, ground[i].z / sz + .5F));
                }
                // A fan from vertex 0 gives six triangles. Their index order is reversed against
                // the counter-clockwise outline, so the cap faces up.
                for (int i = 1; i < 7; i++) tops.AddRange(new[] { topBase, topBase + i + 1, topBase + i });

                // Each side runs from corner i to the next, wrapping from 7 back to 0, and becomes
                // its own quad.
                for (int i = 0; i < 8; i++) {
                    Vector3 a = ground[i] + offset;
                    Vector3 b = ground[(i + 1) % 8] + offset;
                    Face(a + Vector3.up * bottom, b + Vector3.up * bottom, b + Vector3.up * top, a + Vector3.up * top,
                        sides);
                }
            }

            // The slab is inset by 1 on each side and starts at 0.35, just above the floor.
            Stone(0, 0, w - 2, d - 2, .35F, 14);
            // About one stone per 21 units of width and per 23 of depth, never fewer than one. For
            // w 40 and d 20 this gives 2 columns and 1 row: stones at x −10 and 10, each 19.35 by
            // 19.25, with tops at 20 and 21.
            int columns = Mathf.Max(1, Mathf.RoundToInt(w / 21));
            int rows = Mathf.Max(1, Mathf.RoundToInt(d / 23));
            for (int i = 0; i < columns; i++)
                for (int j = 0; j < rows; j++)
                    Stone((i + .5F) * w / columns - w / 2, (j + .5F) * d / rows - d / 2, w / columns - .65F,
                        d / rows - .75F, 14, 20 + (i + j) % 2);

            Mesh stoneMesh = new Mesh { name = "Capstones" };
            stoneMesh.SetVertices(vertices);
            stoneMesh.SetUVs(0, uv);
            // Submesh 0 holds the sides and submesh 1 the tops, matching the order of
            // sharedMaterials set below.
            stoneMesh.subMeshCount = 2;
            stoneMesh.SetTriangles(sides, 0);
            stoneMesh.SetTriangles(tops, 1);
            stoneMesh.RecalculateNormals();
            stoneMesh.RecalculateBounds();
            customMeshes.Add(stoneMesh);

            // One side material serves every biome, while cap materials are cached per biome. The
            // cap tint is set again on every call: light blue for depot, white otherwise.
            Material side = MaterialFor("Wall sides", "ArenaStone", "stone-side");
            Material cap = MaterialFor("Wall caps " + biome, "ArenaStone", "stone-top");
            cap.color = biome == "depot" ? new Color(.83F, .94F, 1) : Color.white;
            GameObject masonry = MeshPart(root, "Masonry", stoneMesh, side);
            // MeshPart assigns a single material, so the pair replaces it here.
            masonry.GetComponent<MeshRenderer>().sharedMaterials = new[] { side, cap };
        }

        public void Crate(Transform root) {
            Contact(root, 29, 29, 14);
            Painted(root, "crate", Vector3.zero, 30, 27, 17, false);
        }

        /// <summary>
        /// Field materials are cached per kind and dy, so fields that match on both share one
        /// material. Only the sign of dy reaches the shader, and Mathf.Sign returns 1 for 0. Layout
        /// y maps to negative z, so the centre lands at (x + w/2, −y − h/2).
        /// </summary>
        public void Field(Transform parent, Block b) {
            string source = b.kind + " " + b.dy;
            Material material = MaterialFor(source, "ArenaField");
            material.SetFloat("_Ice", b.kind == "ice" ? 1 : 0);
            material.SetFloat("_Direction", Mathf.Sign(b.dy));
            Transform area = MeshPart(parent, b.kind, floor, material).transform;
            area.localScale = new Vector3(b.w, 1, b.h);
            area.localPosition = new Vector3(b.x + b.w / 2, .22F, -b.y - b.h / 2);
        }

        /// <summary>
        /// Maps kind to a shader code: mine 0, slick 1, vortex 2, beacon 3, and any other kind 4.
        /// The returned object sits at the parent's origin for the caller to place and scale.
        /// </summary>
        public GameObject Zone(Transform parent, string kind) {
            string source = "Zone " + kind;
            Material material = MaterialFor(source, "ArenaZone");
            float code = kind == "mine" ? 0 : kind == "slick" ? 1 : kind == "vortex" ? 2 : kind == "beacon" ? 3 : 4;
            material.SetFloat("_Kind", code);
            return MeshPart(parent, source, floor, material);
        }

        /// <summary>
        /// Destroys only the stone meshes built for the current stage; cached materials and the
        /// shared quad stay for reuse.
        /// </summary>
        public void ResetStage() {
            foreach (Mesh mesh in customMeshes) Object.Destroy(mesh);
            customMeshes.Clear();
        }

        /// <summary>
        /// Destroys the stage meshes, every cached material and the shared quad. The dictionary
        /// still holds the destroyed references afterwards.
        /// </summary>
        public void Dispose() {
            ResetStage();
            foreach (Material material in materials.Values) Object.Destroy(material);
            Object.Destroy(upright);
        }
    }

    /// <summary>
    /// Owns five world-space particle systems that never emit on their own. Each effect method
    /// places particles directly through Emit.
    /// </summary>
    internal sealed class ArenaArtEffects {
        readonly ParticleSystem dust;
        readonly ParticleSystem flash;
        readonly ParticleSystem sparks;
        readonly ParticleSystem wave;
        readonly ParticleSystem print;
        readonly Color amber = new Color(1, .65F, .15F);
        readonly Color light = new Color(1, .94F, .66F);
        readonly Color mint = new Color(.4F, 1, .83F);
        readonly Color violet = new Color(.75F, .61F, 1);
        readonly Color smoke = new Color(.46F, .46F, .42F, .83F);

        /// <summary>
        /// The brush index is passed to the ArenaBrush material as _Brush. Dust and sparks get
        /// gravity, and dust and pressure rings grow over their life while the others shrink. The
        /// limit caps how many particles of each kind can be alive at once.
        /// </summary>
        public ArenaArtEffects(Transform root, ArenaArt art) {
            dust = Emitter(root, art, "Smoke", 0, ParticleSystemRenderMode.Billboard, .16F, true, 130);
            flash = Emitter(root, art, "Flash", 1, ParticleSystemRenderMode.Billboard, 0, false, 70);
            sparks = Emitter(root, art, "Sparks", 2, ParticleSystemRenderMode.Stretch, .28F, false, 210);
            wave = Emitter(root, art, "Pressure", 3, ParticleSystemRenderMode.HorizontalBillboard, 0, true, 35);
            print = Emitter(root, art, "Treads", 4, ParticleSystemRenderMode.HorizontalBillboard, 0, false, 90);
        }

        static ParticleSystem Emitter(Transform parent, ArenaArt art, string name, int brush,
                                      ParticleSystemRenderMode mode, float gravity, bool expand, int limit) {
            GameObject holder = new GameObject(name);
            holder.transform.SetParent(parent, false);
            ParticleSystem system = holder.AddComponent<ParticleSystem>();
            // Modules are configured while the system is stopped and cleared, then it is played.
            // With emission and shape disabled and a start speed of zero, particles appear only
            // through Emit and take their velocity from it. World simulation space leaves
            // particles where they were emitted if the holder moves.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = system.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            main.startLifetime = 1;
            main.startSpeed = 0;
            main.maxParticles = limit;
            main.gravityModifier = gravity;
            main.scalingMode = ParticleSystemScalingMode.Shape;
            var emission = system.emission;
            emission.enabled = false;
            var shape = system.shape;
            shape.enabled = false;
            var scale = system.sizeOverLifetime;
            scale.enabled = true;
            // Size over life multiplies the start size. Growing systems ease from 0.19 to 1 and
            // the others from 1 to 0.19, except the tread brush (4), which shrinks only to 0.95.
            scale.size = new ParticleSystem.MinMaxCurve(1,
                expand
                    ? AnimationCurve.EaseInOut(0, .19F, 1, 1)
                    : AnimationCurve.EaseInOut(0, 1, 1, brush == 4 ? .95F : .19F));
            var alpha = system.colorOverLifetime;
            alpha.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(.94F, 0), new GradientAlphaKey(.84F, .34F), new GradientAlphaKey(0, 1) });
            alpha.color = new ParticleSystem.MinMaxGradient(gradient);
            ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = mode;
            renderer.maxParticleSize = .28F;
            renderer.velocityScale = .025F;
            renderer.lengthScale = 1.6F;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // The material is cached under the emitter's name, so its _Brush value belongs to this
            // emitter alone.
            renderer.sharedMaterial = art.MaterialFor(name, "ArenaBrush");
            renderer.sharedMaterial.SetFloat("_Brush", brush);
            system.Play();
            return system;
        }

        /// <summary>
        /// Emits one particle, overriding the system defaults for position, velocity, size,
        /// lifetime, colour and rotation.
        /// </summary>
        static void Emit(ParticleSystem ps, Vector3 pos, Vector3 velocity, float size, float life, Color color,
                         float rotation = 0) {
            ParticleSystem.EmitParams mark = new ParticleSystem.EmitParams();
            mark.position = pos;
            mark.velocity = velocity;
            mark.startSize = size;
            mark.startLifetime = life;
            mark.startColor = color;
            mark.rotation = rotation;
            ps.Emit(mark, 1);
        }

        public void Clear() {
            foreach (ParticleSystem system in new[] { dust, flash, sparks, wave, print }) system.Clear();
        }

        /// <summary>
        /// For each side (−1 and +1), a print lands 9 to that side and 14 behind the centre in the
        /// facing frame, turned to the facing yaw. A dust puff is also kicked sideways, up and
        /// back. Boosting makes the dust larger and longer lived, and snow switches to a cooler
        /// palette.
        /// </summary>
        public void Treads(Vector3 center, Quaternion facing, bool boost, bool snow) {
            Color impression = snow
                ? new Color(.78F, .88F, .94F, .59F)
                : new Color(.68F, .61F, .41F, .53F);
            Color shade = snow
                ? new Color(.28F, .42F, .48F, .33F)
                : new Color(.24F, .28F, .18F, .31F);
            for (int side = -1; side <= 1; side += 2) {
                Vector3 pos = center + facing * new Vector3(side * 9, 1, -14);
                Emit(print, pos, Vector3.zero, 9, .85F, shade, facing.eulerAngles.y);
                Emit(dust, pos, facing * new Vector3(side * 4, 10, -8), boost ? 16 : 9, boost ? .59F : .41F, impression);
            }
        }

        public void Fire(Vector3 muzzle, Vector3 direction) {
            // A flash 2 ahead of the muzzle with a random tilt, five sparks along the direction at
            // speeds of 25 to 70 plus scatter, and a dust puff drifting forward and up.
            Emit(flash, muzzle + direction * 2, Vector3.zero, 17, .11F, light, Random.Range(-38, 38));
            for (int i = 0; i < 5; i++)
                Emit(sparks, muzzle, direction * Random.Range(25, 70) + Random.insideUnitSphere * 19, 3.8F, .17F, amber);
            Emit(dust, muzzle + direction * 3, direction * 17 + Vector3.up * 10, 13, .3F,
                new Color(.83F, .8F, .63F, .49F));
        }

        public void Fragments(Vector3 pos, int count, float speed, Color color) {
            for (int i = 0; i < count; i++) {
                // Speed is random between 36% and 100% of the given value. The vertical part is
                // folded upward and scaled by 0.65, so no fragment starts moving downward. Every
                // fourth fragment, starting with the first, uses the light colour.
                Vector3 vector = Random.insideUnitSphere.normalized * Random.Range(speed * .36F, speed);
                vector.y = Mathf.Abs(vector.y) * .65F;
                Emit(sparks, pos, vector, Random.Range(2.2F, 4.2F), Random.Range(.19F, .43F), i % 4 == 0 ? light : color);
            }
        }

        public void Pressure(Vector3 pos, float diameter, Color color, float life = .38F) {
            // Rings are pinned to height 0.95 whatever height the caller passes.
            pos.y = .95F;
            Emit(wave, pos, Vector3.zero, diameter, life, color);
        }

        /// <summary>
        /// Masonry bursts are smaller in every part: flash 30 against 52, ring 54 against 86, 11
        /// against 20 fragments, and 7 against 13 dust puffs. Every third puff takes the burst
        /// colour and the rest are smoke.
        /// </summary>
        public void Burst(Vector3 pos, bool masonry = false) {
            Color color = masonry ? new Color(.85F, .68F, .46F) : amber;
            Emit(flash, pos + Vector3.up * 3, Vector3.zero, masonry ? 30 : 52, .18F, light);
            Pressure(pos, masonry ? 54 : 86, color);
            Fragments(pos, masonry ? 11 : 20, masonry ? 66 : 109, color);
            for (int i = 0; i < (masonry ? 7 : 13); i++) {
                // Dust starts up to 11 from the centre, never below it, and is pushed outward and
                // upward.
                Vector3 outward = Random.insideUnitSphere * 11;
                outward.y = Mathf.Abs(outward.y);
                Vector3 push = outward * 2.7F + Vector3.up * Random.Range(6F, 19F);
                Emit(dust, pos + outward, push, Random.Range(15F, 29F), Random.Range(.46F, .78F), i % 3 == 0 ? color : smoke,
                     Random.Range(0, 360));
            }
        }

        /// <summary>
        /// Cue types not listed produce nothing, and several types share one effect.
        /// </summary>
        public void Cue(Cue e, Vector3 pos) {
            switch (e.type) {
            case "pop": case "burst": Burst(pos); break;
            case "break": Burst(pos, true); break;
            case "pulse": Pressure(pos, 194, mint, .45F); Fragments(pos, 16, 92, mint); break;
            case "chain": case "recall": case "pull": {
                // The target uses the layout's mapping of y to negative z, at height 9. There is
                // one link per 7 units, clamped to 2..42 and placed at segment midpoints, so a
                // 100-unit path gives ceil(14.3) = 15 links at 1/30, 3/30 and so on. Paths shorter
                // than about 0.32 skip the links but still show the ring.
                Vector3 target = new Vector3(e.tx, 9, -e.ty);
                Vector3 path = target - pos;
                if (path.sqrMagnitude > .1F) {
                    float length = path.magnitude;
                    int links = Mathf.Clamp(Mathf.CeilToInt(length / 7), 2, 42);
                    for (int i = 0; i < links; i++) {
                        Vector3 pt = pos + path * ((i + .5F) / links);
                        if (e.type == "chain") pt += Random.insideUnitSphere * 2.4F;
                        Emit(flash, pt, Vector3.zero, 6, .16F, e.type == "pull" ? mint : violet);
                    }
                }
                Pressure(pos, 35, violet);
                break; }
            case "leech": case "revive": case "repair": Pressure(pos, 47, mint, .38F);
                Fragments(pos, 9, 40, mint); break;
            case "mirror": case "bend": case "turnback": Pressure(pos, 30, violet, .26F);
                Fragments(pos, 7, 44, violet); break;
            case "ram": case "split": case "drill": case "bank": Fragments(pos, 11, 76, amber);
                Emit(flash, pos, Vector3.zero, 17, .13F, light); break;
            case "boost": case "dash": Pressure(pos, 43, mint, .22F); break;
            case "hit": case "spark": Fragments(pos, 6, 55, amber);
                Emit(flash, pos, Vector3.zero, 12, .12F, light); break;
            }
        }
    }
}
