// The game's part, which the game itself plays and which can't be had here: reads SubModule.xml,
// creates the class it names, starts a campaign, spawns soldiers and runs a battle tick by tick.
using System.Reflection;
using System.Xml.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;

public static class GamePart
{
    public const float FrameTime = 0.25f;

    public static readonly MissionWeapon LargeShield = Weapon(ItemObject.ItemTypeEnum.Shield, WeaponClass.LargeShield),
        SmallShield = Weapon(ItemObject.ItemTypeEnum.Shield, WeaponClass.SmallShield),
        Spear = Weapon(ItemObject.ItemTypeEnum.Polearm), Greatsword = Weapon(ItemObject.ItemTypeEnum.TwoHandedWeapon),
        Sword = Weapon(ItemObject.ItemTypeEnum.OneHandedWeapon), Bow = Weapon(ItemObject.ItemTypeEnum.Bow, WeaponClass.Bow, WeaponClass.Arrow),
        Arrows = Weapon(ItemObject.ItemTypeEnum.Arrows, WeaponClass.Arrow, amount: 30), SpentArrows = Weapon(ItemObject.ItemTypeEnum.Arrows, WeaponClass.Arrow, amount: 0);

    static MissionWeapon Weapon(ItemObject.ItemTypeEnum type, WeaponClass weaponClass = WeaponClass.Undefined, WeaponClass ammoClass = WeaponClass.Undefined, int amount = 1)
        => new MissionWeapon(new ItemObject { ItemType = type, PrimaryWeapon = new WeaponComponentData { WeaponClass = weaponClass, AmmoClass = ammoClass } }, amount);

    /// <summary>Creates the class that SubModule.xml names from the DLL it names, and calls its load hooks.</summary>
    public static MBSubModuleBase LoadModule(string subModuleXml)
    {
        XElement subModule = XDocument.Load(subModuleXml).Descendants("SubModule").First();
        string Value(string name) => subModule.Element(name)!.Attribute("value")!.Value;
        var module = (MBSubModuleBase)Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, Value("DLLName"))).CreateInstance(Value("SubModuleClassType"))!;
        module.OnSubModuleLoad();
        module.OnBeforeInitialModuleScreenSetAsRoot();
        return module;
    }

    public static CampaignGameStarter StartCampaign(MBSubModuleBase module)
    {
        var starter = new CampaignGameStarter();
        module.OnGameStart(new Game(), starter);
        starter.CampaignBehaviors.ForEach(behavior => behavior.RegisterEvents());
        return starter;
    }

    /// <summary>A field with the player's team and an enemy team, made the current mission.</summary>
    public static Mission NewMission(MissionMode mode) => Mission.Current = new Mission { Mode = mode, Teams = { new Team(true), new Team(false) } };

    public static Agent Spawn(Team team, FormationClass formationClass, string name, params MissionWeapon[] kit)
    {
        var equipment = new MissionEquipment();
        for (int i = 0; i < kit.Length; i++) equipment[i] = kit[i];
        var agent = new Agent(team, equipment) { Name = name, Formation = team.GetFormation(formationClass) };
        Mission.Current.Agents.Add(agent);
        return agent;
    }

    /// <summary>Raises OnMissionStartedEvent for the current mission and starts its behaviours.</summary>
    public static void StartMission()
    {
        CampaignEvents.OnMissionStartedEvent.Invoke(Mission.Current);
        Mission.Current.MissionBehaviours.ForEach(behaviour => behaviour.AfterStart());
    }

    public static void Tick(float seconds)
    {
        for (float time = 0f; time < seconds; time += FrameTime) Mission.Current.MissionBehaviours.ForEach(behaviour => behaviour.OnMissionTick(FrameTime));
    }

    public static void Mount(Agent agent)
    {
        agent.HasMount = true;
        Mission.Current.MissionBehaviours.ForEach(behaviour => behaviour.OnAgentMount(agent));
    }

    public static void Dismount(Agent agent)
    {
        agent.HasMount = false;
        Mission.Current.MissionBehaviours.ForEach(behaviour => behaviour.OnAgentDismount(agent));
    }
}
