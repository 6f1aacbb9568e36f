/*
 * Holds the settings for one aircraft effect: where it sits relative to the body, which mote,
 * fleck or effecter it uses, how often it repeats, and the flight states it shows in.
 */
using System.Collections.Generic;
using UnityEngine;
using Verse;

namespace VTOLVehicle
{
    public class AircraftEffectProperties
    {
        public AircraftEffectKind kind;
        public Vector2 localOffset = Vector2.zero;
        public float localAngle;
        public float scale = 1f;
        public ThingDef moteDef;
        public FleckDef fleckDef;
        public EffecterDef effecterDef;
        public int intervalTicks = 60;
        public bool applyAircraftScale = true;
        public List<VtolFlightState> states;

        public bool ActiveFor(VtolFlightState state)
        {
            // DepartingMap counts as Flying, so an effect limited to Flying stays on during
            // departure; a null or empty states list means every state.
            if (state == VtolFlightState.DepartingMap)
            {
                state = VtolFlightState.Flying;
            }

            return states == null || states.Count == 0 || states.Contains(state);
        }
    }
}
