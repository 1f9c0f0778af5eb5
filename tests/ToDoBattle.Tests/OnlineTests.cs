using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ToDoBattle.Tests
{
    [Collection("online")]
    public class OnlineTests
    {
        private readonly Server server;

        public OnlineTests(Server server) => this.server = server;

        /// <summary>
        /// Counts across the run's whole output, so a value only ever grows; tests compare it
        /// before and after an action.
        /// </summary>
        private static int Count(Game game, string text) => game.Output.Split('\n').Count(l => l.Contains(text));

        /// <summary>Opens a room, signing in through the browser where the client asks for it.</summary>
        private static Game Host(string home = null)
        {
            // Starts with an empty home unless one is given, so the first room creation always
            // goes through browser sign-in.
            var game = new Game(home);
            game.Send("click Играть с друзьями", "click Создать комнату");
            Server.Visit(game);
            game.ScreenWith("Сбор экипажей");
            return game;
        }

        private static string Code(Game game)
        {
            // The count taken first lets the wait tell a new copy from an earlier one, since
            // output keeps every Clipboard line.
            int before = Count(game, "Clipboard ");
            game.Send("click Скопировать приглашение");
            Game.Until(() => Count(game, "Clipboard ") > before, "the invitation");
            // Takes the newest Clipboard line, which is the invitation just copied.
            return game.Output.Split('\n').Last(l => l.StartsWith("Clipboard ")).Substring("Clipboard ".Length);
        }

        private static Game Guest(string code)
        {
            // The guest's saved pilot name is what the host's screen is later checked for.
            var guest = new Game(Game.HomeWith("{\"pilot\":\"Гость\"}"));
            guest.Send("click Играть с друзьями", "type   " + code, "click Войти по коду");
            Server.Visit(guest);
            return guest;
        }

        [Fact]
        public void SignInPairsThroughTheBrowserAndKeepsTheTokenForTheLaunch()
        {
            using var game = new Game();
            game.Send("click Играть с друзьями", "click Создать комнату");
            // The pairing code is the word after code= in the printed address.
            var code = Regex.Match(game.WaitFor("OpenURL "), "code=(\\w+)").Groups[1].Value;
            var screen = game.ScreenWith("Подтверди этот код");
            // The pairing code must appear on the screen on a line of its own, indented by six
            // spaces.
            Assert.Contains("\n      " + code + "\n", screen);
            System.Threading.Thread.Sleep(2500);
            Server.Visit(game);
            game.ScreenWith("Сбор экипажей");
            game.Send("click Выйти из комнаты");
            Assert.Contains("GarriZa · вход выполнен", game.ScreenWith("Комнаты"));
            game.Send("click Создать комнату");
            game.ScreenWith("Сбор экипажей");
            // A single OpenURL in the whole run shows that the second room was created with the
            // kept sign-in.
            Assert.Equal(1, Count(game, "OpenURL "));
        }

        [Fact]
        public void PairingCancelsWithTheButtonOrEscapeAndReportsAMissingServer()
        {
            using var game = new Game();
            game.Send("click Играть с друзьями", "click Создать комнату");
            game.ScreenWith("[Отмена]");
            game.Send("click Отмена");
            Assert.Contains("Комнаты", game.ScreenWith("Вход отменён."));
            game.Send("click Создать комнату");
            game.ScreenWith("[Отмена]");
            game.Send("press Escape");
            game.ScreenWith("Вход отменён.");
            // From here the shared server is down; the finally block restarts it even when the
            // assertion fails.
            server.Stop();
            try
            {
                game.Send("click Создать комнату");
                Assert.Contains("Комнаты", game.ScreenWith("GarriZa недоступен. Повторите вход позже."));
            }
            finally
            {
                server.Start();
            }
        }

        [Fact]
        public void HostStepsBotsAndArenaCopiesTheCodeAndLeavesTheRoomToTheGuest()
        {
            using var game = Host();
            var screen = game.ScreenWith("создатель");
            Assert.Contains("Танкист  ·  создатель", screen);
            // A lone 3 on an indented line is the room's starting value; after the two steps below
            // it becomes 4 and the arena Причал.
            Assert.Contains("\n              3\n", screen);
            game.Send("click › #1", "wait 0.3", "click › #2");
            screen = game.ScreenWith("Причал");
            Assert.Contains("\n              4\n", screen);
            var code = Code(game);
            Assert.Matches("^[0-9A-F]{6}$", code);
            // The guest joins before the host leaves, so the room still exists for the guest to
            // take over.
            using var guest = Guest(code);
            game.ScreenWith("Гость");
            game.Send("click Выйти из комнаты");
            game.ScreenWith("Комнаты");
            // Only 5 s are allowed for the start button to reach the guest once the host has left.
            Assert.Contains("[Начать бой]", guest.ScreenWith("Начать бой", 5));
        }

        [Fact]
        public void GuestJoinsByCodeAndTheHostStartsTheMatchForBoth()
        {
            using var host = Host();
            var code = Code(host);
            using var guest = Guest(code);
            Assert.Contains("Создатель выбирает арену и начинает бой.", guest.ScreenWith("Сбор экипажей"));
            // Screen prints anew, so this checks the guest's current screen for the start button.
            Assert.DoesNotContain("Начать бой", guest.Screen());
            host.ScreenWith("Гость");
            host.Send("click Начать бой");
            host.ScreenWith("РАУНД 1");
            guest.ScreenWith("РАУНД 1");
            guest.Send("click Меню");
            guest.ScreenWith("Меню матча");
            guest.Send("click В ангар");
            guest.ScreenWith("Комнаты");
            // A code that was never issued must return the guest to the rooms list with an error.
            guest.Send("type ZZZZZZ", "click Войти по коду");
            Assert.Contains("Комнаты", guest.ScreenWith("Комната не найдена."));
        }

        [Fact]
        public void MatchMenuCopiesTheInvitationAndOnlyTheHostHasTheRematch()
        {
            using var host = Host();
            var code = Code(host);
            using var guest = Guest(code);
            host.ScreenWith("Гость");
            // Two steps down with a pause between them bring the first setting to 1, which the
            // next line waits for.
            for (int i = 0; i < 2; i++) host.Send("click ‹ #1", "wait 0.3");
            host.ScreenWith("\n              1\n");
            host.Send("click Начать бой", "wait 0.5", "press Escape");
            host.ScreenWith("[Скопировать приглашение]");
            // Copying from the match menu must yield the same code as copying in the room.
            Assert.Equal(code, Code(host));
            host.Send("click Продолжить");
            // Loops once per round until the match ends, bounded only by the timeouts inside it.
            for (int round = 1; ; round++)
            {
                var shown = "";
                // Waits up to 60 s for the upgrade offer, the match end or the round-won banner.
                Game.Until(() => (shown = host.Screen()).Contains("Модернизация") || shown.Contains("МАТЧ ЗАВЕРШЁН") || shown.Contains("Раунд за тобой"), "the round's end", 60);
                if (shown.Contains("МАТЧ ЗАВЕРШЁН")) break;
                foreach (var player in new[] { host, guest })
                    if (player.Screen().Contains("Модернизация")) BattleTests.PickCard(player);
                Game.Until(() => !host.Screen().Contains("МЕЖДУ РАУНДАМИ"), "the next round", 20);
            }
            // Only the host's end screen offers the rematch; the guest gets just the way back to
            // the hangar.
            Assert.Contains("[Реванш]", host.ScreenWith("МАТЧ ЗАВЕРШЁН"));
            var ending = guest.ScreenWith("МАТЧ ЗАВЕРШЁН");
            Assert.DoesNotContain("Реванш", ending);
            Assert.Contains("[В ангар]", ending);
        }

        [Fact]
        public void DroppedConnectionRejoinsTheSameRoom()
        {
            using var game = Host();
            var code = Code(game);
            server.Command("drop");
            game.ScreenWith("Восстанавливаем соединение…");
            game.ScreenWith("Сбор экипажей");
            // An unchanged code shows that the client rejoined the same room instead of opening a
            // new one.
            Assert.Equal(code, Code(game));
        }

        [Fact]
        public void ExpiredSessionGoesHomeForgetsTheTokenAndPairsAgain()
        {
            using var game = Host();
            server.Command("expire");
            Assert.Contains("Комнаты", game.ScreenWith("Сессия истекла. Войдите в GarriZa снова."));
            game.Send("click Создать комнату");
            // The count reaches 2 because the first sign-in's OpenURL line is still in the output.
            Game.Until(() => Count(game, "OpenURL ") == 2, "pairing again");
            game.Send("quit");
            Assert.Equal(0, game.Exit());
            // A new launch on the same home must ask for sign-in again, which shows the refused
            // token was removed from disk and not only from memory.
            using var again = new Game(game.Home);
            again.Send("click Играть с друзьями", "click Создать комнату");
            again.WaitFor("OpenURL ");
        }

        [Fact]
        public void SignInIsKeptBetweenLaunchesUntilTheServerRefusesIt()
        {
            string home;
            // The block disposes the first player before the second launch uses the same home.
            using (var first = Host())
            {
                home = first.Home;
                first.Send("quit");
                Assert.Equal(0, first.Exit());
            }
            using (var second = new Game(home))
            {
                second.Send("click Играть с друзьями", "click Создать комнату");
                second.ScreenWith("Сбор экипажей");
                // No OpenURL shows that the second launch reused the sign-in saved by the first.
                Assert.Equal(0, Count(second, "OpenURL "));
            }
            server.Stop();
            server.Start();
            using var third = new Game(home);
            third.Send("click Играть с друзьями", "click Создать комнату");
            third.WaitFor("OpenURL ");
        }
    }
}
