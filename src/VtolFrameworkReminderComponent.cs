/*
 * After a new game starts or a save loads, waits 60 ticks, then posts a neutral letter if no
 * ThingDef uses the VTOL vehicle class or a subclass, and does this at most once per component
 * instance.
 */
using System.Linq;
using RimWorld;
using Verse;

namespace VTOLVehicle;

public class VtolFrameworkReminderComponent : GameComponent
{
    private const int CheckDelayTicks = 60;

    private bool pendingCheck;
    /// <summary>
    /// This field is not saved, so it blocks repeat checks only while this instance exists.
    /// </summary>
    private bool checkedThisSession;
    private int ticksUntilCheck;

    public VtolFrameworkReminderComponent(Game game)
    {
    }

    public override void LoadedGame()
    {
        base.LoadedGame();
        ScheduleCheck();
    }

    public override void StartedNewGame()
    {
        base.StartedNewGame();
        ScheduleCheck();
    }

    public override void GameComponentTick()
    {
        base.GameComponentTick();
        if (!pendingCheck)
        {
            return;
        }

        // Counts down only while a check is pending; when it reaches zero the check runs and is
        // marked done.
        ticksUntilCheck--;
        if (ticksUntilCheck > 0)
        {
            return;
        }

        pendingCheck = false;
        checkedThisSession = true;
        SendReminderIfNoVtolVehicles();
    }

    private void ScheduleCheck()
    {
        if (checkedThisSession)
        {
            return;
        }

        pendingCheck = true;
        ticksUntilCheck = CheckDelayTicks;
    }

    private static void SendReminderIfNoVtolVehicles()
    {
        // Matches defs whose thing class is VtolVehiclePawn or derives from it; defs with no thing
        // class are ignored.
        var hasVtolVehicle = DefDatabase<ThingDef>.AllDefsListForReading
            .Any(def => def?.thingClass is not null && typeof(VtolVehiclePawn).IsAssignableFrom(def.thingClass));
        if (hasVtolVehicle)
        {
            return;
        }

        Find.LetterStack?.ReceiveLetter(
            "VTOL_NoVehicleDefsLetterLabel".Translate(),
            "VTOL_NoVehicleDefsLetterText".Translate(),
            LetterDefOf.NeutralEvent);
    }
}
