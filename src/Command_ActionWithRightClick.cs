/*
 * A gizmo command that runs one action on left click, a different one on right click, and a third
 * while the mouse hovers over it.
 */
using System;
using RimWorld;
using UnityEngine;
using Verse;

namespace VTOLVehicle
{
    public class Command_ActionWithRightClick : Command
    {
        public Action action;
        public Action rightClickAction;
        public Action mouseoverAction;

        public override void ProcessInput(Event ev)
        {
            base.ProcessInput(ev);
            // Button 1 is Unity's right mouse button; returning here keeps the left-click action
            // from also running.
            if (ev.button == 1)
            {
                rightClickAction?.Invoke();
                return;
            }

            action?.Invoke();
        }

        public override void GizmoUpdateOnMouseover()
        {
            mouseoverAction?.Invoke();
        }
    }
}
