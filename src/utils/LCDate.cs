namespace dalnenix.lc.utils
{
    /// <summary>
    /// A calendar date as the licence runtime reports it.
    /// </summary>
    public struct LCDate
    {
        public int year;
        public int month;
        public int day;
    }
}
