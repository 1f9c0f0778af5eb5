/*
 * Drives the whole game end to end through the Game harness. Each test launches it, sends clicks,
 * keys, mouse moves and waits as text commands, and checks two outputs: the rendered screen text
 * and the JSON states and inputs that the simulator traces. Battles start with the bots button in
 * the hangar, and Fighting also waits for the fight phase. The draft helper reads the offered
 * cards off the screen and matches them by name against the card catalog, which is loaded once
 * from the resources. The simulator-exit check reads /proc, so that test needs a Linux host.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace ToDoBattle.Tests
{
    public class BattleTests
    {
        /// <summary>
        /// Parsed once per test process and shared with BattleViewTests, which reads its maps.
        /// </summary>
        internal static readonly JsonElement Catalog =
            JsonDocument.Parse(File.ReadAllText(Path.Combine(Game.Root, "src", "Resources", "DesktopCatalog.json"))).RootElement;

        /// <summary>A traced offline battle with the saved settings given.</summary>
        private static Game Battle(string prefs)
        {
            var game = new Game(Game.HomeWith(prefs), Game.Traced);
            // Returns without waiting, so callers wait for whichever phase or screen they need.
            game.Send("click Бой с ботами");
            return game;
        }

        private static Game Fighting(string prefs)
        {
            var game = Battle(prefs);
            // Commands sent after this fall in the fight and not in the countdown.
            game.WaitState(s => s.GetProperty("phase").GetString() == "fight", "the fight");
            return game;
        }

        private static JsonElement[] Inputs(Game game) =>
            game.Lines("trace.in").Select(l => JsonDocument.Parse(l).RootElement).Where(c => c.GetProperty("kind").GetString() == "input").ToArray();

        /// <summary>Clicks an offered card in the draft, an ability card where one is offered; returns its id.</summary>
        internal static string PickCard(Game game)
        {
            // The draft comes only after a round ends, hence the longer wait of 40.
            var screen = game.ScreenWith("Модернизация", 40);
            // Cutting the text at the heading keeps card names shown earlier on the screen from
            // counting as offered. The "\n" after each name makes a name match only where it ends
            // a line.
            screen = screen.Substring(screen.IndexOf("Модернизация"));
            var offered = Catalog.GetProperty("cards").EnumerateArray().Where(c => screen.Contains(c.GetProperty("name").GetString() + "\n")).ToArray();
            Assert.Equal(3, offered.Length);
            // FirstOrDefault on JsonElement gives default(JsonElement), whose ValueKind is
            // Undefined. That is why the next line checks ValueKind and falls back to the first
            // offered card.
            var card = offered.FirstOrDefault(c => c.GetProperty("slot").GetString() == "ability");
            if (card.ValueKind == JsonValueKind.Undefined) card = offered[0];
            game.Send("click " + card.GetProperty("name").GetString());
            // The id is returned because states and events name cards by id, not by name.
            return card.GetProperty("id").GetString();
        }

        [Fact]
        public void BattleStartsOnTheChosenArenaWithTheChosenBotsAndShowsTheHud()
        {
            using var game = Battle("{\"arena\":2,\"bots\":2}");
            // Waiting for any state makes sure trace.in has been written before its first line is
            // read.
            game.WaitState(s => true, "a state");
            var create = JsonDocument.Parse(game.Lines("trace.in").First()).RootElement;
            // Saved arena 2 is expected to start the map "depot" with the 2 saved bots.
            Assert.Equal("depot", create.GetProperty("map").GetString());
            Assert.Equal(2, create.GetProperty("bots").GetInt32());
            var screen = game.ScreenWith("РАУНД 1");
            Assert.Contains("Раунд 1  /  Депо", screen);
            game.WaitState(s => s.GetProperty("phase").GetString() == "fight", "the fight");
            // The trace holds the fight a moment before the client shows it: the banner must go.
            Game.Until(() => !(screen = game.Screen()).Contains("РАУНД 1"), "the countdown banner to go", 5);
            // Once the banner is gone, the HUD shows the dash ready, the armour line and the cars
            // still on the move.
            Assert.Contains("Рывок готов", screen);
            Assert.Contains(" / 100   БРОНЯ", screen);
            Assert.Contains("На ходу  3 / 3", screen);
        }

        [Fact]
        public void KeysMoveTheTankMouseFiresAndAimsAndSpaceDashes()
        {
            using var game = Fighting("{\"bots\":1}");
            var start = Game.Pilot(game.Latest());
            // The mouse sits at x 1270 while the pilot aims and fires, then moves to x 10. This is
            // why aim angles with cosines above .5 and below -.5 are both expected. W is held
            // first and RightArrow second, to move up and then right.
            game.Send("mouse 1270 360", "hold W", "hold Mouse0", "hold Mouse1", "press Space", "wait 0.3", "release W", "hold RightArrow", "mouse 10 360", "wait 0.3", "release RightArrow");
            // Waits for a dash line other than the ready "Рывок готов", which follows the dash.
            Assert.Contains("Рывок   ", game.ScreenWith("Рывок   "));
            var states = game.States();
            Assert.Contains(states, s => Game.Pilot(s).GetProperty("dashCd").GetSingle() > 0);
            // W must move the pilot more than 20 units toward smaller y in some state, and
            // RightArrow more than 20 toward larger x.
            Assert.Contains(states, s => Game.Pilot(s).GetProperty("y").GetSingle() < start.GetProperty("y").GetSingle() - 20);
            Assert.Contains(states, s => Game.Pilot(s).GetProperty("x").GetSingle() > start.GetProperty("x").GetSingle() + 20);
            Assert.Contains(states, s => s.GetProperty("events").EnumerateArray().Any(e => e.GetProperty("type").GetString() == "fire" && e.GetProperty("p").GetString() == "pilot"));
            Assert.Contains(states, s => s.GetProperty("shots").GetArrayLength() > 0);
            var aims = Inputs(game).Where(c => c.GetProperty("aim").GetBoolean()).Select(c => Math.Cos(c.GetProperty("angle").GetSingle())).ToArray();
            Assert.Contains(aims, cos => cos > .5);
            Assert.Contains(aims, cos => cos < -.5);
        }

        [Fact]
        public void MenuSendsANeutralInputAndTheHangarButtonEndsTheSimulator()
        {
            using var game = Fighting("{\"bots\":1}");
            game.Send("click Меню");
            var screen = game.ScreenWith("Меню матча");
            foreach (var text in new[] { "[Продолжить]", "[Выключить звук]", "[В ангар]" }) Assert.Contains(text, screen);
            // W is still held when Escape opens the menu. The last traced input must still be
            // neutral, with no movement and no fire.
            game.Send("click Продолжить", "wait 0.2", "hold W", "wait 0.3", "press Escape", "wait 0.3");
            game.ScreenWith("Меню матча");
            var last = Inputs(game).Last();
            Assert.Equal(0, last.GetProperty("y").GetSingle());
            Assert.False(last.GetProperty("fire").GetBoolean());
            game.Send("click В ангар");
            game.ScreenWith("Танчики");
            // Polls /proc for up to 5 until no process running offline.cjs has this game's Runtime
            // folder as its working directory.
            Game.Until(() => !Directory.GetDirectories("/proc").Any(p => Simulating(p, game)), "the simulator to end", 5);
        }

        private static bool Simulating(string process, Game game)
        {
            try
            {
                // Processes can end or be unreadable while being scanned, so any failure counts as
                // not simulating.
                return File.ReadAllText(Path.Combine(process, "cmdline")).Contains("offline.cjs")
                    && new DirectoryInfo(Path.Combine(process, "cwd")).LinkTarget == Path.Combine(game.Folder, "Runtime");
            }
            catch (Exception)
            {
                return false;
            }
        }

        [Fact]
        public void DraftOffersCardsAfterALostRoundAndThePickedAbilityWorksOnQ()
        {
            using var game = Battle("{\"bots\":1}");
            // With one bot the pilot loses round 1, and the draft that follows is where the card
            // is picked.
            string card = PickCard(game);
            var state = game.WaitState(s => s.GetProperty("round").GetInt32() == 2 && s.GetProperty("phase").GetString() == "fight", "round 2", 40);
            // The picked id must be among the pilot's cards in the round-2 fight state.
            Assert.Contains(card, Game.Pilot(state).GetProperty("cards").EnumerateArray().Select(c => c.GetString()));
            var entry = Catalog.GetProperty("cards").EnumerateArray().First(c => c.GetProperty("id").GetString() == card);
            Assert.Equal("ability", entry.GetProperty("slot").GetString());
            game.Send("press Q");
            // Q must produce an event whose type is the card id, fired by the pilot.
            game.WaitState(s => s.GetProperty("events").EnumerateArray().Any(e => e.GetProperty("type").GetString() == card && e.GetProperty("p").GetString() == "pilot"), "the ability");
            var name = entry.GetProperty("name").GetString();
            // The ability's name must start a HUD line after six spaces.
            Assert.Contains("\n      " + name, game.ScreenWith(name));
        }

        [Fact]
        public void ResultShowsTheWinnerAndScoresAndRematchStartsAtRoundOne()
        {
            using var game = Battle("{\"bots\":1}");
            var first = game.WaitState(s => s.GetProperty("phase").GetString() == "countdown", "the countdown");
            // The map of the first countdown must be one of the catalog's map ids.
            Assert.Contains(Catalog.GetProperty("maps").EnumerateArray(), m => m.GetProperty("id").GetString() == first.GetProperty("map").GetString());
            // Rounds 1 to 3 each end in a draft, and the waits reach rounds 2, 3 and 4. The result
            // screen after round 4 must then read 4 to 0 for the bot.
            for (int round = 1; round < 4; round++)
            {
                PickCard(game);
                game.WaitState(s => s.GetProperty("round").GetInt32() == round + 1, "round " + (round + 1), 40);
            }
            var screen = game.ScreenWith("МАТЧ ЗАВЕРШЁН", 60);
            Assert.Contains("Бот 1 побеждает", screen);
            Assert.Contains("Бот 1  4     Танкист  0", screen);
            Assert.Contains("[В ангар]", screen);
            // Counting the states first lets the check below look only at states traced after the
            // rematch click.
            int before = game.States().Count;
            game.Send("click Реванш");
            game.ScreenWith("РАУНД 1");
            Assert.Contains(game.States().Skip(before), s => s.GetProperty("round").GetInt32() == 1 && s.GetProperty("phase").GetString() == "countdown");
        }

        [Theory]
        [InlineData("dock")]
        [InlineData("depot")]
        public void SmokeRunPassesAndExitsWithZero(string map)
        {
            // No home folder, and the extra arguments ask for the smoke run on the given map. It
            // must print its pass marker within 150, exit with 0, and trace that map in its first
            // state.
            using var game = new Game(null, Game.Traced, "-battleSmoke", "-battleSmokeMap", map);
            game.WaitFor("BATTLE_SMOKE_PASS", 150);
            Assert.Equal(0, game.Exit());
            Assert.Equal(map, game.States().First().GetProperty("map").GetString());
        }

        [Theory]
        [InlineData("#!/bin/sh\necho broken >&2\nsleep 5\n", "Не удалось запустить симуляцию.")]
        [InlineData("", "Не удалось открыть игру. Проверьте установку.")]
        public void BrokenOrMissingSimulatorShowsTheNoticeAtTheHangar(string runtime, string notice)
        {
            // The second argument is passed as the runtime. A script that writes to stderr and
            // sleeps 5 must give the launch-failure notice, and an empty one the installation
            // notice, both on the hangar screen.
            using var game = new Game(null, runtime);
            game.Send("click Бой с ботами");
            Assert.Contains("Танчики", game.ScreenWith(notice));
        }
    }
}
