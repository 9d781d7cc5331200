/*
 * Attaches a fresh CombatGroupLogic to each mission that starts during a campaign. SyncData stores
 * nothing, so the behavior keeps no saved state.
 */
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;

namespace CombatGroup
{
    class CombatGroupBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents()
        {
            CampaignEvents.OnMissionStartedEvent.AddNonSerializedListener(this, StartCombat);
        }

        public override void SyncData(IDataStore dataStore)
        {
           
        }

        public void StartCombat(IMission m)
        {
            Mission.Current.AddMissionBehaviour(new CombatGroupLogic());
        }
    }
}
