// Stands in for the game's TaleWorlds.MountAndBlade assembly: only the members that CombatGroup, the
// example and the tests call, each doing the plain thing its name says (no AI, physics or rendering).
// Running a campaign or a battle is the game's part, played by the example and the tests.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;

namespace TaleWorlds.MountAndBlade
{
    public abstract class MBSubModuleBase
    {
        protected internal virtual void OnSubModuleLoad() { }
        protected internal virtual void OnBeforeInitialModuleScreenSetAsRoot() { }
        protected internal virtual void OnGameStart(Game game, IGameStarter gameStarterObject) { }
    }

    public class Mission : IMission
    {
        public enum MissionTeamAITypeEnum { FieldBattle, Siege }
        public static Mission Current;
        public MissionMode Mode;
        public MissionTeamAITypeEnum MissionTeamAIType;
        public List<Team> Teams = new List<Team>();
        public List<Agent> Agents = new List<Agent>();
        public Scene Scene = new Scene();
        public List<MissionLogic> MissionBehaviours = new List<MissionLogic>();
        public Team PlayerTeam => Teams.Find(t => t.IsPlayerTeam);

        public void AddMissionBehaviour(MissionLogic behaviour)
        {
            behaviour.Mission = this;
            MissionBehaviours.Add(behaviour);
        }
    }

    public class MissionLogic
    {
        public Mission Mission { get; internal set; }
        public virtual void AfterStart() { }
        public virtual void OnMissionTick(float dt) { }
        public virtual void OnAgentMount(Agent agent) { }
        public virtual void OnAgentDismount(Agent agent) { }
    }

    public class Team
    {
        public bool IsPlayerTeam;
        public Agent Leader;
        public OrderController PlayerOrderController = new OrderController();
        /// <summary>One formation per FormationClass, in the enum's order.</summary>
        public List<Formation> FormationsIncludingSpecialAndEmpty;
        public List<Formation> FormationsIncludingSpecial => FormationsIncludingSpecialAndEmpty.FindAll(f => f.CountOfUnitsWithoutDetachedOnes > 0);

        public Team(bool isPlayerTeam)
        {
            IsPlayerTeam = isPlayerTeam;
            FormationsIncludingSpecialAndEmpty = Enum.GetValues(typeof(FormationClass)).Cast<FormationClass>().Select(c => new Formation(this, c)).ToList();
        }

        public Formation GetFormation(FormationClass formationClass) => FormationsIncludingSpecialAndEmpty[(int)formationClass];
    }

    public class Formation
    {
        public Team Team;
        public FormationClass FormationIndex;
        public int Index => (int)FormationIndex;
        public RidingOrder RidingOrder;
        public ArrangementOrder ArrangementOrder;
        public MovementOrder MovementOrder;
        public WorldPosition OrderPosition;
        public Vec2 Direction = new Vec2(0f, 1f);
        internal readonly List<Agent> Units = new List<Agent>();
        public event Action<Formation> OnUnitCountChanged;

        public Formation(Team team, FormationClass formationClass) { Team = team; FormationIndex = formationClass; }

        /// <summary>The mean position of its soldiers.</summary>
        public Vec2 CurrentPosition => Units.Aggregate(new Vec2(), (sum, a) => sum + a.Position.AsVec2) * (1f / Units.Count);
        public int CountOfUnitsWithoutDetachedOnes => Units.Count;
        public void ApplyActionOnEachUnit(Action<Agent> action) => Units.ToList().ForEach(action);
        internal void RaiseUnitCountChanged() => OnUnitCountChanged?.Invoke(this);
    }

    public class Agent
    {
        public enum UsageDirection { None, DefendUp, DefendDown, DefendLeft, DefendRight }
        [Flags] public enum AIScriptedFrameFlags { GoToPosition = 1 }

        public string Name;
        public Team Team;
        public MissionEquipment Equipment;
        public bool IsMount, HasMount, IsPlayerControlled;
        public Vec3 Position;
        public WorldPosition? ScriptedPosition;
        public UsageDirection EnforceShieldUsage;
        private readonly WeaponClass?[] spawnWeaponClasses;
        private Formation formation;

        public Agent(Team team, MissionEquipment equipment)
        {
            Team = team;
            Equipment = equipment;
            spawnWeaponClasses = Enumerable.Range(0, 5).Select(i => equipment[i].Item?.PrimaryWeapon?.WeaponClass).ToArray();
        }

        /// <summary>Moves the soldier out of its old formation into the new one; both report the change.</summary>
        public Formation Formation
        {
            get => formation;
            set
            {
                Formation old = formation;
                formation = value;
                old?.Units.Remove(this);
                value?.Units.Add(this);
                old?.RaiseUnitCountChanged();
                value?.RaiseUnitCountChanged();
            }
        }

        public bool HadSameTypeOfConsumableOrShieldOnSpawn(WeaponClass weaponClass) => spawnWeaponClasses.Contains(weaponClass);
        /// <summary>
        /// Only records the point: addHumanLikeDelay and flags are ignored and the agent never
        /// moves in this stub, whereas in the game the agent then walks to its scripted position.
        /// </summary>
        public void SetScriptedPosition(ref WorldPosition position, bool addHumanLikeDelay, AIScriptedFrameFlags flags) => ScriptedPosition = position;
        public void DisableScriptedMovement() => ScriptedPosition = null;
    }

    public class MissionEquipment
    {
        private readonly MissionWeapon[] slots = new MissionWeapon[5];
        public MissionWeapon this[int index] { get => slots[index]; set => slots[index] = value; }

        /// <summary>True when a slot holds ammo of the kind the weapon shoots, with some left.</summary>
        public bool HasAmmo(WeaponComponentData rangedWeapon) => slots.Any(s => s.IsAnyAmmo() && s.Item.PrimaryWeapon.WeaponClass == rangedWeapon.AmmoClass && s.Amount > 0);
    }

    public struct MissionWeapon
    {
        public ItemObject Item;
        public int Amount;
        public MissionWeapon(ItemObject item, int amount) { Item = item; Amount = amount; }

        public bool IsAnyRanged(out WeaponComponentData weapon)
        {
            weapon = Item?.PrimaryWeapon;
            return weapon != null && weapon.AmmoClass != WeaponClass.Undefined;
        }

        public bool IsAnyAmmo() => Item?.PrimaryWeapon?.WeaponClass == WeaponClass.Arrow;
        public WeaponData GetWeaponData() => new WeaponData(Item);
    }

    public struct WeaponData
    {
        private readonly ItemObject item;
        public WeaponData(ItemObject item) { this.item = item; }
        public ItemObject GetItemObject() => item;
    }

    public enum OrderType
    {
        None, Charge, ChargeWithTarget, FollowMe, AdvanceOrFallback, ArrangementSchiltron, ArrangementColumn,
        ArrangementScatter, FormCustom, FormDeep, FormWide, FormWider, AIControlOn, AIControlOff, Transfer
    }

    public class OrderController
    {
        public delegate void OnOrderIssuedDelegate(OrderType orderType, IEnumerable<Formation> appliedFormations, params object[] delegateParams);
        public event OnOrderIssuedDelegate OnOrderIssued;

        /// <summary>The player's order: sets on the formations what the order names, where there is a value for it.</summary>
        public void IssueOrder(OrderType orderType, params Formation[] formations)
        {
            // Only Charge changes a formation here, and any other order type just reaches the
            // OnOrderIssued listeners, whereas the game's order controller also applies orders
            // such as FollowMe or FormDeep to the formations.
            if (orderType == OrderType.Charge) foreach (Formation f in formations) f.MovementOrder = MovementOrder.MovementOrderCharge;
            OnOrderIssued?.Invoke(orderType, formations);
        }
    }

    public struct MovementOrder
    {
        public OrderType OrderType;
        public Agent TargetAgent;
        public static MovementOrder MovementOrderCharge => new MovementOrder { OrderType = OrderType.Charge };
        public static MovementOrder MovementOrderFollow(Agent agent) => new MovementOrder { OrderType = OrderType.FollowMe, TargetAgent = agent };
    }

    public struct ArrangementOrder
    {
        public enum ArrangementOrderEnum { Line, ShieldWall, Loose, Circle, Square }
        public ArrangementOrderEnum OrderEnum;
        public static ArrangementOrder ArrangementOrderShieldWall => new ArrangementOrder { OrderEnum = ArrangementOrderEnum.ShieldWall };
        public static ArrangementOrder ArrangementOrderLoose => new ArrangementOrder { OrderEnum = ArrangementOrderEnum.Loose };
    }

    public struct RidingOrder
    {
        public enum RidingOrderEnum { Free, Mount }
        public RidingOrderEnum OrderEnum;
        public static RidingOrder RidingOrderMount => new RidingOrder { OrderEnum = RidingOrderEnum.Mount };
    }
}
