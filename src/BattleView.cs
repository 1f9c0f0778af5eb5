/*
 * Renders one battle round in Unity from JSON sent by the simulation. LoadMap builds a stage for a
 * Layout: the ground plate, walls, fields and a hidden boundary ribbon. It also clears everything
 * kept from the previous map. ApplyFrame then applies each absolute snapshot, updating tank
 * actors, barrier visibility, crates, pooled shot visuals, zones, cues and the shrinking boundary.
 * Update eases each live actor toward its latest goal every frame and adds the hull bob, recoil,
 * turret turn, hit flash and tread dust. ApplyFrame and Update do nothing until a map has been
 * loaded, and Awake must run before LoadMap because LoadMap uses the camera, floor mesh and art
 * helpers that Awake creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Scripting;

namespace ToDoBattle {
// A 3D camera renders one round from absolute snapshots; it never changes the simulation.
[Preserve]
public sealed class BattleView : MonoBehaviour {
	public Camera ArenaCamera { get; private set; }

	/// <summary>
	/// One shared material per hex color (no '#'), created on first use and destroyed in OnDestroy.
	/// </summary>
	readonly Dictionary<string, Material> colors = new();
	readonly Dictionary<string, Actor> actors = new();
	/// <summary>
	/// Live shot visuals keyed by simulation body id; spareShells holds deactivated ones waiting to
	/// be reused.
	/// </summary>
	readonly Dictionary<int, Shell> shells = new();
	readonly Dictionary<int, Transform> zones = new();
	readonly Stack<Shell> spareShells = new();
	/// <summary>
	/// Scratch sets reused by both Projectiles and Zones, which clear them on entry, so neither may
	/// call the other.
	/// </summary>
	readonly HashSet<int> visibleIds = new();
	readonly List<int> vanished = new();
	/// <summary>
	/// Indexed in layout.walls order; frame.blocks lists the indices that stay visible.
	/// </summary>
	readonly List<GameObject> barriers = new();
	/// <summary>
	/// Indexed by the prop index from the frame and grown on demand.
	/// </summary>
	readonly List<GameObject> crates = new();
	Layout layout;
	GameObject stage, prefab;
	Material plateMat, shadowMat;
	Mesh floor;
	Transform ground;
	/// <summary>
	/// Aspect ratio the camera was last framed for; 0 forces SetSize to reframe.
	/// </summary>
	float framedAspect;
	ArenaArt art;
	ArenaArtEffects fx;
	LineRenderer boundary;
	MaterialPropertyBlock flash, zoneAppearance;

	/// <summary>
	/// Maps simulation (x, y) onto the ground plane with y flipped to -z, and height onto world y;
	/// P(10, 20, 9) is (10, 9, -20).
	/// </summary>
	static Vector3 P(float x, float y, float height = 0) => new(x, height, -y);

	static Color ColorOf(string hex) {
		ColorUtility.TryParseHtmlString("#" + hex, out var color);
		return color;
	}

	/// <summary>
	/// Builds an ArenaPaint material the first time a hex is requested and reuses it afterwards.
	/// </summary>
	Material Mat(string hex) {
		if (!colors.TryGetValue(hex, out var material)) {
			colors[hex] = material = new(Resources.Load<Shader>("ArenaPaint")) { color = ColorOf(hex) };
		}
		return material;
	}

	/// <summary>
	/// Creates a colored primitive in the parent's local space with the given scale.
	/// </summary>
	GameObject Part(Transform parent, string name, PrimitiveType shape, Vector3 scale, string color) {
		var part = GameObject.CreatePrimitive(shape);
		part.name = name;
		part.transform.SetParent(parent, false);
		part.transform.localScale = scale;
		// Visual parts carry no colliders; collisions belong to the simulation.
		if (part.GetComponent<Collider>() is { } collider) Destroy(collider);
		part.GetComponent<Renderer>().sharedMaterial = Mat(color);
		return part;
	}

	static GameObject Empty(Transform parent, string name) {
		var value = new GameObject(name);
		value.transform.SetParent(parent, false);
		return value;
	}

	/// <summary>
	/// Creates an orthographic camera pitched 54 degrees downward, and a unit quad floor centered
	/// on the origin that SetSize later scales to the view.
	/// </summary>
	void Awake() {
		flash = new();
		zoneAppearance = new();
		Application.targetFrameRate = 60;
		QualitySettings.vSyncCount = 0;
		QualitySettings.antiAliasing = 2;
		ArenaCamera = Empty(transform, "Камера арены").AddComponent<Camera>();
		ArenaCamera.tag = "MainCamera";
		ArenaCamera.orthographic = true;
		ArenaCamera.clearFlags = CameraClearFlags.SolidColor;
		ArenaCamera.backgroundColor = ColorOf("a5bd88");
		ArenaCamera.nearClipPlane = 0.1f;
		ArenaCamera.farClipPlane = 3500;
		ArenaCamera.transform.rotation = Quaternion.Euler(54, 0, 0);
		prefab = Resources.Load<GameObject>("Scout");
		shadowMat = new(Resources.Load<Shader>("ContactShadow"));
		plateMat = new(Resources.Load<Shader>("ArenaPlate"));
		floor = new() { name = "Arena footprint" };
		// Corners run from (-.5, -.5) counterclockwise in simulation space, and the two triangles
		// 0-1-2 and 0-2-3 cover the quad.
		floor.vertices = new[] { P(-.5f, -.5f), P(.5f, -.5f), P(.5f, .5f), P(-.5f, .5f) };
		floor.uv = new[] { Vector2.up, Vector2.one, Vector2.right, Vector2.zero };
		floor.triangles = new[] { 0, 1, 2, 0, 2, 3 };
		floor.RecalculateNormals();
		art = new(floor, shadowMat, ArenaCamera.transform.rotation);
		fx = new(transform, art);
	}

	// The player selects one of the authored maps once at the start of a round; JSON gives
	// Unity exactly the same shared layout that the simulator uses for collisions and spawns.
	[Preserve]
	public void LoadMap(string json) {
		var next = JsonUtility.FromJson<Layout>(json);
		// Bad JSON, or the map that is already loaded, returns without rebuilding anything.
		if (next == null || layout?.id == next.id) return;
		if (stage) Destroy(stage);
		// Tank roots hang under this object rather than the stage, so they are destroyed one by
		// one; shells, crates, barriers and zones go with the stage.
		foreach (var actor in actors.Values) Destroy(actor.root.gameObject);
		actors.Clear();
		shells.Clear();
		spareShells.Clear();
		barriers.Clear();
		crates.Clear();
		zones.Clear();
		fx.Clear();
		art.ResetStage();
		layout = next;
		stage = Empty(transform, layout.id);
		plateMat.mainTexture = Resources.Load<Texture2D>(layout.id);
		ground = ArenaArt.MeshPart(stage.transform, "Арена", floor, plateMat).transform;
		ground.position = P(layout.w / 2f, layout.h / 2f);
		plateMat.SetVector("_WorldSpan", new(layout.w, layout.h, 0, 0));
		// Shader biome index: depot is 1, works is 2, any other map is 0.
		plateMat.SetFloat("_Biome", layout.id == "depot" ? 1 : layout.id == "works" ? 2 : 0);
		// Reset so the SetSize call below frames the new map even if the aspect ratio has not
		// changed.
		framedAspect = 0;
		ArenaCamera.backgroundColor = ColorOf(
			layout.id == "depot" ? "a8c4c0" :
			layout.id == "works" ? "9d8064" :
			"adbf83");
		// Backing the camera 1500 units along its forward axis from the map center keeps that
		// center in the middle of the view and within the 3500 far plane.
		ArenaCamera.transform.position = P(layout.w / 2f, layout.h / 2f) - ArenaCamera.transform.forward * 1500;
		SetSize();
		// Walls and hazards use the authored top-left rectangle coordinates. This is the render
		// translation for the exact box used by the deterministic simulator's collision code.
		foreach (var wall in layout.walls) {
			var block = Empty(stage.transform, wall.kind);
			// Converts the top-left rectangle to its center; a wall at x 100 with w 40 is centered
			// at x 120.
			block.transform.position = P(wall.x + wall.w / 2f, wall.y + wall.h / 2f);
			// barriers.Count is the index this wall will have in barriers, the same index that
			// frame.blocks uses.
			art.Wall(block.transform, wall, layout.id, barriers.Count);
			barriers.Add(block);
		}
		foreach (var field in layout.fields) art.Field(stage.transform, field);
		// An 80-point closed ribbon that stays hidden until ApplyFrame enables it during the late
		// fight.
		boundary = Empty(stage.transform, "Сужение арены").AddComponent<LineRenderer>();
		boundary.loop = true;
		boundary.useWorldSpace = true;
		boundary.positionCount = 80;
		boundary.widthMultiplier = 3.1f;
		boundary.sharedMaterial = art.MaterialFor("Ribbon", "ArenaStreak");
		boundary.startColor = boundary.endColor = ColorOf("ed9655");
		boundary.enabled = false;
	}

	/// <summary>
	/// diagonal is the full orthographic view height, taken as the larger of the heights needed to
	/// fit the map's depth and its width. For a 1000-wide map at aspect 1.778, the width term is
	/// 1000 / (1.778 × .88) ≈ 639.
	/// </summary>
	void SetSize() {
		var aspect = Mathf.Max(.1f, ArenaCamera.aspect);
		if (Mathf.Abs(aspect - framedAspect) < .0001f) return;
		framedAspect = aspect;
		// The camera looks down at 54 degrees, so ground depth shrinks by sin 54° on screen.
		// The margin keeps the whole map framed with a ring around it.
		var diagonal = Mathf.Max((layout.h * ArenaArt.ProjectDepth) / .76f, layout.w / (aspect * .88f));
		var groundWidth = diagonal * aspect;
		var groundDepth = diagonal / ArenaArt.ProjectDepth;
		ArenaCamera.orthographicSize = diagonal * .5f;
		// The 1.002 factor makes the plate slightly larger than the view, and _LayoutRatio tells
		// the shader how many map lengths the plate spans on each axis.
		ground.localScale = new(groundWidth * 1.002f, 1, groundDepth * 1.002f);
		plateMat.SetVector("_LayoutRatio", new(groundWidth * 1.002f / layout.w, groundDepth * 1.002f / layout.h, 0, 0));
	}

	/// <summary>
	/// Picks a color from the material's name by substring, and the first match in this order wins;
	/// the tank's own paint and trim may come with or without '#'.
	/// </summary>
	string Paint(TankState p, string name) {
		if (name.Contains("Enamel")) return string.IsNullOrEmpty(p.paint) ? "cda44f" : p.paint.TrimStart('#');
		if (name.Contains("Trim")) return string.IsNullOrEmpty(p.trim) ? "ffe6a4" : p.trim.TrimStart('#');
		if (name.Contains("Stripe") || name.Contains("Lamp")) return "f4c769";
		if (name.Contains("Rubber")) return "303b3e";
		if (name.Contains("Shadow")) return "46535a";
		if (name.Contains("Glass")) return "6dafb7";
		if (name.Contains("Pin")) return "b4b6a4";
		return "69756f";
	}

	/// <summary>
	/// Builds a tank, registers it in actors and places it at its position, so callers must not add
	/// it again.
	/// </summary>
	Actor NewTank(TankState p) {
		var root = Empty(transform, p.id).transform;
		var body = Empty(root, "Поворот корпуса").transform;
		var model = Instantiate(prefab, body, false);
		var rig = model.GetComponent<RigDefinition>();
		// Each material on the rig names its paint role; resolve it from the tank's colors.
		foreach (var renderer in model.GetComponentsInChildren<Renderer>())
			renderer.sharedMaterials = renderer.sharedMaterials.Select(m => Mat(Paint(p, m.name))).ToArray();
		var bounds = new Bounds(model.transform.position, Vector3.zero);
		foreach (var renderer in model.GetComponentsInChildren<Renderer>()) bounds.Encapsulate(renderer.bounds);
		// Scales the model so its widest horizontal extent is 49 units; a model 98 units wide is
		// halved.
		model.transform.localScale *= 49 / Mathf.Max(bounds.size.x, bounds.size.z);
		var forward = rig.muzzle.position - rig.turret.position;
		// Heading of the model's barrel, measured from +z toward +x, so that simulation angles can
		// be offset to the model's own facing.
		var modelYaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
		var value = new Actor {
			root = root,
			body = body,
			turret = rig.turret,
			slide = rig.slide,
			muzzle = rig.muzzle,
			rig = rig,
			modelYaw = modelYaw,
			turretRest = rig.turret.rotation,
			skin = p.skin,
			alive = p.hp > 0,
			hp = p.hp,
		};
		// Side and rear mounts are copies of the barrel, shown only while the matching card is held.
		if (rig.slide.GetComponentsInChildren<MeshRenderer>().FirstOrDefault() is { } mount) {
			value.side = Instantiate(mount.gameObject, rig.slide, false).transform;
			// Offsets the copy 3.4 units to the tank's right, converted into the slide's local
			// space.
			value.side.localPosition += rig.slide.InverseTransformVector(root.right * 3.4f);
			value.side.gameObject.SetActive(false);
			// The rear mount clones the whole slide and turns it 180 degrees around the turret
			// pivot.
			value.back = Instantiate(rig.slide.gameObject, rig.turret, false).transform;
			value.back.RotateAround(rig.turret.position, Vector3.up, 180);
			value.back.gameObject.SetActive(false);
		}
		// A ribbed gun gets two rings around its barrel that recoil with it.
		if (p.gun == "ribbed") {
			var axis = forward.normalized;
			for (var i = 0; i < 2; i++) {
				var band = Part(root, "Кольцо ствола", PrimitiveType.Cylinder,
										new(3.2f, .65f, 3.2f), Paint(p, "Trim")).transform;
				band.position = rig.muzzle.position - axis * (3 + i * 2);
				band.up = axis;
				band.SetParent(rig.slide, true);
			}
		}
		// Includes inactive renderers, so the hidden side and rear mounts also receive the hit
		// flash.
		value.renderers = model.GetComponentsInChildren<Renderer>(true);
		value.shadow = Empty(root, "Тень танка");
		art.Contact(value.shadow.transform, 32, 42, 12);
		value.shield = art.Zone(root, "guard");
		value.shield.transform.localPosition = Vector3.up * .83f;
		value.shield.transform.localScale = new(49, 1, 49);
		value.shield.SetActive(false);
		actors.Add(p.id, value);
		root.position = P(p.x, p.y);
		return value;
	}

	void Actors(TankState[] states) {
		foreach (var p in states) {
			// A changed skin cannot be repainted in place, so the tank is destroyed and rebuilt.
			if (actors.TryGetValue(p.id, out var a) && a.skin != p.skin) {
				Destroy(a.root.gameObject);
				actors.Remove(p.id);
				a = null;
			}
			a ??= NewTank(p);
			var alive = p.hp > 0;
			// A tank that comes back to life gets a short pulse.
			if (alive && !a.alive) fx.Pressure(P(p.x, p.y), 48, ColorOf("a6e4ae"), .38f);
			a.alive = alive;
			a.root.gameObject.SetActive(alive);
			a.goal = P(p.x, p.y);
			// Jumps of more than 55 units, such as a respawn, snap into place instead of gliding.
			if (Vector3.Distance(a.root.position, a.goal) > 55) a.root.position = a.goal;
			// Converts the simulation angle to a Unity yaw; with angle 0 and modelYaw 0 the yaw is
			// 90, which faces +x.
			a.bodyYaw = 90 + p.a * Mathf.Rad2Deg - a.modelYaw;
			a.gunYaw = 90 + p.t * Mathf.Rad2Deg - a.modelYaw;
			a.speed = Mathf.Sqrt(p.vx * p.vx + p.vy * p.vy);
			a.dash = p.dash;
			a.shield.SetActive(p.guard > 0);
			// Only a loss of more than 0.2 hp starts the 0.14 s flash.
			if (p.hp < a.hp - .2f) a.hit = .14f;
			a.hp = p.hp;
			if (a.side) a.side.gameObject.SetActive(p.cards != null && Array.IndexOf(p.cards, "fork") >= 0);
			if (a.back) a.back.gameObject.SetActive(p.cards != null && Array.IndexOf(p.cards, "rear") >= 0);
		}
		// Remove tanks that are no longer in the round.
		if (actors.Count != states.Length) {
			foreach (var id in actors.Keys.Where(id => !states.Any(s => s.id == id)).ToArray()) {
				Destroy(actors[id].root.gameObject);
				actors.Remove(id);
			}
		}
	}

	/// <summary>
	/// Pops a spare shell or builds a new one. The trail is cleared so that a reused shell does not
	/// draw a streak from its last position.
	/// </summary>
	Shell TakeShell(Vector3 pos) {
		Shell value;
		if (spareShells.Count > 0) value = spareShells.Pop();
		else {
			var root = Empty(stage.transform, "Снаряд").transform;
			var core = Part(root, "Ядро", PrimitiveType.Sphere, Vector3.one, "ffdda2").transform;
			var trail = root.gameObject.AddComponent<TrailRenderer>();
			trail.sharedMaterial = art.MaterialFor("Ribbon", "ArenaStreak");
			trail.time = .105f;
			trail.minVertexDistance = 1.1f;
			trail.numCapVertices = trail.numCornerVertices = 2;
			trail.endWidth = .35f;
			value = new() { root = root, core = core, trail = trail, renderer = core.GetComponent<Renderer>() };
		}
		value.root.position = pos;
		value.root.gameObject.SetActive(true);
		value.trail.Clear();
		value.trail.emitting = true;
		return value;
	}

	/// <summary>
	/// A hot shot overrides its effect color.
	/// </summary>
	static string ShotPaint(Body b) => b.hot ? "ff814b" : b.fx switch { "return" => "d199fb", "wave" => "77def4",
											"pierce" => "e6a3ee", "split" => "ffd477", "boost" => "9beba9", _ => "ffce6d" };

	// Shots are drawn from a pool and reused, so normal play creates no new objects.
	void Projectiles(Body[] bodies) {
		visibleIds.Clear();
		foreach (var b in bodies) {
			visibleIds.Add(b.id);
			var position = P(b.x, b.y, 10);
			if (!shells.TryGetValue(b.id, out var shell)) {
				shell = TakeShell(position);
				shells.Add(b.id, shell);
			}
			shell.root.position = position;
			var direction = new Vector3(b.vx, 0, -b.vy);
			if (direction.sqrMagnitude > 1e-3f) shell.core.rotation = Quaternion.LookRotation(direction);
			// Stretches the core along its velocity; radius 4 gives 6.8 × 6.8 × 12.2.
			shell.core.localScale = new(b.r * 1.7f, b.r * 1.7f, b.r * 3.05f);
			shell.trail.startWidth = b.r * 1.82f;
			var paint = ShotPaint(b);
			// The material and trail colors change only when the paint differs from the cached
			// one.
			if (shell.paint != paint) {
				shell.paint = paint;
				shell.renderer.sharedMaterial = Mat(paint);
				var color = ColorOf(paint);
				shell.trail.startColor = color;
				color.a = 0;
				shell.trail.endColor = color;
			}
		}
		vanished.Clear();
		// Ids are collected first because removing entries while enumerating the dictionary would
		// throw.
		foreach (var id in shells.Keys) if (!visibleIds.Contains(id)) vanished.Add(id);
		foreach (var id in vanished) {
			var shell = shells[id];
			shell.trail.emitting = false;
			shell.trail.Clear();
			shell.root.gameObject.SetActive(false);
			spareShells.Push(shell);
			shells.Remove(id);
		}
	}

	void Zones(ZoneState[] states) {
		visibleIds.Clear();
		if (states != null) {
			foreach (var state in states) {
				visibleIds.Add(state.id);
				// A new zone object is made when the id is new or the stored object's name no
				// longer matches "Zone " plus the kind.
				if (!zones.TryGetValue(state.id, out var zone) || zone.name != "Zone " + state.kind) {
					if (zone) Destroy(zone.gameObject);
					zone = art.Zone(stage.transform, state.kind).transform;
					zones[state.id] = zone;
				}
				zone.position = P(state.x, state.y, .75f);
				// Diameter is at least 4 units, whatever the radius.
				var size = Mathf.Max(4, state.r * 2f);
				zone.localScale = new(size, 1, size);
				if (state.kind == "mine") {
					// A mine shows as armed once its arm timer reaches zero or below.
					zoneAppearance.SetFloat("_Armed", state.arm <= 0 ? 1 : 0);
					zone.GetComponent<Renderer>().SetPropertyBlock(zoneAppearance);
				}
			}
		}
		vanished.Clear();
		// With no zone states, every existing zone is removed.
		foreach (var id in zones.Keys) if (!visibleIds.Contains(id)) vanished.Add(id);
		foreach (var id in vanished) {
			Destroy(zones[id].gameObject);
			zones.Remove(id);
		}
	}

	// Each frame arrives as a compact absolute snapshot in JSON.
	[Preserve]
	public void ApplyFrame(string json) {
		if (layout == null) return;
		var frame = JsonUtility.FromJson<Frame>(json);
		if (frame?.players == null) return;
		Actors(frame.players);
		// Each wall stays visible only while its index is listed in frame.blocks.
		for (var i = 0; i < barriers.Count; i++) barriers[i].SetActive(Array.IndexOf(frame.blocks, i) >= 0);
		foreach (var b in frame.props) {
			while (crates.Count <= b.i) {
				var block = Empty(stage.transform, "Подвижный ящик");
				art.Crate(block.transform);
				crates.Add(block);
			}
			crates[b.i].transform.position = P(b.x, b.y);
		}
		Projectiles(frame.shots);
		Zones(frame.zones);
		if (frame.cues != null) foreach (var cue in frame.cues) {
			if (cue.type == "fire" && actors.TryGetValue(cue.p, out var fired)) {
				// Resetting the shot timer makes Update play the hull kick and barrel recoil from
				// the start.
				fired.shot = 0;
				fx.Fire(fired.muzzle.position, new(Mathf.Cos(cue.a), 0, -Mathf.Sin(cue.a)));
			} else fx.Cue(cue, P(cue.x, cue.y, 9));
		}
		boundary.enabled = frame.clock > 34 && frame.phase == "fight";
		if (boundary.enabled) {
			// Radius starts at half the map diagonal at clock 34, would reach zero at clock 73,
			// and never drops below 12. On a 1000 × 600 map, half the diagonal is about 583, and
			// at clock 53.5 the radius is about 292.
			var radius = Mathf.Max(12, Mathf.Sqrt(layout.w * layout.w + layout.h * layout.h) / 2f * (1 - (frame.clock - 34) / 39f));
			for (int i = 0; i < boundary.positionCount; i++) {
				var a = Mathf.PI * 2 * i / boundary.positionCount;
				boundary.SetPosition(i, P(layout.w / 2f + Mathf.Cos(a) * radius, layout.h / 2f + Mathf.Sin(a) * radius, 1));
			}
		}
	}

	void Update() {
		if (layout == null) return;
		SetSize();
		// Capping dt at 0.075 s stops a long frame from making animations overshoot.
		var dt = Mathf.Min(Time.deltaTime, .075f);
		// Frame-rate-independent easing; at 60 fps each frame covers about 41% of the remaining
		// gap.
		var follow = 1 - Mathf.Exp(-dt * 32);
		foreach (var a in actors.Values) {
			if (!a.alive) continue;
			a.root.position = Vector3.Lerp(a.root.position, a.goal, follow);
			a.roll += dt * a.speed;
			a.shot += dt;
			a.dust -= dt;
			// Hulls moving faster than 6 bob up and down by up to 0.38 units.
			var bump = a.speed > 6 ? Mathf.Sin(a.roll * .38f) * .38f : 0;
			var yaw = Quaternion.Euler(0, a.bodyYaw + a.modelYaw, 0);
			// Firing kicks the hull backward over 140 ms.
			var kick = Mathf.Clamp01(1 - a.shot / .14f);
			a.body.localPosition = Vector3.up * bump - yaw * Vector3.forward * kick * 1.25f;
			a.body.localRotation = Quaternion.Euler(0, Mathf.LerpAngle(a.body.localEulerAngles.y, a.bodyYaw, follow), 0);
			// The turret turns at most 850 degrees per second toward its target yaw.
			a.turret.rotation = Quaternion.RotateTowards(a.turret.rotation, Quaternion.AngleAxis(a.gunYaw, Vector3.up) * a.turretRest, 850 * dt);
			a.slide.localPosition = a.rig.Recoil(a.shot);
			a.shadow.transform.localRotation = yaw;
			if (a.hit > 0) {
				a.hit = Mathf.Max(0, a.hit - dt);
				// One shared property block fades _Flash from 1 to 0 as the hit timer runs out.
				flash.SetFloat("_Flash", a.hit / .14f);
				foreach (var renderer in a.renderers) renderer.SetPropertyBlock(flash);
			}
			if (a.speed > 25 && a.dust <= 0) {
				// Tread dust appears above speed 25, every 0.048 s while dashing and every 0.12 s
				// otherwise.
				a.dust = a.dash > 0 ? .048f : .12f;
				fx.Treads(a.root.position, yaw, a.dash > 0, layout.id == "depot");
			}
		}
	}

	sealed class Actor {
		public string skin;
		public Transform root, body, turret, slide, muzzle, back, side;
		public RigDefinition rig;
		public GameObject shield, shadow;
		public Renderer[] renderers;
		public Vector3 goal;
		public Quaternion turretRest;
		/// <summary>
		/// shot starts at 1 so a new tank shows no recoil.
		/// </summary>
		public float bodyYaw, gunYaw, modelYaw, roll, speed, dash, dust, hit, hp, shot = 1;
		public bool alive;
	}

	sealed class Shell {
		public Transform root, core;
		public TrailRenderer trail;
		public Renderer renderer;
		public string paint;
	}

	void OnDestroy() {
		art?.Dispose();
		foreach (var color in colors.Values) Destroy(color);
		if (floor) Destroy(floor);
		if (plateMat) Destroy(plateMat);
		if (shadowMat) Destroy(shadowMat);
	}
}
}
