// The start, doing the Unity player's part: the scene's one GameObject holding BattleView, then the frame loop.
using ToDoBattle;
using UnityEngine;

new GameObject("Battle").AddComponent<BattleView>();
return Engine.Run(typeof(BattleView).Assembly, new Devices().Frame);
