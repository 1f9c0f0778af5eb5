/*
 * Runs the standalone game shell. It starts itself after a scene load, builds a UI Toolkit
 * interface and plays a match either offline, through a link to a local runtime folder, or online,
 * after checking a stored token or pairing the device. Each frame, Update drains queued JSON
 * messages from the link into Receive. Receive routes state frames to Apply, which redraws the
 * lobby or feeds BattleView, the sounds and the HUD. Draw rebuilds the whole UI tree from `screen`
 * and `modal`, while UpdateHud only rewrites texts and positions in place. `sessionEpoch` rises on
 * every Begin and Shutdown, so coroutines from an earlier session stop once they resume.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;

namespace ToDoBattle
{
    /// <summary>
    /// Native Unity shell for the standalone Windows build.
    /// </summary>
    public sealed partial class DesktopClient : MonoBehaviour
    {
        private const string Origin = "https://battle.example";
        private DesktopCatalog catalog;
        private Dictionary<string, DesktopSkin> skins;
        private Dictionary<string, DesktopMap> maps;
        private Dictionary<string, DesktopCard> cards;
        private DesktopLink link;
        private DesktopAudio sounds;
        private BattleView battle;
        private Camera arenaCamera;

        private DesktopState state;
        private DesktopPlayer self;
        private DesktopCommand pending;
        /// <summary>
        /// Card ids offered in the current draft; each state message replaces it, using the shared
        /// empty array when none are sent.
        /// </summary>
        private string[] offer;
        private string playerId;
        private string roomId;
        private string token;
        private string deviceCode = "";
        private string status = "";
        private string screen;
        private string modal;
        private string loadedMap;
        private string rejoinId;
        private string roomInput = "";
        private string nickname;
        private int botCount;
        private int mapIndex;
        private int skinIndex;
        /// <summary>
        /// Incremented by Begin and Shutdown; coroutines capture it and quit once it no longer
        /// matches, which is how a cancelled login or a left session stops its pending web
        /// requests.
        /// </summary>
        private int sessionEpoch;
        /// <summary>
        /// Reconnect attempts in the current session; reset only by Begin and capped at four in
        /// Update.
        /// </summary>
        private int reconnectCount;
        private bool online;
        /// <summary>
        /// True while a session start or reconnect is in flight; Begin ignores new requests while
        /// it is set, and it clears on "joined", "error" or Shutdown.
        /// </summary>
        private bool working;
        private bool onlinePage;
        private bool hostOwner;
        private bool smoke;
        private bool smokePicked;
        private bool smokeCaptured;
        private bool smokeMoved;
        private bool smokeShot;
        /// <summary>
        /// Set by FinishSmoke so Update does nothing more while the application quits.
        /// </summary>
        private bool ending;
        /// <summary>
        /// A press is OR-ed in and the flag is cleared after each send, so a press always forces an
        /// input command in the frame it happens.
        /// </summary>
        private bool dashLatch, pulseLatch;
        private float statusUntil, nextSend, retryAt, deadline, roundStart;
        private float smokeStart;
        private string captureFile;
        private string pickedCard, smokeMap = "dock";
        /// <summary>
        /// Shared zero-length array so `offer` is never null after the first state message.
        /// </summary>
        private readonly string[] emptyCards = Array.Empty<string>();
        private Vector2 smokeSpawn;
        private bool smokeCapturePending;
        private bool smokeDraftPending;
        /// <summary>
        /// Last movement axes sent, compared in PlayInput to skip sending unchanged input inside
        /// the 40 ms throttle.
        /// </summary>
        private Vector2 sentMovement;
        /// <summary>
        /// Signatures of the last drawn lobby and battle layouts; Apply redraws only when a new
        /// frame produces a different signature.
        /// </summary>
        private string lobbyKey = "", battleKey = "";
        /// <summary>
        /// Maps player ids to their on-screen markers; Draw empties it and BattleHud refills it.
        /// </summary>
        private readonly Dictionary<string, VisualElement> markers = new();
        private VisualElement root, overlay, hpFill, dashFill, pulseGroup, pulseFill, markerLayer, scoreRow;
        private Label toast, roundLabel, clockLabel, hpText, dashText, pulseText, phaseText, subText, aliveText;
        private Texture2D cover, shade;
        private Font interfaceFont;

        /// <summary>
        /// Creates the client only when the loaded scene contains a BattleView and no client exists
        /// yet, so a second scene load adds no duplicate.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (!FindAnyObjectByType<BattleView>() || FindAnyObjectByType<DesktopClient>()) return;
            new GameObject("Windows client").AddComponent<DesktopClient>();
        }

        /// <summary>
        /// The catalog must be parsed before the lookup tables and the saved settings are read, and
        /// SetupUI must run before Home because Draw does nothing while `root` is null.
        /// </summary>
        private void Start()
        {
            battle = FindAnyObjectByType<BattleView>();
            arenaCamera = battle.ArenaCamera;
            catalog = JsonUtility.FromJson<DesktopCatalog>(Resources.Load<TextAsset>("DesktopCatalog").text);
            // ToDictionary throws if two catalog entries share an id.
            skins = catalog.skins.ToDictionary(s => s.id);
            maps = catalog.maps.ToDictionary(m => m.id);
            cards = catalog.cards.ToDictionary(c => c.id);
            nickname = PlayerPrefs.GetString("pilot", "Танкист");
            skinIndex = Mathf.Clamp(PlayerPrefs.GetInt("skin"), 0, catalog.skins.Length - 1);
            // The upper bound is the map count, not count minus one, because index 0 means
            // automatic choice and index n means maps[n-1]; with three maps a saved 5 becomes 3,
            // the last map.
            mapIndex = Mathf.Clamp(PlayerPrefs.GetInt("arena"), 0, catalog.maps.Length);
            // Saved bot count defaults to 3 and is clamped to 1..8 for offline play.
            botCount = Mathf.Clamp(PlayerPrefs.GetInt("bots", 3), 1, 8);
            var arguments = Environment.GetCommandLineArgs();
            smoke = Array.IndexOf(arguments, "-battleSmoke") >= 0;
            int captureAt = Array.IndexOf(arguments, "-battleCapture");
            // A capture path is taken only when an argument follows the flag; without one, every
            // capture reports success without writing a file.
            if (captureAt >= 0 && captureAt + 1 < arguments.Length)
                captureFile = Path.GetFullPath(arguments[captureAt + 1]);
            // Smoke runs are always muted; otherwise the saved mute flag applies.
            sounds = new DesktopAudio(gameObject) { Muted = smoke || PlayerPrefs.GetInt("muted") == 1 };
            SetupUI();
            Home();
            // Keeps updates and networking running while the window is unfocused.
            Application.runInBackground = true;
            if (smoke)
            {
                int mapAt = Array.IndexOf(arguments, "-battleSmokeMap");
                if (mapAt >= 0 && mapAt + 1 < arguments.Length && maps.ContainsKey(arguments[mapAt + 1]))
                    smokeMap = arguments[mapAt + 1];
                // The smoke run has 145 real seconds; Update fails it once that passes.
                deadline = Time.realtimeSinceStartup + 145;
                // Capture the native launch surface before the smoke run begins.
                StartCoroutine(Capture(SiblingImage("home"), ok =>
                {
                    // On success the match starts 0.2 s later, through the `smokeStart` check in
                    // Update.
                    if (!ok) FinishSmoke(false, "hangar capture");
                    else smokeStart = Time.realtimeSinceStartup + .2f;
                }));
            }
        }

        /// <summary>
        /// Index 0 stands for automatic choice; any other index is shifted down by one into the
        /// catalog.
        /// </summary>
        private string MapId => mapIndex == 0 ? "auto" : catalog.maps[mapIndex - 1].id;
        private string MapName => mapIndex == 0 ? "Автовыбор" : catalog.maps[mapIndex - 1].name;

        /// <summary>
        /// Builds the room-creation command from the current pilot, skin, map and bot settings;
        /// offline and smoke starts pass quick = true, the online create button passes false.
        /// </summary>
        private DesktopCommand Create(bool quick) => new()
        {
            kind = "create", name = nickname, skin = catalog.skins[skinIndex].id,
            map = MapId, bots = botCount, quick = quick
        };

        /// <summary>
        /// Starts a session unless one is already starting. The queued command is sent once the
        /// link answers "welcome". Offline, the link opens on a "Runtime" folder beside the data
        /// folder. Online, ResumeAccount first obtains a token. Errors thrown while creating the
        /// link return to the home screen, or fail a smoke run.
        /// </summary>
        private void Begin(bool network, DesktopCommand command)
        {
            if (working) return;
            online = network;
            pending = command;
            rejoinId = null;
            reconnectCount = 0;
            working = true;
            // Claims a new epoch so any coroutine left from an earlier session stops at its next
            // check.
            int epoch = ++sessionEpoch;
            try
            {
                if (!network)
                {
                    string folder = Path.GetFullPath(Path.Combine(Application.dataPath, "../Runtime"));
                    link = new DesktopLink(folder);
                    Notice("Подготовка арены…", 10);
                }
                else
                    StartCoroutine(ResumeAccount(epoch));
            }
            catch (Exception error)
            {
                Debug.LogError("Desktop startup: " + error.Message);
                AbortToHome("Не удалось открыть игру. Проверьте установку.");
            }
        }

        /// <summary>
        /// Ignores whitespace around the code and shows a notice instead of starting when nothing
        /// remains.
        /// </summary>
        private void JoinRoom()
        {
            string code = roomInput.Trim();
            if (code == "")
            {
                Notice("Введите код приглашения.");
                return;
            }
            Begin(network: true, new DesktopCommand { kind = "join", room = code, name = nickname, skin = catalog.skins[skinIndex].id });
        }

        /// <summary>
        /// Replaces the link with a socket carrying the current bearer token; used for the first
        /// connection and for every timed reconnect from Update.
        /// </summary>
        private void OpenSocket()
        {
            link = new DesktopLink(new Uri("wss://battle.example/play"), token);
            Notice("Подключаемся к комнате…", 12);
        }

        /// <summary>
        /// Reuses the in-memory or stored token when present and verifies it with the account
        /// endpoint. A 200 restores the owner flag and player id and opens the socket. A 401 or 403
        /// erases the token in memory and in the store, then falls through to device pairing. Any
        /// other status aborts to home without pairing. With no token at all it pairs directly.
        /// </summary>
        private IEnumerator ResumeAccount(int epoch)
        {
            token = token ?? DesktopSessionStore.Load();
            if (!string.IsNullOrEmpty(token))
            {
                using var check = UnityWebRequest.Get(Origin + "/api/me");
                check.timeout = 12;
                check.SetRequestHeader("Authorization", "Bearer " + token);
                yield return check.SendWebRequest();
                // The session may have been cancelled while the request was running.
                if (epoch != sessionEpoch) yield break;
                if (check.responseCode == 200)
                {
                    var saved = JsonUtility.FromJson<DesktopSession>(check.downloadHandler.text);
                    hostOwner = saved.owner;
                    playerId = saved.id;
                    OpenSocket();
                    yield break;
                }
                if (check.responseCode is not 401 and not 403)
                {
                    AbortToHome("Не удалось связаться с GarriZa. Попробуйте ещё раз.");
                    yield break;
                }
                token = null;
                DesktopSessionStore.Save(null);
            }
            yield return Pair(epoch);
        }

        /// <summary>
        /// Device login flow. It requests a device code, shows it in the pairing modal and opens
        /// the verification page in the browser. It then polls for a token every 2 s for up to 300
        /// s. The epoch is checked after every yield, so Escape or the cancel button, which call
        /// Shutdown through AbortToHome, end polling at once.
        /// </summary>
        private IEnumerator Pair(int epoch)
        {
            modal = "pair";
            deviceCode = "";
            Draw();
            using var request = new UnityWebRequest(Origin + "/client/device", "POST");
            request.downloadHandler = new DownloadHandlerBuffer();
            request.timeout = 12;
            yield return request.SendWebRequest();
            if (epoch != sessionEpoch) yield break;
            if (request.result != UnityWebRequest.Result.Success)
            {
                AbortToHome("GarriZa недоступен. Повторите вход позже.");
                yield break;
            }
            var device = JsonUtility.FromJson<DesktopDevice>(request.downloadHandler.text);
            // The response needs a device secret and an absolute https verification address on one
            // of the two listed hosts before anything is opened in the browser.
            if (device == null || string.IsNullOrEmpty(device.device)
                || !Uri.TryCreate(device.verifyUrl, UriKind.Absolute, out var verify)
                || verify.Scheme != Uri.UriSchemeHttps
                || verify.Host != "battle.example" && verify.Host != "app.example")
            {
                AbortToHome("Не удалось получить подтверждение GarriZa.");
                yield break;
            }
            deviceCode = device.code;
            Draw();
            Application.OpenURL(verify.AbsoluteUri);

            float until = Time.realtimeSinceStartup + 300;
            while (epoch == sessionEpoch && Time.realtimeSinceStartup < until)
            {
                yield return new WaitForSecondsRealtime(2);
                using var exchange = new UnityWebRequest(Origin + "/client/token", "POST");
                exchange.downloadHandler = new DownloadHandlerBuffer();
                exchange.timeout = 12;
                exchange.SetRequestHeader("Authorization", "Bearer " + device.device);
                yield return exchange.SendWebRequest();
                if (epoch != sessionEpoch) yield break;
                // 202 (still waiting), 0 (no response) and 5xx statuses keep polling; for example,
                // a 202 leads to another request two seconds later.
                if (exchange.responseCode == 202 || exchange.responseCode == 0 || exchange.responseCode >= 500) continue;
                // Any other non-200 status, or a 200 without a token, leaves the loop and ends
                // with the same expiry notice as running out of time.
                if (exchange.responseCode != 200) break;
                var session = JsonUtility.FromJson<DesktopSession>(exchange.downloadHandler.text);
                if (session == null || string.IsNullOrEmpty(session.token)) break;
                playerId = session.id;
                token = session.token;
                // The token is stored so the next online start can skip pairing through
                // ResumeAccount.
                DesktopSessionStore.Save(token);
                hostOwner = session.owner;
                modal = null;
                Draw();
                OpenSocket();
                yield break;
            }

            if (epoch == sessionEpoch) AbortToHome("Время подтверждения истекло. Попробуйте ещё раз.");
        }

        /// <summary>
        /// The leave command must go out before Shutdown disposes the link, or it would be dropped.
        /// </summary>
        private void Leave()
        {
            Send(new DesktopCommand { kind = "leave" });
            Shutdown();
            Home();
        }

        /// <summary>
        /// Tears down the session: the epoch bump stops pending coroutines, and the link and match
        /// data are dropped. The token, player id, owner flag and current screen are kept, so
        /// callers follow with Home.
        /// </summary>
        private void Shutdown()
        {
            sessionEpoch++;
            link?.Dispose();
            link = null;
            pending = null;
            state = null;
            self = null;
            offer = null;
            roomId = null;
            rejoinId = null;
            retryAt = 0;
            working = false;
            online = false;
            loadedMap = null;
            modal = null;
            dashLatch = pulseLatch = false;
        }

        /// <summary>
        /// In a smoke run any abort fails the run and quits instead of returning to the hangar.
        /// </summary>
        private void AbortToHome(string reason)
        {
            if (smoke)
            {
                FinishSmoke(false, reason);
                return;
            }
            Shutdown();
            Home();
            Notice(reason, 9);
        }

        private void Home()
        {
            screen = "home";
            modal = null;
            Draw();
        }

        /// <summary>
        /// Runs once per frame, in this order: smoke timing, reconnect timer, message draining,
        /// link failure handling, Escape handling, battle input and HUD, and toast expiry.
        /// </summary>
        private void Update()
        {
            if (ending) return;
            if (smoke && Time.realtimeSinceStartup > deadline)
            {
                FinishSmoke(false, "time limit");
                return;
            }
            if (smoke && smokeStart > 0 && Time.realtimeSinceStartup >= smokeStart)
            {
                smokeStart = 0;
                botCount = 4;
                // The smoke map is matched by id; an id not in the catalog gives FindIndex -1, so
                // mapIndex becomes 0, the automatic choice.
                mapIndex = 1 + Array.FindIndex(catalog.maps, m => m.id == smokeMap);
                Begin(false, Create(quick: true));
            }
            // A reconnect scheduled by the failure branch below fires here.
            if (retryAt > 0 && Time.unscaledTime >= retryAt)
            {
                retryAt = 0;
                OpenSocket();
            }

            // At most 48 queued messages are handled per frame; the loop also stops if handling
            // one cleared the link, as "left" does through Shutdown.
            if (link != null)
                for (int budget = 48; budget-- > 0 && link != null && link.Incoming.TryDequeue(out string json); )
                    try { Receive(json); }
                    catch (Exception error)
                    {
                        Debug.LogError("Desktop frame: " + error);
                        // A malformed frame, including one ExtractState rejects, ends the session.
                        AbortToHome("Ошибка состояния матча.");
                        break;
                    }

            if (link != null && link.Failure != null)
            {
                string reason = link.Failure;
                // Reconnects only an online session already in a room, at most four times, and
                // never when the failure text reports an expired session.
                if (online && roomId != null && reconnectCount < 4
                    && !reason.Contains("Сессия истекла"))
                {
                    link.Dispose();
                    link = null;
                    working = true;
                    // Setting `rejoinId` makes the next "welcome" send a join for this room
                    // instead of the original pending command.
                    rejoinId = roomId;
                    // Backoff doubles from 0.7 s: 0.7, 1.4, 2.8 and 5.6 s for attempts one to
                    // four.
                    retryAt = Time.unscaledTime + Mathf.Pow(2, reconnectCount++) * .7f;
                    Notice("Восстанавливаем соединение…", 8);
                }
                else
                {
                    if (reason.Contains("Сессия истекла"))
                    {
                        // An expired session also erases the stored token, so the next online
                        // start goes to pairing.
                        token = null;
                        DesktopSessionStore.Save(null);
                    }
                    AbortToHome(reason);
                }
            }

            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // Escape cancels pairing first; in battle it toggles the match menu and stops the
                // tank; in the lobby it toggles the menu; otherwise it closes a home modal or
                // leaves the online page.
                if (modal == "pair") AbortToHome("Вход отменён.");
                else if (screen == "battle")
                {
                    modal = modal == "menu" ? null : "menu";
                    Draw();
                    SendNeutral();
                }
                else if (screen == "lobby")
                {
                    modal = modal == "menu" ? null : "menu";
                    Draw();
                }
                else if (modal != null)
                {
                    // Closing the settings this way restores an empty name too, as the done button does.
                    if (nickname == "") { nickname = "Танкист"; SaveConfig(); }
                    modal = null;
                    Draw();
                }
                else if (onlinePage && !working)
                {
                    onlinePage = false;
                    Draw();
                }
            }

            if (screen == "battle")
            {
                // Input and HUD are polled only during the fight; other phases refresh the HUD
                // when frames arrive in Apply.
                if (state?.phase == "fight")
                {
                    if (modal == null) PlayInput();
                    UpdateHud();
                }
            }

            // Hides the toast once its display time has passed.
            if (status != "" && Time.unscaledTime >= statusUntil)
            {
                status = "";
                SetToast();
            }
        }

        /// <summary>
        /// Sends an input command with every movement and action field left at its default, and
        /// resets the local latches, so the tank stops when the menu opens or focus is lost.
        /// </summary>
        private void SendNeutral()
        {
            dashLatch = pulseLatch = false;
            sentMovement = Vector2.zero;
            Send(new DesktopCommand { kind = "input" });
        }

        /// <summary>
        /// Losing focus mid-fight stops the tank, since PlayInput sends nothing while the window is
        /// unfocused.
        /// </summary>
        private void OnApplicationFocus(bool focus)
        {
            if (!focus && state?.phase == "fight") SendNeutral();
        }

        private void OnDestroy()
        {
            link?.Dispose();
            link = null;
        }

        /// <summary>
        /// Does nothing when there is no link; the command is serialized with all its public
        /// fields.
        /// </summary>
        private void Send(DesktopCommand command) => link?.Send(JsonUtility.ToJson(command));

        /// <summary>
        /// Routes one message by its kind; unknown kinds are ignored.
        /// </summary>
        private void Receive(string json)
        {
            var message = JsonUtility.FromJson<DesktopMessage>(json);
            if (message == null) return;
            switch (message.kind)
            {
                case "welcome":
                    playerId = message.id;
                    if (online) hostOwner = message.owner;
                    // After a reconnect the room join takes precedence over any command still
                    // pending.
                    if (rejoinId != null)
                    {
                        Send(new DesktopCommand { kind = "join", room = rejoinId, name = nickname,
                            skin = catalog.skins[skinIndex].id });
                        rejoinId = null;
                    }
                    else if (pending != null)
                    {
                        Send(pending);
                        pending = null;
                    }
                    break;
                case "joined":
                    roomId = message.id;
                    working = false;
                    status = "";
                    SetToast();
                    break;
                case "left":
                    Shutdown();
                    Home();
                    break;
                case "error":
                    working = false;
                    // An error before any state has arrived means the session never started, so it
                    // returns home; later errors only show a short notice.
                    if (state == null) AbortToHome(message.text);
                    else Notice(message.text, 4);
                    break;
                case "state":
                    Apply(message, json);
                    break;
            }
        }

        /// <summary>
        /// Stores the frame and finds the local player. Lobby frames redraw only when the roster
        /// signature changes. Battle frames load the map when it changes and pass rewritten JSON to
        /// BattleView. They play event sounds, redraw when the layout signature changes and refresh
        /// the HUD. A battle frame whose map id is missing from the catalog is stored but not
        /// shown.
        /// </summary>
        private void Apply(DesktopMessage message, string json)
        {
            var frame = message.s;
            if (frame == null) return;
            var previous = state;
            state = frame;
            offer = message.offer ?? emptyCards;
            self = frame.players?.FirstOrDefault(p => p.id == playerId);

            if (frame.phase == "lobby")
            {
                // For example, host p1 with 3 bots on auto and members p1 and p2 online gives
                // "p1|3|auto|p1,p2"; a change in any part triggers a redraw.
                string rosterKey = frame.host + "|" + frame.bots + "|" + frame.map + "|"
                    + string.Join(",", frame.roster.Where(m => m.online).Select(m => m.id));
                if (screen != "lobby" || lobbyKey != rosterKey)
                {
                    screen = "lobby";
                    lobbyKey = rosterKey;
                    Draw();
                }
                return;
            }

            if (!maps.TryGetValue(frame.map, out var map)) return;
            if (loadedMap != frame.map)
            {
                battle.LoadMap(map.layout);
                loadedMap = frame.map;
            }
            // The nested state object is cut out of the envelope and its "events" array renamed to
            // "cues" for BattleView.
            string battleJson = ExtractState(json).Replace("\"events\":[", "\"cues\":[");
            foreach (var skin in catalog.skins)
            {
                string needle = "\"skin\":\"" + skin.id + "\"";
                // Each occurrence of a skin id gets paint, trim and gun fields appended after it;
                // `[1..]` drops the first character, so a '#'-prefixed colour becomes bare hex.
                battleJson = battleJson.Replace(needle, needle
                    + ",\"paint\":\"" + skin.body[1..] + "\",\"trim\":\"" + skin.light[1..]
                    + "\",\"gun\":\"" + skin.gun + "\"");
            }
            battle.ApplyFrame(battleJson);
            foreach (var cue in frame.events ?? Array.Empty<Cue>())
            {
                // Stereo pan scales the horizontal distance from the local tank: a cue 250 units
                // to the right pans by 0.5; with no local tank it plays centred.
                sounds.Play(cue.type, self != null ? (cue.x - self.x) * .002f : 0);
                if (smoke && cue.type == "fire" && cue.p == playerId) smokeShot = true;
            }
            // Detects the entry into the fight phase, which starts the round timer used by the
            // smoke input script and records the round-one spawn point.
            if (previous?.phase != "fight" && frame.phase == "fight")
            {
                roundStart = Time.unscaledTime;
                if (smoke && frame.round == 1 && self != null) smokeSpawn = new Vector2(self.x, self.y);
                sounds.Play("round");
            }
            // Layout signature: the battle UI is rebuilt only when the phase, round, offered cards
            // or winner change.
            string key = frame.phase + "|" + frame.round + "|" + string.Join(",", offer) + "|" + frame.winner;
            if (screen != "battle" || key != battleKey)
            {
                screen = "battle";
                battleKey = key;
                Draw();
            }
            UpdateHud();
            if (smoke) SmokeFrame();
        }

        /// <summary>
        /// Returns the balanced object that follows the first `"s":{` by counting brace depth.
        /// Braces inside strings do not count, and a backslash skips the character after it. The
        /// call throws when the key is absent or the object never closes.
        /// </summary>
        private static string ExtractState(string envelope)
        {
            int start = envelope.IndexOf("\"s\":{", StringComparison.Ordinal);
            if (start < 0) throw new FormatException("Missing match state");
            // Skipping the four characters of "s": leaves start on the opening brace. For
            // {"kind":"state","s":{"a":{}}} the result is {"a":{}}.
            start += 4;
            int depth = 0;
            bool inString = false;
            for (int i = start; i < envelope.Length; i++)
            {
                char c = envelope[i];
                if (inString)
                {
                    if (c == '\\') i++;
                    else if (c == '"') inString = false;
                    continue;
                }
                if (c == '"') inString = true;
                else if (c == '{') depth++;
                else if (c == '}' && --depth == 0) return envelope.Substring(start, i - start + 1);
            }
            throw new FormatException("Incomplete match state");
        }

        /// <summary>
        /// Builds an input command from keyboard and mouse. The window must be focused unless this
        /// is a smoke run, and the local tank must be alive. Opposite keys cancel: D and A together
        /// give x = 0. Down is positive y. An unchanged state is still resent every 40 ms, while a
        /// change in movement, a latched press or a mouse button edge sends immediately.
        /// </summary>
        private void PlayInput()
        {
            if (self == null || self.hp <= 0 || !Application.isFocused && !smoke) return;
            dashLatch |= Input.GetKeyDown(KeyCode.Space);
            pulseLatch |= Input.GetKeyDown(KeyCode.Q);
            float x = (Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow) ? 1 : 0)
                - (Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow) ? 1 : 0);
            float y = (Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow) ? 1 : 0)
                - (Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow) ? 1 : 0);
            if (x == sentMovement.x && y == sentMovement.y && !dashLatch && !pulseLatch
                && !Input.GetMouseButtonDown(0) && !Input.GetMouseButtonUp(0)
                && !Input.GetMouseButtonDown(1) && !Input.GetMouseButtonUp(1)
                && Time.unscaledTime < nextSend) return;
            sentMovement = new Vector2(x, y);
            nextSend = Time.unscaledTime + .04f;
            var command = new DesktopCommand
            {
                kind = "input", x = x, y = y, angle = self.t,
                fire = Input.GetMouseButton(0), aim = Input.GetMouseButton(1),
                dash = dashLatch, pulse = pulseLatch
            };
            // While the right button is held, the turret angle is aimed at where the mouse ray
            // meets the horizontal plane at height 10. Otherwise the tank's current angle is kept.
            if (command.aim && arenaCamera)
            {
                var ray = arenaCamera.ScreenPointToRay(Input.mousePosition);
                var floor = new Plane(Vector3.up, new Vector3(0, 10, 0));
                if (floor.Raycast(ray, out float distance))
                {
                    var point = ray.GetPoint(distance);
                    // World z is the negated game y. A hit at x 100, z -50 from a tank at the
                    // origin gives atan2(50, 100), about 0.46 rad.
                    command.angle = Mathf.Atan2(-point.z - self.y, point.x - self.x);
                }
            }
            // The smoke script replaces player input, timed from round start: dash for 0.6 s,
            // drive for 0.8 s, fire for 1.6 s, turret held at pi.
            if (smoke)
            {
                float age = Time.unscaledTime - roundStart;
                command.x = 0;
                command.y = age < .8f ? 1 : 0;
                command.aim = true;
                command.angle = Mathf.PI;
                command.fire = age < 1.6f;
                command.dash = age < .6f;
            }
            Send(command);
            dashLatch = pulseLatch = false;
        }

        /// <summary>
        /// Checks the smoke goals on each frame. In round one it notes movement of more than 4
        /// units from spawn and, once the clock passes 1.3, captures the arena. In a draft it
        /// captures the screen and then picks the first offered card. The run passes when that card
        /// is among the tank's cards in round two or later, and a shot and the arena capture have
        /// also happened.
        /// </summary>
        private void SmokeFrame()
        {
            if (self == null) return;
            if (state.phase == "fight" && state.round == 1)
            {
                if (Vector2.Distance(smokeSpawn, new Vector2(self.x, self.y)) > 4) smokeMoved = true;
                if (!smokeCapturePending && !smokeCaptured && state.clock > 1.3f)
                {
                    // The pending flags keep a capture from starting again on every frame while
                    // its coroutine is still running.
                    smokeCapturePending = true;
                    StartCoroutine(Capture(captureFile, ok =>
                    {
                        smokeCapturePending = false;
                        smokeCaptured = ok;
                        if (!ok) FinishSmoke(false, "arena capture");
                    }));
                }
            }
            if (state.phase == "draft" && offer.Length > 0 && !smokePicked && !smokeDraftPending)
            {
                smokeDraftPending = true;
                string chosen = offer[0];
                StartCoroutine(Capture(SiblingImage("draft"), ok =>
                {
                    smokeDraftPending = false;
                    // The pick is made only if the draft is still open and still offers the chosen
                    // card after the capture's frames have passed.
                    if (!ok || state.phase != "draft" || !offer.Contains(chosen))
                    {
                        FinishSmoke(false, "draft capture");
                        return;
                    }
                    pickedCard = chosen;
                    Pick(chosen);
                    smokePicked = true;
                    Debug.Log("BATTLE_SMOKE_DRAFT " + pickedCard);
                }));
            }
            if (smokePicked && state.round >= 2 && self.cards.Contains(pickedCard)
                && smokeShot && smokeMoved && smokeCaptured)
                FinishSmoke(true, "offline battle, movement, fire, draft, next round");
        }

        /// <summary>
        /// Derives a sibling file name from the capture path: "out/run.png" with "draft" gives
        /// "out/run-draft.png"; with no capture path it returns null, which Capture treats as
        /// nothing to save.
        /// </summary>
        private string SiblingImage(string suffix)
        {
            return string.IsNullOrEmpty(captureFile)
                ? null
                : Path.Combine(Path.GetDirectoryName(captureFile),
                    Path.GetFileNameWithoutExtension(captureFile) + "-" + suffix + ".png");
        }

        /// <summary>
        /// Renders the arena camera and the UI panel into separate temporary textures and blends
        /// the UI over the scene. The result is saved as a PNG, and `finished` then receives
        /// whether the file was written. The panel and camera targets, clear settings and active
        /// texture are restored in the finally block.
        /// </summary>
        private IEnumerator Capture(string destination, Action<bool> finished)
        {
            if (string.IsNullOrEmpty(destination)) { finished(true); yield break; }
            bool saved = false;
            int width = Mathf.Max(640, Screen.width), height = Mathf.Max(360, Screen.height);
            var panel = GetComponent<UIDocument>().panelSettings;
            var scene = RenderTexture.GetTemporary(width, height, 24, RenderTextureFormat.ARGB32);
            var userInterface = RenderTexture.GetTemporary(width, height, 24, RenderTextureFormat.ARGB32);
            var previousUserInterface = panel.targetTexture;
            bool clear = panel.clearColor;
            var clearColor = panel.colorClearValue;
            var previousRender = arenaCamera.targetTexture;
            var previousActive = RenderTexture.active;
            var image = new Texture2D(width, height, TextureFormat.RGBA32, false);
            try
            {
                panel.clearColor = true;
                panel.colorClearValue = Color.clear;
                panel.targetTexture = userInterface;
                root.MarkDirtyRepaint();
                // Two frames and the end of a third let the panel repaint into its texture before
                // it is read back.
                yield return null;
                yield return null;
                yield return new WaitForEndOfFrame();
                arenaCamera.targetTexture = scene;
                arenaCamera.Render();
                RenderTexture.active = scene;
                image.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                image.Apply();
                Color32[] pixels = image.GetPixels32();
                RenderTexture.active = userInterface;
                image.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                image.Apply();
                Color32[] interfacePixels = image.GetPixels32();
                int marks = 0;
                for (int i = 0; i < pixels.Length; i++)
                {
                    var layer = interfacePixels[i];
                    if (layer.a == 0) continue;
                    marks++;
                    int inverse = 255 - layer.a;
                    // Blends each channel as layer + base * (255 - alpha) / 255: a UI pixel with
                    // alpha 128 and red 100 over a scene red of 200 gives 100 + 200 * 127 / 255 =
                    // 199.
                    pixels[i] = new Color32(
                        (byte)Math.Min(255, layer.r + pixels[i].r * inverse / 255),
                        (byte)Math.Min(255, layer.g + pixels[i].g * inverse / 255),
                        (byte)Math.Min(255, layer.b + pixels[i].b * inverse / 255), 255);
                }
                // At least a screen width's worth of visible UI pixels is required; fewer counts
                // as the interface not having rendered, and nothing is saved.
                if (marks >= width)
                {
                    image.SetPixels32(pixels);
                    image.Apply();
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    File.WriteAllBytes(destination, image.EncodeToPNG());
                    saved = true;
                }
                else
                    Debug.LogError("Native UI capture did not render: " + Path.GetFileName(destination));
            }
            finally
            {
                arenaCamera.targetTexture = previousRender;
                panel.targetTexture = previousUserInterface;
                panel.clearColor = clear;
                panel.colorClearValue = clearColor;
                RenderTexture.active = previousActive;
                RenderTexture.ReleaseTemporary(scene);
                RenderTexture.ReleaseTemporary(userInterface);
                Destroy(image);
            }
            finished(saved);
        }

        /// <summary>
        /// Ends the smoke run: a pass also needs the main capture file to exist when one was
        /// requested. The run logs a PASS or FAIL line and quits with exit code 0 or 1.
        /// </summary>
        private void FinishSmoke(bool ok, string detail)
        {
            ending = true;
            ok &= string.IsNullOrEmpty(captureFile) || File.Exists(captureFile);
            Debug.Log("BATTLE_SMOKE_" + (ok ? "PASS " : "FAIL ") + detail);
            Application.Quit(ok ? 0 : 1);
        }

        /// <summary>
        /// A card not in the current offer is ignored, so stale buttons or picks send nothing.
        /// </summary>
        private void Pick(string card)
        {
            if (!offer.Contains(card)) return;
            Send(new DesktopCommand { kind = "pick", card = card });
            sounds.Play("pick");
        }

        /// <summary>
        /// Shows a toast for `seconds` of unscaled time; Update clears it afterwards.
        /// </summary>
        private void Notice(string text, float seconds = 4)
        {
            status = text;
            statusUntil = Time.unscaledTime + seconds;
            SetToast();
        }

        /// <summary>
        /// Accepts colours with or without a leading '#'.
        /// </summary>
        private static Color Hex(string hex)
        {
            ColorUtility.TryParseHtmlString(hex.StartsWith("#") ? hex : "#" + hex, out var color);
            return color;
        }

        /// <summary>
        /// Any unlisted tone id falls back to the last colour.
        /// </summary>
        private static Color Tone(string id) => Hex(id switch
        {
            "mint" => "80e5b3", "pink" => "f6a4ae", "blue" => "88c9f5", _ => "f4ca78"
        });

        /// <summary>
        /// An empty class name adds the element with no class.
        /// </summary>
        private static VisualElement Node(VisualElement parent, string cls)
        {
            var node = new VisualElement();
            if (cls != "") node.AddToClassList(cls);
            parent.Add(node);
            return node;
        }

        private static Label Copy(VisualElement parent, string text, string cls)
        {
            var label = new Label(text);
            label.AddToClassList(cls);
            parent.Add(label);
            return label;
        }

        /// <summary>
        /// Every button plays the pick sound before running its action.
        /// </summary>
        private Button Button(VisualElement parent, string title, Action click, string cls = "button")
        {
            var button = new Button(() => { sounds.Play("pick"); click(); }) { text = title };
            button.AddToClassList(cls);
            parent.Add(button);
            return button;
        }

        private VisualElement Portrait(VisualElement parent, DesktopSkin skin, string cls)
        {
            var node = new DesktopEmblem(skin.id, Hex(skin.body), true);
            node.AddToClassList(cls);
            parent.Add(node);
            return node;
        }

        /// <summary>
        /// Uses the panel settings asset when one exists. Otherwise it builds settings that scale
        /// from a 1440×810 reference, matching width and height equally. It then creates the UI
        /// document and loads the style sheet, the system font, the cover image and a generated
        /// horizontal shade.
        /// </summary>
        private void SetupUI()
        {
            var settings = Resources.Load<PanelSettings>("DesktopPanel");
            if (!settings)
            {
                settings = ScriptableObject.CreateInstance<PanelSettings>();
                settings.themeStyleSheet = Resources.Load<ThemeStyleSheet>("DesktopTheme");
                settings.scaleMode = PanelScaleMode.ScaleWithScreenSize;
                settings.referenceResolution = new Vector2Int(1440, 810);
                settings.match = .5f;
            }
            var document = gameObject.AddComponent<UIDocument>();
            document.panelSettings = settings;
            root = document.rootVisualElement;
            root.style.flexGrow = 1;
            root.styleSheets.Add(Resources.Load<StyleSheet>("DesktopStyle"));
            interfaceFont = Font.CreateDynamicFontFromOSFont(
                new[] { "Segoe UI", "Arial" }, 18);
            if (interfaceFont)
                root.style.unityFontDefinition =
                    FontDefinition.FromFont(interfaceFont);
            cover = Resources.Load<Texture2D>("DesktopCover");
            shade = new Texture2D(128, 2, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp
            };
            var pixels = new Color[256];
            for (int i = 0; i < 128; i++)
            {
                float t = i / 127f;
                // Opacity falls smoothly across the texture: columns up to 16% of the width are
                // 0.985 opaque, columns from 87% on are 0.045, with a smooth curve between.
                float visible = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.16f, .87f, t));
                Color color = new(.052f, .100f, .094f, .045f + visible * .940f);
                // Both rows get the same colour, so vertical sampling never blends in anything
                // else.
                pixels[i] = pixels[i + 128] = color;
            }
            shade.SetPixels(pixels);
            shade.Apply();
        }

        /// <summary>
        /// Rebuilds the whole UI. Cached element references are cleared first, so in-place updates
        /// skip elements that no longer exist. The screen is built first, then any modal above it,
        /// then the toast last so it sits on top. Lobby and battle screens need a state frame.
        /// </summary>
        private void Draw()
        {
            if (root == null) return;
            root.Clear();
            markers.Clear();
            phaseText = subText = null;
            hpFill = null;
            scoreRow = null;
            markerLayer = null;
            overlay = null;
            toast = null;
            if (screen == "home") HomeScreen();
            else if (screen == "lobby" && state != null) Lobby();
            else if (screen == "battle" && state != null) BattleHud();
            if (modal != null) Modal();
            toast = Copy(root, status, "toast");
            SetToast();
        }

        /// <summary>
        /// Does nothing before Draw has created the toast, and hides the label while there is no
        /// text.
        /// </summary>
        private void SetToast()
        {
            if (toast == null) return;
            toast.text = status;
            toast.style.display = string.IsNullOrEmpty(status) ? DisplayStyle.None : DisplayStyle.Flex;
        }

        /// <summary>
        /// Stacks the cover image and the generated shade as two full backdrop layers.
        /// </summary>
        private void Backdrop()
        {
            Node(root, "backdrop").style.backgroundImage = cover;
            var gradient = Node(root, "backdrop");
            gradient.style.backgroundImage = shade;
            gradient.AddToClassList("gradient");
        }

        private void Brand(VisualElement parent)
        {
            var brand = Node(parent, "brand");
            var mark = new DesktopEmblem("battle", Hex("f1c676"), true);
            mark.AddToClassList("brand-mark");
            brand.Add(mark);
            Copy(brand, "TO DO BATTLE", "wordmark");
        }

        /// <summary>
        /// Shows either the offline landing page or, when `onlinePage` is set, the room page with
        /// the invite-code field. The footer shows the current pilot, skin, map and bot count.
        /// </summary>
        private void HomeScreen()
        {
            Backdrop();
            var shell = Node(root, "shell");
            var header = Node(shell, "header");
            Brand(header);
            var actions = Node(header, "row");
            Button(actions, sounds.Muted ? "Звук выключен" : "Звук включён", ToggleSound, "quiet");
            Button(actions, "Управление", () => { modal = "help"; Draw(); }, "quiet");

            var hero = Node(shell, "hero");
            Copy(hero, onlinePage ? "СЕТЕВАЯ ИГРА" : "ТАНКОВАЯ АРКАДА", "eyebrow");
            Copy(hero, onlinePage ? "Комнаты" : "Танчики", "headline");
            Copy(hero, onlinePage
                ? "Собери друзей в одной комнате или введи код приглашения."
                : "Короткие раунды до четырёх побед. После поражения выбери карту и вернись за реваншем.", "intro");
            if (onlinePage)
            {
                var field = new TextField { value = roomInput, maxLength = 120 };
                field.AddToClassList("field");
                field.textEdition.placeholder = "Код приглашения";
                field.RegisterValueChangedCallback(e => roomInput = e.newValue);
                hero.Add(field);
                var row = Node(hero, "row");
                Button(row, "Создать комнату", () => Begin(network: true, Create(quick: false)), "primary");
                Button(row, "Войти по коду", JoinRoom);
                Button(hero, "Назад", () => { onlinePage = false; Draw(); }, "back");
                // The sign-in line appears only when a token is held, and shows whether the
                // account is an owner.
                if (!string.IsNullOrEmpty(token)) Copy(hero,
                    hostOwner ? "GarriZa · владелец" : "GarriZa · вход выполнен", "credit");
            }
            else
            {
                var row = Node(hero, "row");
                Button(row, "Бой с ботами", () => Begin(network: false, Create(quick: true)), "primary");
                // Switching pages or opening settings is ignored while a session is starting.
                Button(row, "Играть с друзьями", () =>
                {
                    if (!working) { onlinePage = true; Draw(); }
                });
                Button(hero, "Настроить бой", () =>
                {
                    if (!working) { modal = "settings"; Draw(); }
                }, "back");
            }

            var footer = Node(shell, "footer");
            var pilot = Node(footer, "pilot");
            Portrait(pilot, catalog.skins[skinIndex], "small-portrait");
            var pilotText = Node(pilot, "pilot-name");
            Copy(pilotText, nickname, "name");
            Copy(pilotText, catalog.skins[skinIndex].name + "  /  " + MapName + "  /  Боты " + botCount, "meta");
            Button(footer, "Выйти из игры", Application.Quit, "quiet");
        }

        /// <summary>
        /// Persists the mute flag and redraws so the button labels match.
        /// </summary>
        private void ToggleSound()
        {
            sounds.Muted = !sounds.Muted;
            PlayerPrefs.SetInt("muted", sounds.Muted ? 1 : 0);
            Draw();
        }

        /// <summary>
        /// Writes all four settings and flushes them to storage.
        /// </summary>
        private void SaveConfig()
        {
            PlayerPrefs.SetString("pilot", nickname);
            PlayerPrefs.SetInt("skin", skinIndex);
            PlayerPrefs.SetInt("arena", mapIndex);
            PlayerPrefs.SetInt("bots", botCount);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Adds a labelled value between two arrows that call `shift` with -1 and +1.
        /// </summary>
        private void Step(VisualElement parent, string label, string value, Action<int> shift)
        {
            var setting = Node(parent, "setting");
            Copy(setting, label, "setting-name");
            var row = Node(setting, "row");
            Button(row, "‹", () => shift(-1), "step");
            Copy(row, value, "setting-value");
            Button(row, "›", () => shift(1), "step");
        }

        /// <summary>
        /// Wraps through the automatic choice and every map: with three maps, count is 4, and
        /// stepping back from 0 gives 3, the last map.
        /// </summary>
        private void SetMap(int d)
        {
            int count = catalog.maps.Length + 1;
            mapIndex = (mapIndex + d + count) % count;
            SaveConfig();
        }

        private void Settings(VisualElement panel)
        {
            Copy(panel, "Параметры боя", "section-title");
            var name = new TextField { value = nickname, maxLength = 20 };
            name.AddToClassList("field");
            name.textEdition.placeholder = "Позывной";
            // The trimmed name is stored on every change; an empty name is replaced only when the
            // modal closes.
            name.RegisterValueChangedCallback(e => { nickname = e.newValue.Trim(); PlayerPrefs.SetString("pilot", nickname); });
            panel.Add(name);
            Step(panel, "Окраска", catalog.skins[skinIndex].name, d =>
            {
                skinIndex = (skinIndex + d + catalog.skins.Length) % catalog.skins.Length;
                SaveConfig();
                Draw();
            });
            Step(panel, "Арена", MapName, d => { SetMap(d); Draw(); });
            Step(panel, "Боты", botCount.ToString(), d =>
            {
                // Offline bot counts stay between 1 and 8; the lower bound drops to 0 on the
                // online page.
                botCount = Mathf.Clamp(botCount + d, onlinePage ? 0 : 1, 8);
                SaveConfig();
                Draw();
            });
            Button(panel, "Готово", () =>
            {
                if (nickname == "") nickname = "Танкист";
                SaveConfig();
                modal = null;
                Draw();
            }, "primary");
        }

        /// <summary>
        /// Lists the room's online members. Only the room host sees the bot and arena steppers and
        /// the start button, and those controls only send commands. The lobby redraws when the
        /// returned state changes the roster signature.
        /// </summary>
        private void Lobby()
        {
            Backdrop();
            var shell = Node(root, "shell");
            var header = Node(shell, "header");
            Brand(header);
            Button(header, "Выйти из комнаты", Leave, "quiet");
            var card = Node(shell, "lobby");
            Copy(card, "ЗАКРЫТАЯ КОМНАТА", "eyebrow");
            Copy(card, "Сбор экипажей", "section-title");
            var row = Node(card, "row");
            var crew = Node(row, "column");
            foreach (var member in state.roster.Where(m => m.online))
            {
                var line = Node(crew, "crew-row");
                Portrait(line, skins.TryGetValue(member.skin, out var memberSkin) ? memberSkin : catalog.skins[0], "small-portrait");
                Copy(line, member.name + (member.id == state.host ? "  ·  создатель" : ""), "name");
            }
            var settings = Node(row, "column");
            if (state.host == playerId)
            {
                Step(settings, "Боты", state.bots.ToString(), d => Send(new DesktopCommand
                {
                    kind = "settings", bots = Mathf.Clamp(state.bots + d, 0, 8), map = state.map
                }));
                // Arena choices are "auto" followed by every catalog map id, matching the options
                // the server state can hold.
                var options = new[] { "auto" }.Concat(catalog.maps.Select(m => m.id)).ToArray();
                Step(settings, "Арена", maps.TryGetValue(state.map, out var selected) ? selected.name : "Автовыбор", d =>
                {
                    // Wraps through the options; a map id not in the list gives -1, so stepping
                    // forward selects "auto".
                    int index = (Array.IndexOf(options, state.map) + d + options.Length) % options.Length;
                    Send(new DesktopCommand { kind = "settings", bots = state.bots, map = options[index] });
                });
            }
            else Copy(settings, "Создатель выбирает арену и начинает бой.", "intro");
            var actions = Node(card, "row");
            if (state.host == playerId) Button(actions, "Начать бой", () => Send(new DesktopCommand { kind = "start" }), "primary");
            Button(actions, "Скопировать приглашение", CopyInvite);
            Copy(card, "До 12 танков на арене. Остальные экипажи входят в следующую ротацию.", "meta");
        }

        /// <summary>
        /// Copies the room id to the clipboard, doing nothing before a room has been joined.
        /// </summary>
        private void CopyInvite()
        {
            if (string.IsNullOrEmpty(roomId)) return;
            GUIUtility.systemCopyBuffer = roomId;
            Notice("Код комнаты скопирован.");
        }

        /// <summary>
        /// Builds the battle HUD. A scoreboard shows up to 12 players by score, with one pip per
        /// win needed and filled pips up to each score. A marker is made for every player, the
        /// local one as a reticle. The hull and skill panels appear only when the local tank
        /// exists, plus a phase overlay outside the fight.
        /// </summary>
        private void BattleHud()
        {
            var top = Node(root, "hud-top");
            var round = Node(top, "round-panel");
            Copy(round, "TO DO BATTLE", "hud-kicker");
            roundLabel = Copy(round, "", "hud-name");
            clockLabel = Copy(round, "", "hud-clock");
            scoreRow = Node(top, "scoreboard");
            foreach (var entry in state.players.OrderByDescending(p => p.score).Take(12))
            {
                var chip = Node(scoreRow, "score-unit");
                var stripe = Node(chip, "player-stripe");
                var skin = skins.TryGetValue(entry.skin, out var value) ? value : catalog.skins[0];
                stripe.style.backgroundColor = Hex(skin.body);
                var body = Node(chip, "score-body");
                Copy(body, entry.name, "score-name");
                var dots = Node(body, "row");
                for (int i = 0; i < state.target; i++)
                {
                    var pip = Node(dots, "pip");
                    if (i < entry.score) pip.style.backgroundColor = Hex(skin.body);
                }
            }
            Button(top, "Меню", () => { modal = "menu"; SendNeutral(); Draw(); }, "hud-menu");
            markerLayer = Node(root, "markers");
            // Markers ignore the pointer so clicks reach the game view beneath them.
            markerLayer.pickingMode = PickingMode.Ignore;
            foreach (var entry in state.players)
            {
                VisualElement marker;
                if (entry.id == playerId)
                {
                    marker = new DesktopEmblem("pilot-reticle", Hex("ffd070"), false);
                    marker.AddToClassList("pilot-reticle");
                    markerLayer.Add(marker);
                }
                else
                {
                    marker = Node(markerLayer, "enemy-marker");
                    marker.style.borderBottomColor = Hex(skins.TryGetValue(entry.skin, out var skin)
                        ? skin.light : "ffffff");
                }
                markers[entry.id] = marker;
            }
            var bottom = Node(root, "hud-bottom");
            if (self != null)
            {
                var card = Node(bottom, "hull");
                var skin = skins.TryGetValue(self.skin, out var ownSkin) ? ownSkin : catalog.skins[0];
                Portrait(card, skin, "hud-portrait");
                var info = Node(card, "hull-info");
                hpText = Copy(info, "", "vital");
                hpFill = Node(Node(info, "meter"), "fill");
                hpFill.style.backgroundColor = Hex(skin.light);
                var dash = Node(bottom, "skill");
                Copy(dash, "ПРОБЕЛ", "key");
                dashText = Copy(dash, "Рывок", "skill-name");
                dashFill = Node(Node(dash, "meter"), "fill");
                pulseGroup = Node(bottom, "skill");
                Copy(pulseGroup, "Q", "key");
                pulseText = Copy(pulseGroup, "", "skill-name");
                pulseFill = Node(Node(pulseGroup, "meter"), "fill");
            }
            aliveText = Copy(bottom, "", "survivors");
            if (state.phase != "fight") Phase();
        }

        private void UpdateHud()
        {
            // A frame whose map is not in the catalog was not drawn, and neither is its HUD.
            if (screen != "battle" || state == null || roundLabel == null || !maps.TryGetValue(state.map, out var map)) return;
            // Rewrites HUD texts and bars from the latest state, then moves each marker over its
            // tank.
            roundLabel.text = "Раунд " + state.round + "  /  " + map.name;
            // The ring warning appears only once the clock passes 34.
            clockLabel.text = state.clock > 34 ? "Кольцо сужается" : "";
            clockLabel.style.display = clockLabel.text == "" ? DisplayStyle.None : DisplayStyle.Flex;
            aliveText.text = "На ходу  " + state.players.Count(p => p.hp > 0) + " / " + state.players.Length;
            if (self != null && hpFill != null)
            {
                hpText.text = self.hp <= 0
                    ? "ЭКИПАЖ ВЫБЫЛ" : Mathf.CeilToInt(self.hp) + " / " + Mathf.RoundToInt(self.maxHp) + "   БРОНЯ";
                // The armour bar is the hp ratio clamped to 0..1: 45 of 90 hp fills half.
                hpFill.style.width = Length.Percent(Mathf.Clamp01(self.hp / self.maxHp) * 100);
                dashText.text = self.dashCd > 0 ? "Рывок   " + self.dashCd.ToString("0.0") : "Рывок готов";
                // Dash cooldown is scaled over 3 s: 1.5 s remaining leaves the bar half full.
                dashFill.style.width = Length.Percent((1 - Mathf.Clamp01(self.dashCd / 3f)) * 100);
                // A tank with no ability but holding the "pulse" card is shown with the pulse
                // skill.
                string ability = string.IsNullOrEmpty(self.ability) && self.cards.Contains("pulse")
                    ? "pulse" : self.ability;
                pulseGroup.style.display = string.IsNullOrEmpty(ability) ? DisplayStyle.None : DisplayStyle.Flex;
                if (!string.IsNullOrEmpty(ability))
                {
                    pulseText.text = (cards.TryGetValue(ability, out var card) ? card.name : "Умение")
                        + (self.pulseCd > 0 ? "   " + self.pulseCd.ToString("0.0") : "");
                    // Ability cooldown is scaled over 6 s.
                    pulseFill.style.width = Length.Percent((1 - Mathf.Clamp01(self.pulseCd / 6f)) * 100);
                }
            }
            if (phaseText != null && state.phase == "countdown")
                phaseText.text = Mathf.Max(1, Mathf.CeilToInt(state.left)).ToString();
            if (subText != null && state.phase == "draft")
                subText.text = offer.Length == 0
                    ? "Следующий раунд начнётся после выбора экипажей"
                    : "Карта остаётся до конца матча  ·  " + Mathf.Max(0, Mathf.CeilToInt(state.left)) + " с";
            // Marker positions need the layer attached to a panel and a live camera.
            if (markerLayer == null || markerLayer.panel == null || !arenaCamera) return;
            foreach (var entry in state.players)
            {
                if (!markers.TryGetValue(entry.id, out var marker)) continue;
                marker.style.display = entry.hp > 0 ? DisplayStyle.Flex : DisplayStyle.None;
                // Markers are placed at height 23 above the tank, with game y mapped to negative
                // world z.
                Vector3 screenPoint = arenaCamera.WorldToScreenPoint(new Vector3(entry.x, 23, -entry.y));
                Vector2 panel = RuntimePanelUtils.ScreenToPanel(markerLayer.panel,
                    new Vector2(screenPoint.x, Screen.height - screenPoint.y));
                bool own = entry.id == playerId;
                // Offsets centre each marker on its point: 12 by 15 for the own reticle, 3 by 5
                // for enemies.
                marker.style.left = panel.x - (own ? 12 : 3);
                marker.style.top = panel.y - (own ? 15 : 5);
            }
        }

        /// <summary>
        /// Adds the overlay for the countdown, draft or result phase; the countdown and draft text
        /// elements are stored for UpdateHud to fill.
        /// </summary>
        private void Phase()
        {
            var veil = Node(root, state.phase == "countdown" ? "countdown-overlay" : "veil");
            veil.pickingMode = PickingMode.Ignore;
            var panel = Node(veil, state.phase == "countdown" ? "countdown" : "draft-panel");
            if (state.phase == "countdown")
            {
                Copy(panel, "РАУНД " + state.round, "eyebrow");
                phaseText = Copy(panel, "", "count-number");
                return;
            }
            if (state.phase == "draft")
            {
                var winner = state.players.FirstOrDefault(p => p.id == state.winner);
                Copy(panel, "МЕЖДУ РАУНДАМИ", "eyebrow");
                // While cards are offered the title announces the upgrade; otherwise it names the
                // round winner, "you", or a draw when no winner is found.
                Copy(panel, offer.Length > 0 ? "Модернизация"
                    : winner?.id == playerId ? "Раунд за тобой" : winner == null ? "Ничья" : winner.name + " побеждает", "section-title");
                subText = Copy(panel, "", "meta");
                var row = Node(panel, "draft-row");
                foreach (string id in offer)
                {
                    // Offered ids missing from the catalog are skipped.
                    if (!cards.TryGetValue(id, out var card)) continue;
                    var tone = Tone(card.tone);
                    var choice = Button(row, "", () => Pick(id), "card");
                    choice.style.borderTopColor = tone;
                    var emblem = new DesktopEmblem(id, tone, false);
                    emblem.AddToClassList("card-art");
                    choice.Add(emblem);
                    var family = Copy(choice, string.IsNullOrEmpty(card.family) ? "УСИЛЕНИЕ" : card.family.ToUpperInvariant(), "card-type");
                    family.style.color = tone;
                    Copy(choice, card.name, "card-title");
                    Copy(choice, card.text, "card-desc");
                }
                return;
            }
            if (state.phase == "result")
            {
                var winner = state.players.FirstOrDefault(p => p.id == state.winner);
                Copy(panel, "МАТЧ ЗАВЕРШЁН", "eyebrow");
                Copy(panel, winner?.id == playerId ? "Победа!" : (winner?.name ?? "Экипаж") + " побеждает", "section-title");
                Copy(panel, string.Join("     ", state.players.OrderByDescending(p => p.score).Select(p => p.name + "  " + p.score)), "meta");
                var actions = Node(panel, "row");
                // Only the host can restart the match; everyone can leave.
                if (state.host == playerId) Button(actions, "Реванш", () => Send(new DesktopCommand { kind = "start" }), "primary");
                Button(actions, "В ангар", Leave);
            }
        }

        /// <summary>
        /// Draws the modal named by `modal`: settings, controls help, device pairing, or, for any
        /// other value, the match menu used in both battle and lobby.
        /// </summary>
        private void Modal()
        {
            overlay = Node(root, "veil");
            var card = Node(overlay, "modal");
            if (modal == "settings") { Settings(card); return; }
            if (modal == "help")
            {
                Copy(card, "Управление", "section-title");
                foreach (var pair in new[] { ("W A S D", "Движение корпуса"), ("ПКМ", "Удерживай для независимого поворота башни"),
                    ("ЛКМ", "Выстрел"), ("ПРОБЕЛ", "Рывок"), ("Q", "Умение выбранной карты"), ("ESC", "Меню матча") })
                {
                    var row = Node(card, "setting");
                    Copy(row, pair.Item1, "key");
                    Copy(row, pair.Item2, "name");
                }
                Button(card, "Понятно", () => { modal = null; Draw(); }, "primary");
                return;
            }
            if (modal == "pair")
            {
                Copy(card, "GARRIZA", "eyebrow");
                Copy(card, "Вход в игру", "section-title");
                // Until the device code arrives, the modal shows a waiting line instead of the
                // code.
                Copy(card, deviceCode == "" ? "Получаем код…" : "Подтверди этот код на открытой странице GarriZa.", "intro");
                if (deviceCode != "") Copy(card, deviceCode, "pair-code");
                Button(card, "Отмена", () => AbortToHome("Вход отменён."), "button");
                return;
            }
            Copy(card, "Меню матча", "section-title");
            Copy(card, "Бой продолжается в реальном времени.", "meta");
            Button(card, "Продолжить", () => { modal = null; Draw(); }, "primary");
            // The invite entry appears only in online sessions.
            if (online) Button(card, "Скопировать приглашение", CopyInvite);
            Button(card, sounds.Muted ? "Включить звук" : "Выключить звук", ToggleSound);
            Button(card, "В ангар", Leave);
        }
    }
}
