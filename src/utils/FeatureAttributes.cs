using System.Runtime.InteropServices;

namespace dalnenix.lc.utils
{
    /// <summary>
    /// One licensed feature as the runtime lays it out in the block that LC_ViewLicenseFile hands
    /// out. The strings are inline and fixed in size, so entries sit back to back (40 bytes each).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct FeatureAttributes
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
        public string version;
        /// <summary>
        /// -1 marks a permanent licence.
        /// </summary>
        public int expirationStatus;
        public int expirationYear;
        public int expirationMon;
        public int expirationDay;
    }
}
