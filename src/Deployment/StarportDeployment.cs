/*
 * Holds the launch data of one ship in flight. Progress grows linearly with game ticks between
 * StartTick and EndTick, clamped to 0..1, and RemainingAu is the distance still left.
 */
using UnityEngine;

namespace PelleRex.Starport.Deployment
{
    /// <summary>
    /// 在途运输船：发射时记下目标、等级与航程；进度按 gameTick 从 StartTick 的 0 走到 EndTick 的 1。
    /// </summary>
    public class StarportDeployment
    {
        public StarData TargetStar;
        public int Sequence;
        public float OrbitAu;
        public int DeckSize;
        public int Level;
        public bool IsSubstation;
        public StarportPlanet Parent;
        public int SourceLevel;
        public double BoostGj;
        public string RequestedName;
        public VectorLF3 SourceUPos;
        public VectorLF3 TargetUPos;
        public double DistanceAu;
        public double SpeedAuPerSec;
        public long StartTick;
        public long EndTick;
        public GameObject Ship;

        public float Progress
        {
            get
            {
                // A zero or negative duration counts as already arrived.
                if (EndTick <= StartTick) { return 1f; }
                // For example, StartTick 100, EndTick 300 and tick 200 give 0.5, so with
                // DistanceAu 4 RemainingAu is 2.
                return Mathf.Clamp01((GameMain.gameTick - StartTick) / (float)(EndTick - StartTick));
            }
        }

        public double RemainingAu => DistanceAu * (1.0 - Progress);
    }
}
