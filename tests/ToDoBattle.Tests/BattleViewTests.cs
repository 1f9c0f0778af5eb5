/*
 * Checks BattleView against hand-built JSON frames. It loads the first catalog map, reads the
 * view's private collections by reflection, and applies three frames in a row. After each frame it
 * checks that walls, crates, zones, shells, tank parts and the ring boundary follow that frame,
 * and that a removed shell object is reused for the next shell. Engine.EndFrame is called after
 * each frame that removes objects, before the checks on them.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace ToDoBattle.Tests
{
    public class BattleViewTests
    {
        /// <summary>
        /// Reads an instance field of any visibility by name. A wrong name makes GetField return
        /// null, so the call throws.
        /// </summary>
        private static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(owner);

        /// <summary>
        /// Tank "a" stands at x 300 and any other id at x 700, both at y 300 with 100 hp and one
        /// card.
        /// </summary>
        private static string Tank(string id, string card) =>
            "{\"id\":\"" + id + "\",\"skin\":\"sand\",\"x\":" + (id == "a" ? 300 : 700) + ",\"y\":300,\"hp\":100,\"cards\":[\"" + card + "\"]}";

        /// <summary>
        /// Every frame has one prop at 500,500, and blocks is a comma list of barrier indices.
        /// </summary>
        private static string Frame(string players, string blocks, string zones, string shots, float clock) =>
            "{\"players\":[" + players + "],\"shots\":[" + shots + "],\"props\":[{\"i\":1,\"x\":500,\"y\":500}],\"blocks\":[" + blocks
            + "],\"cues\":[],\"zones\":[" + zones + "],\"clock\":" + clock + ",\"phase\":\"fight\"}";

        [Fact]
        public void FramesDriveWallsCratesZonesShellsTanksAndTheRing()
        {
            Engine.dataPath = Path.Combine(Game.Built, "Data");
            var view = new GameObject("Battle").AddComponent<BattleView>();
            view.LoadMap(BattleTests.Catalog.GetProperty("maps")[0].GetProperty("layout").GetString());
            var barriers = Field<List<GameObject>>(view, "barriers");
            var zones = Field<Dictionary<int, Transform>>(view, "zones");
            var shells = Field<IDictionary>(view, "shells");
            var spare = Field<ICollection>(view, "spareShells");
            var actors = Field<IDictionary>(view, "actors");
            // The first catalog map yields six barriers.
            Assert.Equal(6, barriers.Count);
            // The two short stone walls are built meshes: every side of each stone faces out of it, as the tops face up.
            var built = barriers.SelectMany(b => b.GetComponentsInChildren<MeshFilter>(true)).Select(f => f.sharedMesh).Where(m => m.name == "Capstones").ToList();
            Assert.Equal(2, built.Count);
            foreach (var mesh in built)
            {
                var points = mesh.vertices;
                var corners = mesh.triangles.Select(i => points[i]).ToList();
                // triangles lists the sides submesh first, 8 quads (48 corners) a stone, then the tops, 6 triangles (18 corners) a stone.
                for (int stone = 0; stone < corners.Count / 66; stone++)
                {
                    var sides = corners.GetRange(stone * 48, 48);
                    // The stone's centre in x and z is the mean of its side corners.
                    float cx = sides.Average(p => p.x), cz = sides.Average(p => p.z);
                    for (int t = 0; t < 48; t += 3)
                    {
                        Vector3 a = sides[t], b = sides[t + 1], c = sides[t + 2];
                        // The front face's normal, (b - a) x (c - a), in x and z.
                        float nx = (b.y - a.y) * (c.z - a.z) - (b.z - a.z) * (c.y - a.y);
                        float nz = (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
                        // A positive dot product of the face normal with the offset from the
                        // stone's centre to the triangle's centroid means the face points away
                        // from the stone.
                        Assert.True(nx * ((a.x + b.x + c.x) / 3 - cx) + nz * ((a.z + b.z + c.z) / 3 - cz) > 0);
                    }
                }
            }

            view.ApplyFrame(Frame(Tank("a", "fork") + "," + Tank("b", "rear"), "0,2,3,4,5", "{\"id\":1,\"kind\":\"mine\",\"r\":14}", "{\"id\":7,\"x\":10,\"y\":10,\"vx\":1,\"r\":4}", 35));
            // Index 1 is missing from the blocks list "0,2,3,4,5", and only barrier 1 is expected
            // inactive.
            Assert.Equal(new[] { true, false, true, true, true, true }, barriers.Select(b => b.activeSelf));
            Assert.Equal(2, Field<List<GameObject>>(view, "crates").Count);
            var mine = zones[1];
            Assert.Equal("Zone mine", mine.name);
            var shell = shells[7];
            Assert.True(Field<LineRenderer>(view, "boundary").enabled);
            // The "fork" card is expected to show the side part and not the back, and "rear" to
            // show the back.
            Assert.True(Field<Transform>(actors["a"], "side").gameObject.activeSelf);
            Assert.False(Field<Transform>(actors["a"], "back").gameObject.activeSelf);
            Assert.True(Field<Transform>(actors["b"], "back").gameObject.activeSelf);
            var gone = Field<Transform>(actors["b"], "root");

            view.ApplyFrame(Frame(Tank("a", "fork"), "0,1,2,3,4,5", "{\"id\":1,\"kind\":\"slick\",\"r\":60}", "", 34));
            Engine.EndFrame();
            Assert.True(barriers.All(b => b.activeSelf));
            Assert.Equal("Zone slick", zones[1].name);
            // The zone with id 1 changed kind. The old object must be destroyed and a new one
            // built, not renamed.
            Assert.False(mine);
            Assert.Empty(shells);
            // The shell that left the frame is parked, deactivated, in spareShells rather than
            // destroyed.
            Assert.Single(spare);
            Assert.False(Field<Transform>(shell, "root").gameObject.activeSelf);
            Assert.False(actors.Contains("b"));
            Assert.False(gone);
            // With clock 34 the ring boundary is expected hidden, while with 35 it was shown.
            Assert.False(Field<LineRenderer>(view, "boundary").enabled);

            var slick = zones[1];
            view.ApplyFrame(Frame(Tank("a", "fork"), "0,1,2,3,4,5", "", "{\"id\":8,\"x\":10,\"y\":10,\"vx\":1,\"r\":4}", 40));
            Engine.EndFrame();
            Assert.Empty(zones);
            Assert.False(slick);
            // The new shell with id 8 must reuse the parked object, which empties the spares.
            Assert.Same(shell, shells[8]);
            Assert.Empty(spare);
        }
    }
}
