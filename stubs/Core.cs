// Stands in for the game's TaleWorlds assemblies (Core, Library, Engine, CampaignSystem): only the
// members that CombatGroup, the example and the tests call, each doing the plain thing its name says.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.Core;
using TaleWorlds.Library;

namespace TaleWorlds.Library
{
    public struct Vec2
    {
        public float x, y;
        public Vec2(float x, float y) { this.x = x; this.y = y; }
        public float Length => (float)Math.Sqrt(x * x + y * y);
        public Vec2 Normalized() => this * (1f / Length);
        public Vec2 RightVec() => new Vec2(y, -x);
        public Vec3 ToVec3(float z) => new Vec3(x, y, z);
        public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.x + b.x, a.y + b.y);
        public static Vec2 operator -(Vec2 a, Vec2 b) => new Vec2(a.x - b.x, a.y - b.y);
        public static Vec2 operator *(Vec2 a, float f) => new Vec2(a.x * f, a.y * f);
    }

    public struct Vec3
    {
        public float x, y, z;
        public Vec3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vec2 AsVec2 => new Vec2(x, y);
    }
}

namespace TaleWorlds.Engine
{
    public class Scene { }

    public struct WorldPosition
    {
        private Vec3 position;
        /// <summary>
        /// The scene argument is dropped here and only the coordinates are kept, unlike the game's
        /// WorldPosition, which keeps the scene with the position.
        /// </summary>
        public WorldPosition(Scene scene, Vec3 position) { this.position = position; }
        public Vec2 AsVec2 => position.AsVec2;
        public void SetVec2(Vec2 value) { position.x = value.x; position.y = value.y; }
    }
}

namespace TaleWorlds.Core
{
    public class InformationMessage
    {
        public string Information;
        public InformationMessage(string information) { Information = information; }
    }

    public static class InformationManager
    {
        /// <summary>The game's message log is standard output here.</summary>
        public static void DisplayMessage(InformationMessage message) => Console.WriteLine(message.Information);
    }

    public class Game { }
    public interface IGameStarter { }
    public interface IMission { }

    public enum MissionMode { Battle, Duel, Deployment }
    /// <summary>
    /// Four classes here; the game's FormationClass has more, such as Skirmisher and HeavyInfantry,
    /// so its teams have more formations.
    /// </summary>
    public enum FormationClass { Infantry, Ranged, Cavalry, HorseArcher }
    public enum WeaponClass { Undefined, LargeShield, SmallShield, Bow, Arrow }

    public class WeaponComponentData
    {
        public WeaponClass WeaponClass;
        /// <summary>What a ranged weapon shoots; Undefined for any other weapon.</summary>
        public WeaponClass AmmoClass;
    }

    public class ItemObject
    {
        public enum ItemTypeEnum { OneHandedWeapon, TwoHandedWeapon, Polearm, Shield, Bow, Arrows }
        public ItemTypeEnum ItemType;
        public WeaponComponentData PrimaryWeapon;
    }
}

namespace TaleWorlds.CampaignSystem
{
    public interface IDataStore { }

    public abstract class CampaignBehaviorBase
    {
        public abstract void RegisterEvents();
        public abstract void SyncData(IDataStore dataStore);
    }

    public class CampaignGameStarter : IGameStarter
    {
        /// <summary>The behaviours the campaign will run.</summary>
        public List<CampaignBehaviorBase> CampaignBehaviors { get; } = new List<CampaignBehaviorBase>();
        public void AddBehavior(CampaignBehaviorBase behavior) => CampaignBehaviors.Add(behavior);
    }

    public class MbEvent<T>
    {
        private readonly List<KeyValuePair<object, Action<T>>> listeners = new List<KeyValuePair<object, Action<T>>>();
        public void AddNonSerializedListener(object owner, Action<T> action) => listeners.Add(new KeyValuePair<object, Action<T>>(owner, action));
        public void ClearListeners(object owner) => listeners.RemoveAll(l => l.Key == owner);
        /// <summary>Raised by the game's part.</summary>
        public void Invoke(T value) { foreach (var l in listeners.ToList()) l.Value(value); }
    }

    public static class CampaignEvents
    {
        public static MbEvent<IMission> OnMissionStartedEvent { get; } = new MbEvent<IMission>();
    }
}
