/*
 * Loads the module from SubModule.xml with the console redirected into a string, then drives it as
 * the game would: campaign start, mission start, 0.25-second ticks, mount and dismount events and
 * player orders, asserting the formations, orders and scripted positions that result. xUnit builds
 * a new instance for each test, so every test loads the module afresh and starts with an empty
 * log. Battle clears the listeners the previous campaign left on the static OnMissionStartedEvent.
 * Tick(seconds) runs ceil(seconds / 0.25) frames, so 0.75 gives three frames and 5.25 gives
 * twenty-one.
 */
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using Xunit;
using static GamePart;
using static TaleWorlds.Core.FormationClass;

/// <summary>
/// Runs the module as the game joins it: SubModule.xml, CombatGroupStart, the campaign behaviour,
/// then the mission's start, ticks and mount events.
/// </summary>
public class CombatGroupTests : IDisposable
{
    /// <summary>
    /// Captures console output from the constructor on, including what the module prints while
    /// loading.
    /// </summary>
    readonly StringWriter log = new StringWriter();
    readonly MBSubModuleBase module;
    /// <summary>
    /// Behaviours of the campaign started last, whose listeners Dispose removes; it starts empty,
    /// so a test that never starts a campaign clears nothing.
    /// </summary>
    List<CampaignBehaviorBase> behaviors = new List<CampaignBehaviorBase>();

    public CombatGroupTests()
    {
        // Set before LoadModule; otherwise the load message would miss the log that
        // ModuleLoadShowsItsMessage checks.
        Console.SetOut(log);
        module = LoadModule(Path.Combine(AppContext.BaseDirectory, "SubModule.xml"));
    }

    /// <summary>Ends the campaign, so its listeners don't fire in the next one.</summary>
    public void Dispose() => behaviors.ForEach(b => CampaignEvents.OnMissionStartedEvent.ClearListeners(b));

    /// <summary>
    /// A starter that is not a CampaignGameStarter, used to show that the module adds no behaviour
    /// outside a campaign.
    /// </summary>
    class OtherStarter : IGameStarter { }

    /// <summary>
    /// The team AI type is set before StartMission, so the start handlers already see it.
    /// </summary>
    Mission Battle(MissionMode mode = MissionMode.Battle, Mission.MissionTeamAITypeEnum teamAI = Mission.MissionTeamAITypeEnum.FieldBattle)
    {
        // Otherwise the previous campaign's listeners would stay on the shared event and also be
        // invoked by StartMission.
        Dispose();
        behaviors = StartCampaign(module).CampaignBehaviors;
        Mission mission = NewMission(mode);
        mission.MissionTeamAIType = teamAI;
        StartMission();
        return mission;
    }

    static Formation Player(FormationClass formationClass) => Mission.Current.PlayerTeam.GetFormation(formationClass);
    static Agent Soldier(FormationClass formationClass, params MissionWeapon[] kit) => Spawn(Mission.Current.PlayerTeam, formationClass, "", kit);

    static Agent Rider(FormationClass formationClass, params MissionWeapon[] kit)
    {
        Agent rider = Soldier(formationClass, kit);
        rider.HasMount = true;
        return rider;
    }

    /// <summary>
    /// Gives the soldier a default scripted position, so a later null shows that the module dropped
    /// it and a non-null value shows that it was left.
    /// </summary>
    static void Script(Agent agent)
    {
        var position = new WorldPosition();
        agent.SetScriptedPosition(ref position, false, Agent.AIScriptedFrameFlags.GoToPosition);
    }

    /// <summary>
    /// One entry per agent, in order; null for an agent with no formation.
    /// </summary>
    static FormationClass?[] Classes(IEnumerable<Agent> agents) => agents.Select(a => a.Formation?.FormationIndex).ToArray();

    [Fact]
    public void ModuleLoadShowsItsMessage() => Assert.Equal("战斗分组加载！", log.ToString().Trim());

    [Fact]
    public void CampaignGetsOneBehaviourAndOtherGamesNone()
    {
        // A non-campaign game start followed by a mission start must attach no behaviour; only the
        // campaign start then yields exactly one, kept in behaviors so Dispose clears it.
        module.OnGameStart(new Game(), new OtherStarter());
        NewMission(MissionMode.Battle);
        StartMission();
        Assert.Empty(Mission.Current.MissionBehaviours);
        Assert.Single(behaviors = StartCampaign(module).CampaignBehaviors);
    }

    [Fact]
    public void MissionStartAttachesOneLogic()
    {
        Mission mission = Battle();
        // Its Mission must be this mission, which AddMissionBehaviour sets.
        Assert.Same(mission, Assert.Single(mission.MissionBehaviours).Mission);
    }

    [Theory]
    [InlineData(MissionMode.Battle, Mission.MissionTeamAITypeEnum.Siege, true)]
    [InlineData(MissionMode.Duel, Mission.MissionTeamAITypeEnum.FieldBattle, true)]
    [InlineData(MissionMode.Duel, Mission.MissionTeamAITypeEnum.Siege, false)]
    [InlineData(MissionMode.Deployment, Mission.MissionTeamAITypeEnum.FieldBattle, false)]
    public void BattleSetupOnlyInBattleOrNonSiegeDuel(MissionMode mode, Mission.MissionTeamAITypeEnum teamAI, bool active)
    {
        // Setup is expected in Battle mode with either team AI, and in Duel only with field-battle
        // AI; Deployment and a siege Duel get none, which leaves Line arrangements, Free riding
        // and the spent archer still in Ranged after eight frames.
        Battle(mode, teamAI);
        Agent archer = Soldier(Ranged, Bow, SpentArrows);
        Tick(2f);
        Assert.Equal(active, log.ToString().Contains("战斗分组开启"));
        Assert.Equal(active ? ArrangementOrder.ArrangementOrderEnum.ShieldWall : ArrangementOrder.ArrangementOrderEnum.Line, Player(Infantry).ArrangementOrder.OrderEnum);
        Assert.Equal(active ? ArrangementOrder.ArrangementOrderEnum.Loose : ArrangementOrder.ArrangementOrderEnum.Line, Player(Ranged).ArrangementOrder.OrderEnum);
        Assert.Equal(active ? RidingOrder.RidingOrderEnum.Mount : RidingOrder.RidingOrderEnum.Free, Player(HorseArcher).RidingOrder.OrderEnum);
        Assert.Equal(active ? Infantry : Ranged, archer.Formation.FormationIndex);
    }

    [Fact]
    public void OutOfAmmoMovesToInfantryOrCavalryAfterASecond()
    {
        Battle();
        // A foot archer and a horse archer with no arrows left, plus a foot archer with 30 arrows
        // that must stay.
        Agent[] archers = { Soldier(Ranged, Bow, SpentArrows), Rider(HorseArcher, Sword, Bow, SpentArrows), Soldier(Ranged, Bow, Arrows) };
        Tick(1f);
        // Four frames, one second, are not yet enough to move anyone.
        Assert.Equal(new FormationClass?[] { Ranged, HorseArcher, Ranged }, Classes(archers));
        Tick(0.25f);
        // The fifth frame moves the foot archer to Infantry and the mounted one to Cavalry.
        Assert.Equal(new FormationClass?[] { Infantry, Cavalry, Ranged }, Classes(archers));
    }

    [Fact]
    public void OutOfAmmoLeavesAloneMountsThePlayerTheUnformedAndCavalry()
    {
        Battle();
        Agent[] agents = { Soldier(Ranged, Bow, SpentArrows), Soldier(Ranged, Bow, SpentArrows), Soldier(Ranged, Bow, SpentArrows), Soldier(Cavalry, Bow, SpentArrows) };
        // A mount, a player-controlled soldier, one without a formation and an out-of-ammo soldier
        // already in Cavalry must all keep their formation through five frames.
        agents[0].IsMount = true;
        agents[1].IsPlayerControlled = true;
        agents[2].Formation = null;
        Tick(1.25f);
        Assert.Equal(new FormationClass?[] { Ranged, Ranged, null, Cavalry }, Classes(agents));
    }

    /// <summary>The fifth soldier is the player's and the sixth has no formation: both are left alone.</summary>
    static void AssertRegroups(Action<Agent> raise, Agent[] agents, params FormationClass?[] expected)
    {
        agents[4].IsPlayerControlled = true;
        agents[5].Formation = null;
        foreach (Agent agent in agents)
        {
            Script(agent);
            raise(agent);
        }
        Assert.Equal(expected, Classes(agents));
        // Only the third soldier and the two left-alone ones may keep their scripted positions.
        Assert.Equal(new[] { false, false, true, false, true, true }, agents.Select(a => a.ScriptedPosition != null));
    }

    [Fact]
    public void DismountRegroupsAndDropsScriptedPositions()
    {
        Battle();
        // On dismount, the sword rider in Cavalry goes to Infantry and the bow rider in
        // HorseArcher goes to Ranged, while those already in Ranged or Infantry stay.
        AssertRegroups(Dismount, new[] { Rider(Cavalry, Sword), Rider(HorseArcher, Bow, Arrows), Rider(Ranged, Bow, Arrows), Rider(Infantry, Sword), Rider(Cavalry), Rider(Cavalry) },
            Infantry, Ranged, Ranged, Infantry, Cavalry, null);
    }

    [Fact]
    public void MountRegroupsAndDropsScriptedPositions()
    {
        Battle();
        // On mount, the sword soldier in Infantry goes to Cavalry, the bow carriers go to
        // HorseArcher and the sword carrier in HorseArcher goes to Cavalry.
        AssertRegroups(Mount, new[] { Soldier(Infantry, Sword), Soldier(Ranged, Bow, Arrows), Soldier(Cavalry, Bow, Arrows), Soldier(HorseArcher, Sword), Soldier(Infantry), Soldier(Infantry) },
            Cavalry, HorseArcher, HorseArcher, Cavalry, Infantry, null);
    }

    [Fact]
    public void RemannedFormationFollowsTheLeader()
    {
        Mission mission = Battle();
        Agent leader = mission.PlayerTeam.Leader = Soldier(Ranged, Bow, Arrows);
        Agent rider = Rider(Cavalry, Sword), spearman = Soldier(Infantry, Spear);
        // Twenty-one frames take the mission past five seconds; dismounting the only rider empties
        // Cavalry and mounting the spearman refills it, which must give it a FollowMe order on the
        // team leader.
        Tick(5.25f);
        Dismount(rider);
        Mount(spearman);
        Assert.Equal(OrderType.FollowMe, Player(Cavalry).MovementOrder.OrderType);
        Assert.Same(leader, Player(Cavalry).MovementOrder.TargetAgent);
    }

    [Fact]
    public void RemannedFormationWaitsFiveSecondsChargesInDeploymentAndShrinkingKeepsOrders()
    {
        Battle();
        Agent rider = Rider(Cavalry, Sword), spearman = Soldier(Infantry, Spear);
        // Nineteen frames stay under five seconds, so the same refill must leave the movement
        // order at None.
        Tick(4.75f);
        Dismount(rider);
        Mount(spearman);
        Assert.Equal(OrderType.None, Player(Cavalry).MovementOrder.OrderType);

        Mission mission = Battle();
        Agent[] riders = { Rider(Cavalry, Sword), Rider(Cavalry, Sword) };
        spearman = Soldier(Infantry, Spear);
        Tick(5.25f);
        // Switched to Deployment after the frames have run, so the refilled formation is expected
        // to charge instead of following.
        mission.Mode = MissionMode.Deployment;
        Dismount(riders[0]);
        // Losing one of two riders only shrinks Cavalry, which must leave its order untouched.
        Assert.Equal(OrderType.None, Player(Cavalry).MovementOrder.OrderType);
        Dismount(riders[1]);
        Mount(spearman);
        Assert.Equal(OrderType.Charge, Player(Cavalry).MovementOrder.OrderType);
    }

    [Fact]
    public void ShieldWallPlacesSerpentineRowsAndEnforcesShieldDirections()
    {
        Mission mission = Battle();
        // With the default direction (0, 1), the front row lies on y = 20 and the rows run toward
        // -y.
        Player(Infantry).OrderPosition = new WorldPosition(mission.Scene, new Vec3(10f, 20f, 0f));
        Agent[] wall = Enumerable.Range(0, 8).Select(_ => Soldier(Infantry, Sword, LargeShield)).ToArray();
        Tick(0.75f);
        // 8 soldiers make 2 rows of 4, at x index -1.5 to 1.5 by xInterval, the rear row yInterval back and running back.
        float[] x = { -1.2f, -0.4f, 0.4f, 1.2f, 1.2f, 0.4f, -0.4f, -1.2f };
        for (int i = 0; i < wall.Length; i++)
        {
            Assert.Equal(10f + x[i], wall[i].ScriptedPosition!.Value.AsVec2.x, 3);
            // The rear row is 1.4 behind the front one: 20 - 1.4 = 18.6.
            Assert.Equal(i < 4 ? 20f : 18.6f, wall[i].ScriptedPosition!.Value.AsVec2.y, 3);
        }
        // Cleared on purpose, since one more frame must set it again; after that frame the front
        // row all defends down, and in the rear row the ends defend right and left and the middle
        // two defend up.
        wall[0].EnforceShieldUsage = Agent.UsageDirection.None;
        Tick(0.25f);
        Assert.Equal(new[] { Agent.UsageDirection.DefendDown, Agent.UsageDirection.DefendDown, Agent.UsageDirection.DefendDown, Agent.UsageDirection.DefendDown,
            Agent.UsageDirection.DefendRight, Agent.UsageDirection.DefendUp, Agent.UsageDirection.DefendUp, Agent.UsageDirection.DefendLeft }, wall.Select(a => a.EnforceShieldUsage));
    }

    [Fact]
    public void ShieldWallRowCountGrowsAtItsThresholds()
    {
        // Rows are counted as distinct y values rounded to hundredths, and they step up between 3
        // and 4, 10 and 11, 120 and 121, and 200 and 201 soldiers.
        foreach ((int soldiers, int rows) in new[] { (3, 1), (4, 2), (10, 2), (11, 3), (120, 3), (121, 4), (200, 4), (201, 5) })
        {
            Battle();
            Agent[] wall = Enumerable.Range(0, soldiers).Select(_ => Soldier(Infantry, LargeShield)).ToArray();
            Tick(0.75f);
            Assert.Equal(rows, wall.Select(a => MathF.Round(a.ScriptedPosition!.Value.AsVec2.y, 2)).Distinct().Count());
        }
    }

    [Fact]
    public void ShieldWallSortsByWeaponAndLinesUpRearSoldiersBehindNearOnes()
    {
        Battle();
        Agent oneHanded = Soldier(Infantry, Sword), twoHanded = Soldier(Infantry, Greatsword), polearm = Soldier(Infantry, Spear),
            smallShield = Soldier(Infantry, Sword, SmallShield), largeShield = Soldier(Infantry, Sword, LargeShield);
        // The polearm stands near the origin and the small shield far off at x = 100, while the
        // others stay at (0, 0).
        polearm.Position = new Vec3(5f, 5f, 0f);
        smallShield.Position = new Vec3(100f, 0f, 0f);
        Tick(0.75f);
        // 2 rows of 3: large shield, small shield, polearm in front; the two-handed soldier lines up
        // behind the polearm, near the formation; the one behind the far small shield takes its spot.
        Vec2[] expected = { new Vec2(-0.8f, 0f), new Vec2(0f, 0f), new Vec2(0.8f, 0f), new Vec2(5f, 3.6f), new Vec2(0f, -1.4f) };
        // No order position was set, so the slots centre on (0, 0) with the front row at x = -0.8,
        // 0 and 0.8; the two-handed soldier goes 1.4 behind the polearm's own spot (5 - 1.4 =
        // 3.6), and the one-handed soldier 1.4 behind the small shield's slot.
        Agent[] sorted = { largeShield, smallShield, polearm, twoHanded, oneHanded };
        for (int i = 0; i < sorted.Length; i++)
        {
            Assert.Equal(expected[i].x, sorted[i].ScriptedPosition!.Value.AsVec2.x, 3);
            Assert.Equal(expected[i].y, sorted[i].ScriptedPosition!.Value.AsVec2.y, 3);
        }
    }

    [Fact]
    public void ShieldWallReleasesFormationsChargingOrInAnotherArrangement()
    {
        Battle();
        Agent soldier = Soldier(Infantry, LargeShield);
        Tick(0.75f);
        Assert.NotNull(soldier.ScriptedPosition);
        // A Charge movement order must release the wall, and the default, empty order must bring
        // it back.
        Player(Infantry).MovementOrder = MovementOrder.MovementOrderCharge;
        Tick(0.75f);
        Assert.Null(soldier.ScriptedPosition);
        Player(Infantry).MovementOrder = new MovementOrder();
        Tick(0.75f);
        Assert.NotNull(soldier.ScriptedPosition);
        // A Loose arrangement releases the wall as well.
        Player(Infantry).ArrangementOrder = ArrangementOrder.ArrangementOrderLoose;
        Tick(0.75f);
        Assert.Null(soldier.ScriptedPosition);
    }

    [Fact]
    public void PlayerChargeOrderReleasesTheShieldWall()
    {
        Mission mission = Battle();
        Agent soldier = Soldier(Infantry, LargeShield);
        Tick(0.75f);
        // IssueOrder must release the wall during the call, with no frame run.
        mission.PlayerTeam.PlayerOrderController.IssueOrder(OrderType.Charge, Player(Infantry));
        Assert.Null(soldier.ScriptedPosition);
    }

    [Fact]
    public void OtherOrdersReleaseOnlyWhenTheyBreakTheWallAndTransferReleasesFromTheFirstBreak()
    {
        Mission mission = Battle();
        // Cavalry is given a shield wall too.
        Player(Cavalry).ArrangementOrder = ArrangementOrder.ArrangementOrderShieldWall;
        Agent infantryman = Soldier(Infantry, LargeShield), archer = Soldier(Ranged, Bow, Arrows), cavalryman = Soldier(Cavalry, LargeShield);
        Tick(0.75f);
        // FollowMe must leave the infantry wall in place.
        mission.PlayerTeam.PlayerOrderController.IssueOrder(OrderType.FollowMe, Player(Infantry));
        Assert.NotNull(infantryman.ScriptedPosition);
        // Transfer on Infantry must leave the infantry wall but release the cavalry soldier;
        // FormDeep then releases the infantry.
        mission.PlayerTeam.PlayerOrderController.IssueOrder(OrderType.Transfer, Player(Infantry));
        Assert.NotNull(infantryman.ScriptedPosition);
        Assert.Null(cavalryman.ScriptedPosition);
        mission.PlayerTeam.PlayerOrderController.IssueOrder(OrderType.FormDeep, Player(Infantry));
        Assert.Null(infantryman.ScriptedPosition);
    }
}
