/*
 * Declares item categories, rarity tiers and trader states as plain enums.
 */
namespace StreetsOfLS.Items
{
    public enum ItemCategory { Everyday, Gang, Rp }
    public enum Rarity { Common, Uncommon, Rare, Epic, Legendary }
    public enum TraderState { Away, Coming, Here, Hostile }
}
