using System.Text.RegularExpressions;

namespace dalnenix.lc.utils
{
    static class KeyManagement
    {
        /// <summary>
        /// Checks the shape of an activation key only: five groups of letters and digits of 5, 5,
        /// 5, 5 and 6 characters joined by '-'. The licence server decides whether it is good.
        /// </summary>
        public static bool validate_activecode(string activationKey)
        {
            return activationKey != null
                && Regex.IsMatch(activationKey, "^([a-zA-Z0-9]{5}-){4}[a-zA-Z0-9]{6}\\z");
        }
    }
}
