/*
 * Plain data holders for a menu tree that callers build themselves; MenuTree only holds the root
 * item.
 */
namespace BelleRia.Business
{
    /// <summary>
    /// 菜单树，由调用方填入
    /// </summary>
    public class MenuTree
    {
        public MenuItem Root;
    }

    public class MenuItem
    {
        public string MenuId;
        public string MenuRight;
        public string MenuName;
        public string ParentId;
        public string Url;
        public string Layer;
        public string IconIndex;
        public string OrderId;
        public string HotKey;
        public string IsSys;
        public string ModeType;
        public string FatherModuleID;
        public bool IsLeaf;
        /// <summary>
        /// Starts as an empty array, so a new item can be walked as a leaf without a null check.
        /// </summary>
        public MenuItem[] Childs = new MenuItem[0];
    }
}
