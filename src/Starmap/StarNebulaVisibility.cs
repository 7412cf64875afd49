/*
 * A null star is checked first, so a missing star stays Hidden even when behindStar is true.
 */
namespace PelleRex.Starport.Starmap
{
    /// <summary>
    /// 星团视图里恒星节点标签的显示状态：没有恒星时隐藏，标签在恒星背对相机的一侧时变灰。
    /// </summary>
    public static class StarNebulaVisibility
    {
        public enum LabelState { Visible, Greyed, Hidden }

        public static LabelState NodeLabelState(StarData star, bool behindStar)
        {
            if (star == null) return LabelState.Hidden;
            return behindStar ? LabelState.Greyed : LabelState.Visible;
        }
    }
}
