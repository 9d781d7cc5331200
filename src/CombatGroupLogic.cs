/*
 * Mission logic that keeps soldiers in formations matching their mount and ammo state, and places
 * shield-wall soldiers by hand, in Battle-mode missions and in Duel-mode missions outside siege
 * team AI. AfterStart decides activation and sets up the player team's formations. OnMissionTick
 * then runs an ammo check about once a second and a shield-wall layout about twice a second, and
 * pushes shield directions on every tick. UpdateArrangement rebuilds the shared
 * shieldWallAgentDirs list on each layout pass, and UpdateAgentShieldDir reads that list on every
 * tick. Mount, dismount and unit-count events, and the player's orders, move agents between
 * formations, issue movement orders or release scripted positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace CombatGroup
{
    class CombatGroupLogic : MissionLogic
    {
        /// <summary>
        /// Seconds since the last ammo check. It is reset to zero once it passes 1, so the check
        /// runs on the first tick after each full second, e.g. at 1.2 s with 0.3 s ticks.
        /// </summary>
        private float timer_CheckAmmo = 0f;
        /// <summary>
        /// Grows only until it reaches 6 and is never reset. OnUnitCountChanged acts only after it
        /// passes 5, so unit-count changes in roughly the first five seconds are ignored.
        /// </summary>
        private float timer_CheckUnitCount = 0f;
        /// <summary>
        /// Seconds since the last shield-wall layout pass; reset to zero once it passes 0.5.
        /// </summary>
        private float timer_CheckArrangement = 0f;

        /// <summary>
        /// When false, every tick returns at once and neither the order handler nor the unit-count
        /// handler is attached.
        /// </summary>
        private bool active;

        /// <summary>
        /// AfterStart sets all three flags together, so they are either all true or all false.
        /// </summary>
        private bool activeCheckMount;
        private bool activeCheckAmmo;
        private bool activeCheckArrangement;


        // Misc.
        private bool[] formationIsEmpty;
        


        // Arrangement.
        private ArrangementData arrangementData;
        /// <summary>
        /// Holds one dictionary per shield-wall formation laid out in the last UpdateArrangement
        /// pass. Each dictionary maps a placed agent to the shield direction enforced on it every
        /// tick.
        /// </summary>
        private List<Dictionary<Agent, Agent.UsageDirection>> shieldWallAgentDirs;


        /// <summary>
        /// Init_CheckArrangement has to run here, before the first tick, because UpdateArrangement
        /// and UpdateAgentShieldDir iterate shieldWallAgentDirs, which stays null until then.
        /// </summary>
        public override void AfterStart()
        {
            base.AfterStart();

            // Only apply in siege battles, field battles and arena battles.
            if (Mission.Current.Mode == MissionMode.Battle 
                || (Mission.Current.Mode == MissionMode.Duel
                && Mission.MissionTeamAIType != Mission.MissionTeamAITypeEnum.Siege)) 
            {
                activeCheckMount = true;
                activeCheckArrangement = true;
                activeCheckAmmo = true;
            }

            active = activeCheckMount || activeCheckAmmo || activeCheckArrangement;
            if (active)
            {
                Init();
                if (activeCheckMount) Init_Mount();
                if (activeCheckAmmo) Init_CheckAmmo();
                if (activeCheckArrangement) Init_CheckArrangement();
            }
        }


        /// <summary>
        /// Timers add the frame's dt and are reset to zero rather than reduced by their interval,
        /// so any overshoot past the interval is dropped each cycle.
        /// </summary>
        public override void OnMissionTick(float dt)
        {
            base.OnMissionTick(dt);

            if (!active) return;

            timer_CheckAmmo += dt;
            timer_CheckArrangement += dt;
            // Stops growing at 6, since only the greater-than-5 test in OnUnitCountChanged reads
            // it.
            if (timer_CheckUnitCount < 6f) timer_CheckUnitCount += dt;

            if (timer_CheckAmmo > 1f)
            {
                if (activeCheckAmmo) CheckAmmo();
                timer_CheckAmmo = 0f;
            }

            if (timer_CheckArrangement > 0.5f)
            {
                if (activeCheckArrangement) UpdateArrangement();
                timer_CheckArrangement = 0f;
            }
            // Directions are pushed on every tick, not only on the half-second layout passes, from
            // the dictionaries built by the latest UpdateArrangement.
            if (activeCheckArrangement) UpdateAgentShieldDir();
        }


        private void Init()
        {

            // Only the player team's formations, including special and empty ones, get these
            // default orders and the unit-count handler; other teams keep their own orders.
            foreach (Formation formation in Mission.PlayerTeam.FormationsIncludingSpecialAndEmpty)
            {
                formation.RidingOrder = RidingOrder.RidingOrderMount;

                // Infantry starts in shield wall, which makes it eligible for the hand layout in
                // UpdateArrangement; Ranged starts loose.
                if (formation.FormationIndex == FormationClass.Infantry) formation.ArrangementOrder = ArrangementOrder.ArrangementOrderShieldWall;
                else if (formation.FormationIndex == FormationClass.Ranged) formation.ArrangementOrder = ArrangementOrder.ArrangementOrderLoose;

                formation.OnUnitCountChanged += OnUnitCountChanged;
            }

            // Holds one flag per formation, sized from the same collection, with every flag
            // starting false. CheckAmmo fills it by enumeration position, while OnUnitCountChanged
            // reads and writes it by formation.Index.
            formationIsEmpty = new bool[Mission.PlayerTeam.FormationsIncludingSpecialAndEmpty.Count];

            InformationManager.DisplayMessage(new InformationMessage(
                "战斗分组开启" 
                ));
        }


        private void Init_Mount()
        {

        }
        private void Init_CheckAmmo()
        {

        }

        /// <summary>
        /// Subscribes to the player's order controller only, so orders given to other teams never
        /// reach OnOrderIssued.
        /// </summary>
        private void Init_CheckArrangement()
        {
            arrangementData = new ArrangementData();
            shieldWallAgentDirs = new List<Dictionary<Agent, Agent.UsageDirection>>();
            Mission.PlayerTeam.PlayerOrderController.OnOrderIssued += OnOrderIssued;
        }

        /// <summary>
        /// Scans every agent in the mission, of every team, not only the player's.
        /// </summary>
        private void CheckAmmo()
        {
            WeaponComponentData proj;

            foreach (Agent agent in Mission.Agents)
            {
                // Picks riders and foot soldiers, but not horses or the player, whose formation is
                // neither Infantry nor Cavalry; that covers Ranged, HorseArcher and every other
                // class.
                if (!agent.IsMount && !agent.IsPlayerControlled && agent.Formation != null && agent.Formation.FormationIndex != FormationClass.Infantry && agent.Formation.FormationIndex != FormationClass.Cavalry)
                {    
                    // Checks slots 0 to 4. Any ranged weapon without ammo triggers the move, even
                    // when another slot holds a ranged weapon that still has ammo, and break ends
                    // the scan once the agent is moved.
                    for (int j = 0; j < 5; j++)
                    {
                        if (agent.Equipment[j].IsAnyRanged(out proj))
                        {
                            if (!agent.Equipment.HasAmmo(proj))
                            {
                                // Mounted agents go to their own team's Cavalry formation and foot
                                // agents to its Infantry formation.
                                if (agent.HasMount) agent.Formation = agent.Team.GetFormation(FormationClass.Cavalry);
                                else agent.Formation = agent.Team.GetFormation(FormationClass.Infantry);
                                break;
                            }
                        }
                    }
                }
            }

            // Refreshes the player team's empty flags after the moves above, using enumeration
            // position as the slot.
            int index = 0;
            foreach (Formation formation in Mission.PlayerTeam.FormationsIncludingSpecialAndEmpty)
            {
                formationIsEmpty[index] = formation.CountOfUnitsWithoutDetachedOnes == 0;
                index++;
            }
        }

        /// <summary>
        /// Moves a rider who has just lost the mount into the matching foot formation: Cavalry goes
        /// to Infantry and HorseArcher to Ranged.
        /// </summary>
        public override void OnAgentDismount(Agent agent)
        {
            base.OnAgentDismount(agent);
            if (!activeCheckMount) return;
            if (!agent.IsMount && !agent.IsPlayerControlled && agent.Formation != null)
            {
                if (agent.Formation.FormationIndex == FormationClass.Cavalry) agent.Formation = agent.Team.GetFormation(FormationClass.Infantry);
                else if (agent.Formation.FormationIndex == FormationClass.HorseArcher) agent.Formation = agent.Team.GetFormation(FormationClass.Ranged);
                else
                {
                    // For any other formation, any slot holding ammo sends the agent to Ranged,
                    // otherwise to Infantry. For example, a dismounted rider in Ranged with a
                    // quiver stays in Ranged, while one with no ammo item goes to Infantry.
                    for (int i = 0; i < 5; i++)
                    {
                        if (agent.Equipment[i].IsAnyAmmo())
                        {
                            agent.Formation = agent.Team.GetFormation(FormationClass.Ranged);
                            return;
                        }
                    }
                    agent.Formation = agent.Team.GetFormation(FormationClass.Infantry);
                }
                // Releases any scripted slot from the hand layout, so the agent is not held at a
                // position assigned under its old formation.
                if (activeCheckArrangement) agent.DisableScriptedMovement();
            }
        }

        /// <summary>
        /// Mirrors OnAgentDismount: Infantry goes to Cavalry and Ranged to HorseArcher; any other
        /// formation goes to HorseArcher when some slot holds ammo, otherwise to Cavalry.
        /// </summary>
        public override void OnAgentMount(Agent agent)
        {
            base.OnAgentMount(agent);
            if (!activeCheckMount) return;
            if (!agent.IsMount && !agent.IsPlayerControlled && agent.Formation != null)
            {
                if (agent.Formation.FormationIndex == FormationClass.Infantry) agent.Formation = agent.Team.GetFormation(FormationClass.Cavalry);
                else if (agent.Formation.FormationIndex == FormationClass.Ranged) agent.Formation = agent.Team.GetFormation(FormationClass.HorseArcher);
                else
                {
                    for (int i = 0; i < 5; i++)
                    {
                        if (agent.Equipment[i].IsAnyAmmo())
                        {
                            agent.Formation = agent.Team.GetFormation(FormationClass.HorseArcher);
                            return;
                        }
                    }
                    agent.Formation = agent.Team.GetFormation(FormationClass.Cavalry);
                }
                if (activeCheckArrangement) agent.DisableScriptedMovement();
            }
        }

        /// <summary>
        /// Tracks when a player formation becomes empty and gives it a movement order when its
        /// first unit arrives afterwards.
        /// </summary>
        private void OnUnitCountChanged(Formation formation)
        {
            if (timer_CheckUnitCount > 5f && formation.Team.IsPlayerTeam)
            {
                if (formation.CountOfUnitsWithoutDetachedOnes == 0)
                {
                    formationIsEmpty[formation.Index] = true;
                    return;
                }
                else if (formation.CountOfUnitsWithoutDetachedOnes == 1)
                {
                    // Only the change from empty to exactly one unit triggers the order. The flag
                    // stays true until a count of two or more clears it, so empty, then one unit
                    // (order given), then two units (flag false).
                    if (formationIsEmpty[formation.Index])
                    {
                        // Outside deployment the formation follows the team leader; during
                        // deployment it is ordered to charge.
                        if (Mission.Mode != MissionMode.Deployment) formation.MovementOrder = MovementOrder.MovementOrderFollow(formation.Team.Leader);
                        else formation.MovementOrder = MovementOrder.MovementOrderCharge;
                    }
                }
                else
                {
                    formationIsEmpty[formation.Index] = false;
                    
                }
            }
        }

        /// <summary>
        /// Runs for every team, not only the player's. Each eligible shield-wall formation has its
        /// foot soldiers tagged, sorted and placed again from scratch, and every other formation
        /// has its foot soldiers released from scripted movement.
        /// </summary>
        private void UpdateArrangement()
        {
            // Clearing first drops the entries of formations that no longer qualify, so
            // UpdateAgentShieldDir stops setting their directions from the next tick.
            if (shieldWallAgentDirs.Count > 0) shieldWallAgentDirs.Clear();
            foreach (Team team in Mission.Teams)
            {
                foreach (Formation formation in team.FormationsIncludingSpecial)
                {
                    if (IsCanUpdateArrangement(formation))
                    {
                        List<Agent> agents = GetAgentsInFormation(formation);
                        if (agents.Count > 0)
                        {
                            // agents and agentWeaponTags stay index-aligned from here on, which
                            // SortArrangement relies on.
                            List<int> agentWeaponTags = GetAgentWeaponTag(ref agents);
                            // Ascending tags put large-shield agents first, then small shields,
                            // polearms, two-handed weapons and the rest, so the lowest tags fill
                            // the front row.
                            SortAgents(ref agentWeaponTags, ref agents);
                            SortArrangement(ref agents, formation, formation.ArrangementOrder.OrderEnum, agentWeaponTags);
                        }
                    }
                    else
                    {
                        // This branch tests HasMount, so mounted riders keep their movement,
                        // whereas DisableScriptedMovement(IEnumerable) releases riders too.
                        formation.ApplyActionOnEachUnit(delegate (Agent agent)
                        {
                            if (!agent.HasMount && !agent.IsMount && !agent.IsPlayerControlled) agent.DisableScriptedMovement();
                        });
                    }
                }
            }
        }

        private void UpdateAgentShieldDir()
        {
            foreach (Dictionary<Agent, Agent.UsageDirection> dic in shieldWallAgentDirs)
            {
                // Writes each stored direction to EnforceShieldUsage.
                foreach (KeyValuePair<Agent, Agent.UsageDirection> pair in dic) pair.Key.EnforceShieldUsage = pair.Value;
            }
        }

        /// <summary>
        /// Picks the row count from the unit count, then derives the column count and a centred
        /// starting column offset. For example, 25 units give 3 rows, col = 8 + 1 = 9 and
        /// xStartIndex = -4, so the rows hold 9, 9 and 7 slots at offsets -4 to 4.
        /// </summary>
        private void GetShieldWallSortBasicsData(int agentCount, out int row, out int col, out float xStartIndex, out float yStartIndex, out string runDir)
        {
            if (agentCount < 4) row = 1; 
            else if (agentCount < 11) row = 2; 
            else if (agentCount < 121) row = 3;
            else if (agentCount < 201) row = 4;
            else row = 5;

            col = agentCount % row == 0 ? agentCount / row : agentCount / row + 1;
            // -col / 2 is integer division, and an even count is shifted by half a slot to centre
            // it. col 4 gives -2 + 0.5 = -1.5 and offsets -1.5 to 1.5, while col 5 gives -2 and
            // offsets -2 to 2.
            xStartIndex = col % 2 == 0 ? -col / 2 + 0.5f : -col / 2;
            yStartIndex = 0f;
            // The front row is walked to the right, and SortArrangement flips the direction on
            // each new row.
            runDir = "r";
        }

        

        /// <summary>
        /// Collects the units that get hand-placed: foot soldiers only, skipping riders, horses and
        /// the player.
        /// </summary>
        private List<Agent> GetAgentsInFormation(Formation formation)
        {
            List<Agent> agents = new List<Agent>();
            formation.ApplyActionOnEachUnit(agent =>
            {
                if (!agent.HasMount && !agent.IsMount && !agent.IsPlayerControlled)
                {
                    agents.Add(agent);
                }
            });
            return agents;
        }

        /// <summary>
        /// Returns one tag per agent at the same index: 0 large shield, 1 small shield, 2 polearm,
        /// 3 two-handed, 4 anything else. A shield tag takes precedence over any weapon tag.
        /// </summary>
        private List<int> GetAgentWeaponTag(ref List<Agent> agents)
        {
            List<int> agentWeaponTags = new List<int>();
            for (int i = 0; i < agents.Count; i++)
            {
                // Shields are judged with HadSameTypeOfConsumableOrShieldOnSpawn, while weapons
                // are judged from current equipment via AgentHasItemType.
                if (agents[i].HadSameTypeOfConsumableOrShieldOnSpawn(WeaponClass.LargeShield))
                {
                    agentWeaponTags.Add(0);
                }
                else if (agents[i].HadSameTypeOfConsumableOrShieldOnSpawn(WeaponClass.SmallShield))
                {
                    agentWeaponTags.Add(1);
                }
                else
                {
                    if (AgentHasItemType(agents[i].Equipment, ItemObject.ItemTypeEnum.Polearm))
                    {
                        agentWeaponTags.Add(2);
                    }
                    else if (AgentHasItemType(agents[i].Equipment, ItemObject.ItemTypeEnum.TwoHandedWeapon))
                    {
                        agentWeaponTags.Add(3);
                    }
                    else agentWeaponTags.Add(4);
                }
            }
            return agentWeaponTags;
        }

        private bool AgentHasItemType(MissionEquipment missionEquipment, ItemObject.ItemTypeEnum itemTypeEnum)
        {
            // True as soon as any of slots 0 to 4 holds an item of the given type; slots whose
            // item object is null are skipped.
            for (int i = 0; i < 5; i++)
            {
                ItemObject itemObject = missionEquipment[i].GetWeaponData().GetItemObject();
                if (itemObject != null)
                {
                    if (itemObject.ItemType == itemTypeEnum)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        //BubbleSort
        private void SortAgents(ref List<int> agentWeaponTags, ref List<Agent> agents)
        {
            // Swaps agents at the same indexes as the tags, so both lists stay aligned. Swapping
            // only on a strict greater-than keeps equal tags in their original order, e.g. tags
            // [3, 0, 1] become [0, 1, 3].
            for (int i = 0; i < agentWeaponTags.Count - 1; i++)
            {
                for (int j = 0; j < agentWeaponTags.Count - 1 - i; j++)
                {
                    if (agentWeaponTags[j] > agentWeaponTags[j + 1])
                    {
                        // Swap tags
                        int tmp = agentWeaponTags[j];
                        agentWeaponTags[j] = agentWeaponTags[j + 1];
                        agentWeaponTags[j + 1] = tmp;
                        // Swap agents
                        Agent agent = agents[j];
                        agents[j] = agents[j + 1];
                        agents[j + 1] = agent;
                    }
                }
            }
        }

        // Manually adjust the vectors of npc soldiers and sort, risk of AI disruption
        private void SortArrangement(ref List<Agent> agents, Formation formation, ArrangementOrder.ArrangementOrderEnum arrangementOrderEnum, List<int> agentWeaponTags)
        {
            // Slots are laid out around the ordered position, not the current one. right and ahead
            // are unit vectors, so one step is xInterval or yInterval world units.
            Vec2 formationPos = formation.OrderPosition.AsVec2;
            Vec2 right = formation.Direction.RightVec().Normalized();
            Vec2 ahead = formation.Direction.Normalized();


            float xInterval = arrangementData.xInterval;
            float yInterval = arrangementData.yInterval;

            // One WorldPosition is reused for every agent, and only its 2D part changes per slot.
            WorldPosition worldPos = new WorldPosition(Mission.Current.Scene, formationPos.ToVec3(0f));
            // j is how far back from index i the agent standing directly in front, in the previous
            // row, sits.
            int j = 1;

            switch (arrangementOrderEnum)
            {
                case ArrangementOrder.ArrangementOrderEnum.ShieldWall:
                    int row, col;
                    float xStartIndex, yStartIndex;
                    string runDir;

                    // The grid is sized from the formation's full unit count, while agents holds
                    // only the foot soldiers, so with riders present col can exceed what the foot
                    // soldiers alone need.
                    GetShieldWallSortBasicsData(formation.CountOfUnitsWithoutDetachedOnes, out row, out col, out xStartIndex, out yStartIndex, out runDir);

                    float xIndex = xStartIndex;
                    float yIndex = yStartIndex;

                    Dictionary<Agent, Agent.UsageDirection> agentShieldDirs = new Dictionary<Agent, Agent.UsageDirection>();

                    for (int i = 0; i < agents.Count; i++)
                    {
                        Agent.UsageDirection usageDirection;
                        // Each new row starts at the opposite end and walks the other way, so the
                        // rows snake and the first slot of a row lies behind the last slot of the
                        // row before.
                        if (i > 0 && i % col == 0)
                        {
                            if (runDir == "r")
                            {
                                xIndex = -xStartIndex;
                                runDir = "l";
                            }
                            else if (runDir == "l")
                            {
                                xIndex = xStartIndex;
                                runDir = "r";
                            }
                            // Each further row gets a more negative yIndex and so sits another
                            // yInterval behind the front.
                            yIndex--;
                            j = 1;
                        }

                        // Every agent in the front row gets DefendDown.
                        if (yIndex == 0)
                        {
                            usageDirection = Agent.UsageDirection.DefendDown;
                        }
                        else
                        {
                            // In rear rows, the first and last agents guard the side they stand
                            // on: a row walked leftwards starts at the right end (DefendRight) and
                            // ends at the left end (DefendLeft). Agents in between get DefendUp.
                            if (i % col == 0)
                            {
                                if (runDir == "l") usageDirection = Agent.UsageDirection.DefendRight;
                                else usageDirection = Agent.UsageDirection.DefendLeft;
                            }
                            else if (i % col == col - 1)
                            {
                                if (runDir == "r") usageDirection = Agent.UsageDirection.DefendRight;
                                else usageDirection = Agent.UsageDirection.DefendLeft;
                            }
                            else usageDirection = Agent.UsageDirection.DefendUp;
                        }

                        Vec2 pos;

                        // A rear-row agent with no shield tag is placed yInterval behind the
                        // current position of agents[i - j] while that agent is within 50 units of
                        // the formation's current position. Shield carriers and the front row take
                        // the fixed grid slot.
                        if (yIndex < 0 && agentWeaponTags[i] != 0 && agentWeaponTags[i] != 1)
                        {
                            if ((agents[i - j].Position.AsVec2 - formation.CurrentPosition).Length < 50f) pos = agents[i - j].Position.AsVec2 - ahead * yInterval;
                            else pos = formationPos + right * xInterval * xIndex + ahead * yInterval * yIndex;
                        }
                        else pos = formationPos + right * xInterval * xIndex + ahead * yInterval * yIndex;


                        worldPos.SetVec2(pos);
                        agents[i].SetScriptedPosition(ref worldPos, true, Agent.AIScriptedFrameFlags.GoToPosition);
                        agentShieldDirs.Add(agents[i], usageDirection);
                        // j grows by 2 per rear-row agent because each step moves one slot on in
                        // this row and one slot back in the snaked previous row. With col 4, index
                        // 4 faces index 3 (j = 1) and index 5 faces index 2 (j = 3).
                        if (yIndex < 0) j += 2;
                        if (runDir == "r") xIndex++;
                        else if (runDir == "l") xIndex--;
                    }
                    // Added only after the whole formation is placed, for UpdateAgentShieldDir to
                    // enforce.
                    shieldWallAgentDirs.Add(agentShieldDirs);
                    break;

                // Square and Circle get no hand layout, and IsCanUpdateArrangement passes only
                // ShieldWall formations here.
                case ArrangementOrder.ArrangementOrderEnum.Square:
                    break;

                case ArrangementOrder.ArrangementOrderEnum.Circle:
                    break;
            }
        }

        private bool IsCanUpdateArrangement(Formation formation)
        {
            // True only for a shield-wall formation that is not under a charge, targeted charge or
            // advance/fallback order.
            if (formation.MovementOrder.OrderType != OrderType.Charge && formation.MovementOrder.OrderType != OrderType.ChargeWithTarget
                && formation.MovementOrder.OrderType != OrderType.AdvanceOrFallback)
            {
                if (formation.ArrangementOrder.OrderEnum == ArrangementOrder.ArrangementOrderEnum.ShieldWall)
                {
                    return true;
                }
            }
            return false;
        }

        private void DisableScriptedMovement(IEnumerable<Formation> appliedFormations)
        {
            // Releases scripted movement for every non-horse, non-player unit in the given
            // formations, riders included.
            foreach (Formation formation in appliedFormations)
            {
                formation.ApplyActionOnEachUnit(delegate (Agent agent)
                {
                    if (!agent.IsMount && !agent.IsPlayerControlled) agent.DisableScriptedMovement();
                });
            }
        }
        private void DisableScriptedMovement_Transfer(IEnumerable<Formation> appliedFormations)
        {
            bool apply = false;
            
            // Walks every formation of the first ordered formation's team rather than only
            // appliedFormations.
            foreach (Formation formation in appliedFormations.First().Team.FormationsIncludingSpecial)
            {
                // Not being in shield wall, or being under a charge or advance/fallback order, is
                // the reverse of the IsCanUpdateArrangement test.
                if (formation.ArrangementOrder.OrderEnum != ArrangementOrder.ArrangementOrderEnum.ShieldWall)
                {
                    apply = true;
                    
                }
                else
                {
                    if (formation.MovementOrder.OrderType == OrderType.Charge
                        || formation.MovementOrder.OrderType == OrderType.ChargeWithTarget
                        || formation.MovementOrder.OrderType == OrderType.AdvanceOrFallback)
                    {
                        apply = true;
                    }
                }
                if (apply)
                {
                    formation.ApplyActionOnEachUnit(delegate (Agent agent)
                    {
                        if (!agent.IsMount && !agent.IsPlayerControlled) agent.DisableScriptedMovement();
                    });
                }
            }
        }


        private void OnOrderIssued(OrderType orderType, IEnumerable<Formation> appliedFormations, params object[] delegateParams)
        {

            // The listed orders release scripted movement at once. A formation still in shield
            // wall and not charging is placed again on the next UpdateArrangement pass, so
            // FormDeep on a shield wall only frees it briefly.
            switch (orderType)
            {
                case OrderType.Charge:
                case OrderType.ChargeWithTarget:
                case OrderType.AdvanceOrFallback:
                case OrderType.ArrangementSchiltron:
                case OrderType.ArrangementColumn:
                case OrderType.ArrangementScatter:
                case OrderType.FormCustom:
                case OrderType.FormDeep:
                case OrderType.FormWide:
                case OrderType.FormWider:
                case OrderType.AIControlOn:
                case OrderType.AIControlOff:
                    DisableScriptedMovement(appliedFormations);
                    break;

                case OrderType.Transfer:
                    DisableScriptedMovement_Transfer(appliedFormations);
                    break;
            }
        }
    }
}
