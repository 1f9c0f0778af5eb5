/*
 * Synthesizes ten short sound effects when constructed and plays them through 14 non-spatial
 * AudioSources added to the given object, adding an AudioListener only if none exists. Make
 * renders each effect as a swept tone blended with smoothed noise into a mono 24 kHz clip. Play
 * selects voices in turn, so a fifteenth overlapping sound cuts off the oldest.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ToDoBattle {
	internal sealed class DesktopAudio {
		readonly Dictionary<string, AudioClip> bank = new();
		readonly AudioSource[] voices = new AudioSource[14];
		int next;
		public bool Muted;

		public DesktopAudio(GameObject root) {
			if (!Object.FindAnyObjectByType<AudioListener>()) root.AddComponent<AudioListener>();
			for (int i = 0; i < voices.Length; i++) {
				var value = root.AddComponent<AudioSource>();
				value.playOnAwake = false;
				value.spatialBlend = 0;
				voices[i] = value;
			}
			Make("fire", .17f, 165, 47, .7f, .19f);
			Make("pop", .48f, 106, 32, .92f, .4f);
			Make("hit", .13f, 213, 74, .86f, .21f);
			Make("bank", .22f, 1230, 460, .07f, .13f);
			Make("dash", .25f, 80, 265, .6f, .1f);
			Make("pulse", .47f, 435, 94, .18f, .18f);
			Make("pick", .25f, 510, 896, .02f, .14f);
			Make("round", .44f, 326, 652, .03f, .2f);
			Make("break", .24f, 245, 80, .92f, .15f);
			Make("spark", .1f, 680, 320, .43f, .055f);
		}

		/// <summary>
		/// The pitch glides from start toward end and covers about 98% of the sweep by the clip's
		/// end. The fixed seed gives every clip the same noise on every run. A 3 ms fade-in avoids
		/// a click, and the (1 - f) factor brings the last sample to silence. "fire" lasts 0.17 s,
		/// which is 4080 samples.
		/// </summary>
		void Make(string id, float seconds, float start, float end, float noise, float gain) {
			var samples = new float[(int)(24000 * seconds)];
			var random = new System.Random(101);
			float phase = 0, grit = 0;
			for (int i = 0; i < samples.Length; i++) {
				float t = (float)i / 24000, f = (float)i / samples.Length;
				float frequency = Mathf.Lerp(start, end, 1 - Mathf.Exp(-4 * f));
				phase += frequency * 2 * Mathf.PI / 24000;
				grit = Mathf.Lerp(grit, (float)random.NextDouble() * 2 - 1, .37f - .19f * f);
				float cannon = Mathf.Sin(phase) + .21f * Mathf.Sin(phase * 2.013f) + .1f * Mathf.Sin(phase * 3.98f);
				float hull = Mathf.Exp(-f * 30) * Mathf.Sin(phase * 3.14f);
				samples[i] = gain * Mathf.Min(1, t / .003f) * Mathf.Exp(-f * 5) *
					(Mathf.Lerp(cannon, grit * 2.5f, noise) + .4f * hull) * (1 - f);
			}
			var clip = AudioClip.Create(id, samples.Length, 1, 24000, false);
			clip.SetData(samples, 0);
			bank.Add(id, clip);
		}

		// One persistent pool means frequent projectile and treads cues cannot
		// allocate AudioSources or AudioClips on the player's render frame.
		internal void Play(string id, float pan = 0) {
			if (Muted) return;
			// burst and mine fall back to pop; heal, warp and vortex fall back to pulse; any other
			// unknown id plays nothing.
			if (!bank.TryGetValue(id, out var clip) && (id == "burst" || id == "mine")) clip = bank["pop"];
			else if (clip == null && (id == "heal" || id == "warp" || id == "vortex")) clip = bank["pulse"];
			else if (clip == null) return;
			var voice = voices[next++ % voices.Length];
			// Pan is limited to ±0.7, and pitch varies slightly so repeated cues sound less alike.
			voice.panStereo = Mathf.Clamp(pan, -.7f, .7f);
			voice.pitch = Random.Range(.94f, 1.055f);
			voice.clip = clip;
			voice.Play();
		}
	}
}
