/*
 * Drives the hangar screens end to end through Game: launching it, reading the screen text and
 * clicking buttons by their label. The tests check that the name, skin, arena, bot count and sound
 * switch are saved under the game's home folder and shown again after a relaunch with that home.
 * They also check that the help and rooms pages close and send the player back.
 */
using Xunit;

namespace ToDoBattle.Tests
{
    public class HangarTests
    {
        [Fact]
        public void HangarShowsThePilotAndTheExitButtonEndsWithZero()
        {
            using var game = new Game();
            var screen = game.ScreenWith("Танчики");
            // The default hangar shows the pilot "Танкист" with the skin "Песчаный", automatic
            // arena and 3 bots.
            foreach (var text in new[] { "TO DO BATTLE", "Танкист", "Песчаный  /  Автовыбор  /  Боты 3", "[Бой с ботами]",
                "[Играть с друзьями]", "[Настроить бой]", "[Звук включён]", "[Управление]", "[Выйти из игры]" })
                Assert.Contains(text, screen);
            game.Send("click Выйти из игры");
            Assert.Equal(0, game.Exit());
        }

        [Fact]
        public void SettingsChangeNameSkinArenaAndBotsAndSurviveARelaunch()
        {
            string home;
            using (var game = new Game())
            {
                home = game.Home;
                // A name of only spaces is refused, so the default pilot name stays.
                game.Send("click Настроить бой", "wait 0.2", "type   ", "click Готово", "wait 0.2");
                Assert.Contains("Танкист", game.ScreenWith("Танчики"));
                game.Send("click Настроить бой", "wait 0.2", "type Ас", "click › #1", "wait 0.1");
                game.Send("click › #2", "wait 0.1", "click › #2", "wait 0.1", "click › #2", "wait 0.1", "click › #2", "wait 0.1", "click › #2", "wait 0.1");
                // Three clicks down from 3 bots must show 1, so the count stops at 1. Nine clicks
                // up from 1 must show 8, and one click down from 8 gives the saved 7.
                for (int i = 0; i < 3; i++) game.Send("click ‹ #3", "wait 0.1");
                var screen = game.ScreenWith("Причал");
                Assert.Contains("Мятный", screen);
                // Appending "\n" lets the value match even when it ends the screen text.
                Assert.Contains("\n          1\n", screen + "\n");
                for (int i = 0; i < 9; i++) game.Send("click › #3", "wait 0.1");
                Assert.Contains("\n          8\n", game.ScreenWith("\n          8\n") + "\n");
                game.Send("click ‹ #3", "wait 0.1", "click Готово");
                Assert.Contains("Мятный  /  Причал  /  Боты 7", game.ScreenWith("Ас"));
                game.Send("quit");
                Assert.Equal(0, game.Exit());
            }
            // Relaunching with the same home reads back what the first run saved.
            using var again = new Game(home);
            var shown = again.ScreenWith("Танчики");
            Assert.Contains("Ас", shown);
            Assert.Contains("Мятный  /  Причал  /  Боты 7", shown);
        }

        [Fact]
        public void SoundButtonSwitchesAndStaysSwitchedAfterARelaunch()
        {
            string home;
            using (var game = new Game())
            {
                home = game.Home;
                game.Send("click Звук включён");
                game.ScreenWith("[Звук выключен]");
                game.Send("quit");
                Assert.Equal(0, game.Exit());
            }
            using var again = new Game(home);
            again.ScreenWith("[Звук выключен]");
            again.Send("click Звук выключен");
            again.ScreenWith("[Звук включён]");
        }

        [Fact]
        public void HelpListsTheSixControlsAndClosesWithTheButtonOrEscape()
        {
            using var game = new Game();
            game.Send("click Управление");
            var screen = game.ScreenWith("[Понятно]");
            // Each key name must stand on its own line, indented by eight spaces.
            foreach (var key in new[] { "W A S D", "ПКМ", "ЛКМ", "ПРОБЕЛ", "Q", "ESC" }) Assert.Contains("\n        " + key + "\n", screen);
            game.Send("click Понятно");
            Assert.DoesNotContain("Понятно", game.ScreenWith("Танчики"));
            // Escape must close the help page just as the button does.
            game.Send("click Управление", "wait 0.2", "press Escape", "wait 0.2");
            Assert.DoesNotContain("Понятно", game.Screen());
        }

        [Fact]
        public void RoomsPageOffersCodeAndRefusesAnEmptyCode()
        {
            using var game = new Game();
            game.Send("click Играть с друзьями");
            var screen = game.ScreenWith("Комнаты");
            foreach (var text in new[] { "<Код приглашения>", "[Создать комнату]", "[Войти по коду]", "[Назад]" }) Assert.Contains(text, screen);
            // A code of only spaces must be refused with a prompt, leaving the rooms page open.
            game.Send("type    ", "click Войти по коду");
            screen = game.ScreenWith("Введите код приглашения.");
            Assert.Contains("Комнаты", screen);
            // Escape and the back button must both return to the hangar.
            game.Send("press Escape", "wait 0.2");
            game.ScreenWith("Танчики");
            game.Send("click Играть с друзьями", "wait 0.2", "click Назад");
            game.ScreenWith("Танчики");
        }
    }
}
