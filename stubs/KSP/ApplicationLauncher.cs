// Stand-in for the game's toolbar (KSP.UI.Screens): buttons keep their callbacks, scenes and icon;
// SetTrue / SetFalse are the player's click.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KSP.UI.Screens
{
    public class ApplicationLauncher
    {
        [Flags]
        public enum AppScenes { NEVER = 0, SPACECENTER = 1, FLIGHT = 2, MAPVIEW = 4, VAB = 8, SPH = 16, TRACKSTATION = 32, ALWAYS = 63 }

        public static bool Ready;
        public static ApplicationLauncher Instance;
        readonly List<ApplicationLauncherButton> buttons = new List<ApplicationLauncherButton>();

        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover, Callback onHoverOut,
            Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            // onHover, onHoverOut, onEnable and onDisable are dropped here, so this stub never
            // calls them; the game's toolbar calls them on hover and when the button is enabled or
            // disabled.
            ApplicationLauncherButton b = new ApplicationLauncherButton
            { onTrue = onTrue, onFalse = onFalse, VisibleInScenes = visibleInScenes, texture = texture };
            buttons.Add(b);
            return b;
        }

        public void RemoveModApplication(ApplicationLauncherButton button) => buttons.Remove(button);

        /// <summary>The buttons the toolbar shows in the loaded scene.</summary>
        public List<ApplicationLauncherButton> Shown
        {
            get
            {
                AppScenes scene = HighLogic.LoadedScene == GameScenes.FLIGHT ? AppScenes.FLIGHT
                    : HighLogic.LoadedScene == GameScenes.TRACKSTATION ? AppScenes.TRACKSTATION : AppScenes.SPACECENTER;
                return buttons.FindAll(b => (b.VisibleInScenes & scene) != 0);
            }
        }
    }

    public class ApplicationLauncherButton
    {
        public Callback onTrue, onFalse;
        public ApplicationLauncher.AppScenes VisibleInScenes;
        public Texture texture;
        public bool IsOn { get; private set; }

        public void SetTrue(bool makeCall = true) { IsOn = true; if (makeCall && onTrue != null) onTrue(); }
        public void SetFalse(bool makeCall = true) { IsOn = false; if (makeCall && onFalse != null) onFalse(); }
    }
}
