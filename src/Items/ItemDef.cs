using StreetsOfLS.Core;

namespace StreetsOfLS.Items
{
    /// <summary>One kind of item.</summary>
    public class ItemDef
    {
        public string Id;
        public string NameEn, NameRu;
        public ItemCategory Category;
        public Rarity Rarity;
        public int Price;
        public string Use;   // action key, optionally followed by "@prop_name"

        public string Name { get { return Loc.IsRussian ? NameRu : NameEn; } }
        /// <summary>Actions are implemented in RpActions; this is just "does it have one".</summary>
        public bool Usable { get { return RpActions.Has(UseKey); } }
        /// <summary>
        /// Example: "key@prop" gives "key". An empty or null Use gives null.
        /// </summary>
        public string UseKey { get { return string.IsNullOrEmpty(Use) ? null : Use.Split('@')[0]; } }
        /// <summary>
        /// Only the text after the first '@' is used; with no '@' this is null.
        /// </summary>
        public string UseProp { get { return Use != null && Use.Contains("@") ? Use.Substring(Use.IndexOf('@') + 1) : null; } }  // "@prop_name" part
    }
}
