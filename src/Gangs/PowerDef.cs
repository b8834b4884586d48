namespace StreetsOfLS.Gangs
{
    /// <summary>A power a gang may call, gated by authority and a cooldown.</summary>
    public class PowerDef
    {
        public string Id;
        /// <summary>
        /// No range or unit is enforced on either gate here.
        /// </summary>
        public int Authority;
        public int Cooldown;
    }
}
