// J9: the portal window, from E on the piece to the destination stored on the server.
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace AdvancedPortal.Tests
{
    /// <summary>
    /// Each test opens the window through Interact, reads its buttons from the private static root
    /// field, and clicks them as a player would.
    /// </summary>
    public class WindowTests
    {
        private static AdvancedPortalPiece Place(float x) => World.Build(new Vector3(x, 0f, 10f)).GetComponent<AdvancedPortalPiece>();

        private static Button[] Open(World world, AdvancedPortalPiece piece)
        {
            Assert.True(piece.Interact(world.Player, false, false));
            Assert.True(PortalWindow.IsOpen);
            // The buttons are read only after a frame has run since opening.
            EngineLoop.Frame();
            var root = (GameObject)AccessTools.Field(typeof(PortalWindow), "root").GetValue(null);
            return root.GetComponentsInChildren<Button>();
        }

        private static string Label(Button button) => button.GetComponentInChildren<TMP_Text>().text;

        [Fact]
        public void ChoosingAPortalInTheWindowLinksItOnTheServer()
        {
            using var world = new World();
            EngineLoop.Frame();
            AdvancedPortalPiece a = Place(0f), b = Place(30f);
            b.SetText("Far");

            Button[] buttons = Open(world, a);
            // The first button is "no destination"; the rest are the other portals, here only b.
            Assert.Equal(2, buttons.Length);
            Assert.Contains("no destination", Label(buttons[0]));
            Assert.Contains("Far", Label(buttons[1]));
            // a stands at x = 0 and b at x = 30, so the label shows 30 m.
            Assert.Contains("30 m", Label(buttons[1]));

            buttons[1].onClick.Invoke();
            // Clicking closes the window and stores the choice on a's ZDO on the server.
            Assert.False(PortalWindow.IsOpen);
            Assert.Equal(b.Id, World.Zdo(a.gameObject).GetZDOID(AdvancedPortals.TargetKey));
        }

        [Fact]
        public void BusyPortalsAreGreyedAndNoDestinationUnlinks()
        {
            using var world = new World();
            EngineLoop.Frame();
            AdvancedPortalPiece a = Place(0f), b = Place(10f), c = Place(20f);
            // b's window lists a and c; clicking button 2 links b to c, and c, unlinked until now,
            // leads back to b.
            Open(world, b)[2].onClick.Invoke();
            Assert.Equal(c.Id, b.Target);
            Assert.Equal(b.Id, c.Target);

            Button[] buttons = Open(world, a);
            Assert.True(buttons[0].interactable);
            Assert.True(buttons[0].GetComponent<PortalButtonTint>().Edge.activeSelf);
            // b and c are now linked to each other, so from a both are greyed: not clickable,
            // label tinted away from its colour and edge hidden.
            Assert.All(buttons.Skip(1), busy =>
            {
                Assert.False(busy.interactable);
                PortalButtonTint tint = busy.GetComponent<PortalButtonTint>();
                Assert.NotEqual(tint.Colour, tint.Label.color);
                Assert.False(tint.Edge.activeSelf);
            });

            // From c, the no-destination button unlinks both sides.
            Open(world, c)[0].onClick.Invoke();
            Assert.True(b.Target.IsNone());
            Assert.True(c.Target.IsNone());
        }

        [Fact]
        public void EscapeClosesTheWindowAndNotTheMenu()
        {
            using var world = new World();
            EngineLoop.Frame();
            Open(world, Place(0f));
            // The first Escape closes only the window, and the menu opens only on the second
            // press.
            Input.Press(KeyCode.Escape);
            EngineLoop.Frame();
            Assert.False(PortalWindow.IsOpen);
            Assert.False(Menu.IsVisible());

            Input.Press(KeyCode.Escape);
            EngineLoop.Frame();
            Assert.True(Menu.IsVisible());
        }

        [Fact]
        public void WhileOpenThePlayerTakesNoInputAndTheCursorIsFree()
        {
            using var world = new World();
            EngineLoop.Frame();
            // TakeInput is private on Player, so it is called by reflection.
            var takeInput = AccessTools.Method(typeof(Player), "TakeInput");
            Assert.True((bool)takeInput.Invoke(world.Player, null));
            Assert.Equal(CursorLockMode.Locked, ZCursor.LockState);

            Open(world, Place(0f));
            Assert.False((bool)takeInput.Invoke(world.Player, null));
            Assert.True(InventoryGui.IsVisible());
            Assert.Equal(CursorLockMode.None, ZCursor.LockState);
            Assert.True(ZCursor.Visible);
        }

        [Fact]
        public void ADestroyedPortalClosesItsWindow()
        {
            using var world = new World();
            EngineLoop.Frame();
            AdvancedPortalPiece a = Place(0f);
            Open(world, a);
            Object.Destroy(a.gameObject);
            // Two frames: Destroy takes effect at the end of the first, and the window has closed
            // by the second.
            EngineLoop.Frames(2);
            Assert.False(PortalWindow.IsOpen);
        }
    }
}
