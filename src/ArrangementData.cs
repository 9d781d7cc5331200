/*
 * Holds the side-by-side and front-to-back slot spacing that SortArrangement uses for shield-wall
 * layouts.
 */
namespace CombatGroup
{
    public class ArrangementData
    {
        public float xInterval = 0.8f;//横向间距
        public float yInterval = 1.4f;//竖向间距
    }
}
