/*
 * Exercises the launcher button and its settings window through the host's drawn-control list,
 * simulated clicks and frames.
 */
using AlleTra;
using KSP.UI.Screens;
using UnityEngine;
using Xunit;

namespace OutOfFocus.Tests
{
    public class ToolbarTests
    {
        static ApplicationLauncherButton Launch(World world)
        {
            world.Root("Launcher").AddComponent<ApplicationLauncher>();
            world.Root("Toolbar").AddComponent<DiscoveryToolbar>();
            // Returns the single added button, or null when there is none or more than one.
            return ApplicationLauncher.Instance.Buttons.Count == 1 ? ApplicationLauncher.Instance.Buttons[0] : null;
        }

        /// <summary>
        /// Matches by prefix, so a drawn text may go on past its label; gives null when nothing
        /// matches, and Click then fails on its rect.
        /// </summary>
        static DrawnControl Drawn(string text) { return Host.Drawn.Find(control => control.text.StartsWith(text)); }

        static Vector2 Centre(Rect rect) { return new Vector2(rect.x + rect.width / 2, rect.y + rect.height / 2); }

        static void Click(string text)
        {
            Host.Click(Centre(Drawn(text).rect));
            // The click is handled during the next frame.
            Host.RunFrame();
        }

        [Fact]
        public void TheButtonOpensASettingsWindowWhoseControlsChangeTheSettingsUntilClosed()
        {
            using (var world = new World())
            {
                ApplicationLauncherButton button = Launch(world);
                Assert.Equal("OutOfFocus/Textures/ToolbarIcon", button.texture.name);
                button.Click();
                Host.RunFrame();
                Assert.Equal("Out of focus", Drawn("Out of focus").text);

                Click("Pixelated");
                Assert.False(world.Settings.blur);
                Click("Reduce detail");
                Assert.False(world.Settings.pixelation);
                // After Reduce detail, the Smooth control is drawn disabled; the click on it below
                // is still expected to set simpleSurface.
                Assert.False(Drawn("Smooth").enabled);
                Click("Smooth");
                Assert.True(world.Settings.simpleSurface);

                Click("Close");
                // Close takes one more frame to clear the window, which also leaves the button
                // off.
                Host.RunFrame();
                Assert.Empty(Host.Drawn);
                Assert.False(button.isOn);
            }
        }

        [Fact]
        public void ThePointerOverTheWindowLocksTheTrackingStationMap()
        {
            using (var world = new World())
            {
                Launch(world).Click();
                Host.RunFrame();
                // With the pointer at the window's centre, the lock named OutOfFocus.Toolbar holds
                // the tracking-station map lock; moving the pointer away releases it on the next
                // frame.
                Event.current.mousePosition = Centre(Drawn("Out of focus").rect);
                Host.RunFrame();
                Assert.Equal(ControlTypes.TRACKINGSTATION_MAPLOCK, InputLockManager.lockStack["OutOfFocus.Toolbar"]);
                Event.current.mousePosition = Vector2.zero;
                Host.RunFrame();
                Assert.False(InputLockManager.lockStack.ContainsKey("OutOfFocus.Toolbar"));
            }
        }

        [Fact]
        public void InFlightNoButtonIsAdded()
        {
            using (var world = new World(GameScenes.FLIGHT))
            {
                // In the FLIGHT scene Launch finds no button and returns null.
                Launch(world);
                Assert.Empty(ApplicationLauncher.Instance.Buttons);
            }
        }
    }
}
