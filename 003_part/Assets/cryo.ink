// The cryo ship: the story that InkHandler reads (a plain story file; see stubs/Ink).
-> start
=== start ===
# image: ship
The ship hums in the dark.
<Science> The reactor readings are stable.
<$Science> I agree with that.
<$charid2> I am awake too.
<nameDoctor> Welcome aboard, crew.
<teamAda> Ada here, reporting.
<same> Still Ada.
# loop: theme
{charName("active", 0)} is awake, {awakeCount} awake in all.
* <Leader> We go on.
    <Science> Following the leader.
    -> crew
* <Combat> We fight.
    -> crew

=== crew ===
~ kill("active", -1)
<Watch> {count("dead")} dead. # music: alarm
{aliveCount} alive, {awakeCount} awake. # sfx: hiss
* <Cryo> Time to sleep.
    -> years

=== years ===
~ died = lifeCycle()
Years pass. {died} died, {count("frozen")} asleep. # stop: 0.5 # image: stars
-> END

=== report ===
{charName("all", 1)}, {charAge("all", 1)}, {charPronoun("all", 1)}/{charPossessive("all", 1)}, traitor {charTraitor("all", 1)}, traitor at {getTraitor("all")}, state {stateOf("all", 0)}, active at {convertListId("all", "active", 1)}, {count("all")} in all.
~ kill("all", 5)
{charName("dead", 0)} is gone, state {stateOf("all", 1)}.
-> END
