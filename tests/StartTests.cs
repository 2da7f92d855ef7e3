/*
 * Checks that booting the game shows the lobby with three labelled fields and three buttons, and
 * that choosing to play alone closes the lobby and shows the in-game interaction hint.
 */
using Xunit;

namespace Courtyard.Tests
{
    public class StartTests : GameFixture
    {
        [Fact]
        public void LobbyScreenShowsFieldsAndButtonsThenPlayAloneShowsTheGameHint()
        {
            // The one-second wait lets the lobby screen build before it is captured.
            Boot();
            Run("wait 1");
            string lobby = Screen;
            foreach (string text in new[] { "label  Ваше имя", "label  IP хозяина комнаты", "label  Порт", "field 1", "field 2", "field 3",
                "button  Создать комнату", "button  Подключиться", "button  Играть одному" })
                Assert.Contains(text, lobby);
            Run("click Играть одному", "wait 2");
            // The room-creation button is gone, so the lobby is closed.
            Assert.DoesNotContain("Создать комнату", Screen);
            Assert.Contains("Наведи на предмет или свободное место скамейки · E — взаимодействовать", Screen);
            NoExceptions();
        }
    }
}
