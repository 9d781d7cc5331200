/*
 * Module entry point: it shows a load message before the initial module screen becomes root, and
 * on game start it registers CombatGroupBehavior.
 */
using TaleWorlds.Core;
using TaleWorlds.CampaignSystem;
using TaleWorlds.MountAndBlade;
using TaleWorlds.Engine;

namespace CombatGroup
{
    public class CombatGroupStart : MBSubModuleBase
    {
        protected override void OnSubModuleLoad()
        {
            base.OnSubModuleLoad();
        }

        protected override void OnBeforeInitialModuleScreenSetAsRoot()
        {
            InformationManager.DisplayMessage(new InformationMessage("战斗分组加载！"));
        }

        protected override void OnGameStart(Game game, IGameStarter gameStarterObject)
        {
            base.OnGameStart(game, gameStarterObject);

            // Games whose starter is not a CampaignGameStarter get no behavior, so
            // CombatGroupLogic is never added to their missions.
            if (gameStarterObject is CampaignGameStarter campaignGameStarter)
            {
                campaignGameStarter.AddBehavior(new CombatGroupBehavior());
            }
        }
    }
}
