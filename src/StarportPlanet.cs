using System.Collections.Generic;
using UnityEngine;

namespace PelleRex.Starport
{
    // 一颗桁架星港站（1 级起，可升级）。
    public class StarportPlanet
    {
        public PlanetData Planet;            // 宿主星球（factory 在其上）
        public StarData Star;                // 所属恒星
        public float OrbitRadiusAu = 1f;     // 绕该恒星公转半径（AU）
        public float OrbitPhase;             // 该恒星内的公转相位

        public bool IsSubstation;            // 是否为卫星站
        public double EnergyStoredGj;         // 储存能量，GJ
        public int Sequence;                  // 站台序号
        public int Level = 1;                 // 站台等级
        public StarportPlanet Parent;         // 卫星站绑定所属母站
        public string Label = "";             // 显示标签

        // 桁架甲板几何
        public float DeckHalf = 50f;         // 桁架半宽（±DeckHalf）

        // 渲染/组装句柄
        public GameObject Deck;              // 桁架主体根对象（挂 Mesh + Collider）
        public GameObject DeckGrid;          // 方格可选层
        /// <summary>
        /// Ensure and Refresh set this back to -1, so the next render pass does not treat the
        /// station as already drawn.
        /// </summary>
        public int RenderVersion = -1;       // 已渲染 token
        public bool InfrastructureReady;     // 已接入电网/护盾基础设施
        /// <summary>
        /// Both start at -1. After a rebuild they are set to 0, and a ShieldEntity of 0 counts as
        /// "built without a shield", never as broken.
        /// </summary>
        public int SolarEntity = -1, ShieldEntity = -1;   // 每站私有代理实体
        public readonly List<int> PlasmaTurrets = new List<int>(); // 每站私有等离子炮
        public Vector3 ViewPan;               // 镜头平移

        public int PlasmaAmmoReserve;        // 等离子炮弹药储备
        public UISpaceGuideEntry SpaceLabel;  // 星港专用导航卡
        public Starmap.SpaceLabel ClusterLabel; // 星图星团视图浮动标签
        public int SpaceLabelAstroCursor = -1; // 星团标签已定位的游标
    }
}
