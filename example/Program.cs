// Plays the game's part for one small field battle and prints what a player would see change.
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using static GamePart;

// The first argument, when given, is the path of SubModule.xml; otherwise the copy beside the
// executable is read.
MBSubModuleBase module = LoadModule(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "SubModule.xml"));
// The count is how many behaviours the module's OnGameStart put on the starter; StartCampaign has
// already called RegisterEvents on each of them.
Console.WriteLine($"campaign behaviours: {StartCampaign(module).CampaignBehaviors.Count}");

Mission mission = NewMission(MissionMode.Battle);
Team player = mission.PlayerTeam, enemy = mission.Teams[1];
// The leader is added to the mission without a formation, so Show, which walks formations, never
// lists it.
player.Leader = new Agent(player, new MissionEquipment()) { Name = "player", IsPlayerControlled = true, HasMount = true };
mission.Agents.Add(player.Leader);
MissionWeapon[][] kits = { new[] { Sword }, new[] { Greatsword }, new[] { Spear }, new[] { Sword, SmallShield }, new[] { Sword, LargeShield }, new[] { Sword }, new[] { Spear, SmallShield }, new[] { Sword, LargeShield } };
Agent[] infantry = kits.Select((kit, i) => Spawn(player, FormationClass.Infantry, $"infantry{i}", kit)).ToArray();
// Spreads the eight infantry one unit apart along y = -1, from x = -4 to x = 3.
for (int i = 0; i < infantry.Length; i++) infantry[i].Position = new Vec3(i - 4f, -1f, 0f);
Spawn(player, FormationClass.Ranged, "archer", Bow, Arrows);
// Same kit as the archer above, but with zero arrows.
Spawn(player, FormationClass.Ranged, "spent archer", Bow, SpentArrows);
Agent rider = Spawn(player, FormationClass.Cavalry, "rider", Sword, SmallShield);
rider.HasMount = true;
Formation enemyInfantry = enemy.GetFormation(FormationClass.Infantry);
// The enemy infantry is given a shield wall at (0, 30) facing -y, toward the player's infantry,
// and its five soldiers stand at x = 0 to 4.
enemyInfantry.ArrangementOrder = ArrangementOrder.ArrangementOrderShieldWall;
enemyInfantry.OrderPosition = new WorldPosition(mission.Scene, new Vec3(0f, 30f, 0f));
enemyInfantry.Direction = new Vec2(0f, -1f);
for (int i = 0; i < 5; i++) Spawn(enemy, FormationClass.Infantry, $"enemy{i}", Sword, LargeShield).Position = new Vec3(i, 30f, 0f);

StartMission();
Console.WriteLine($"mission behaviours: {string.Join(", ", mission.MissionBehaviours.Select(behaviour => behaviour.GetType().Name))}");
Show("after the start");
// Each Tick runs whole 0.25-second frames, so Tick(3f) is twelve frames.
Tick(3f);
Show("after 3 seconds");
Tick(3f);
// Mount and Dismount reach the behaviours at once, between ticks, and the one-second Tick after
// them runs frames on the changed formations.
Dismount(rider);
Mount(infantry[2]);
Tick(1f);
Show("after 7 seconds, the rider dismounted and infantry2 mounted");
// The order passes through the team's OrderController, whose listeners see it during the call,
// with no tick.
player.PlayerOrderController.IssueOrder(OrderType.Charge, player.GetFormation(FormationClass.Infantry));
Show("after the player orders the infantry to charge");

// Prints each team's formations that have soldiers, with their riding, arrangement and movement
// orders, then each soldier; a target point and the enforced shield direction appear only for
// soldiers that have a scripted position.
void Show(string when)
{
    Console.WriteLine($"-- {when}");
    foreach (Team team in mission.Teams)
        foreach (Formation formation in team.FormationsIncludingSpecial)
        {
            MovementOrder order = formation.MovementOrder;
            Console.WriteLine($"{(team.IsPlayerTeam ? "player" : "enemy")} {formation.FormationIndex}: riding {formation.RidingOrder.OrderEnum}, "
                + $"arrangement {formation.ArrangementOrder.OrderEnum}, movement {order.OrderType} {order.TargetAgent?.Name}");
            formation.ApplyActionOnEachUnit(agent => Console.WriteLine(agent.ScriptedPosition is WorldPosition position
                ? $"  {agent.Name} goes to ({position.AsVec2.x:0.0}, {position.AsVec2.y:0.0}), shield {agent.EnforceShieldUsage}" : $"  {agent.Name}"));
        }
}
